/*
 * Holds one access right as values that cannot change after construction. The row constructor
 * reads DocID, PrincipalID and AccessRight as required values and turns a null SortIndex into 0,
 * then forwards to the value constructor.
 */
using System;
using System.Data;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>One access right of a principal on an item (its ABDocRights record).</summary>
	public class DocRight
	{
		public DocRight(long docID, long principalID, DocRightsEnum accessRight, int sortIndex)
		{
			DocID = docID;
			PrincipalID = principalID;
			AccessRight = accessRight;
			SortIndex = sortIndex;
		}

		/// <summary>
		/// Convert throws on a DBNull in DocID, PrincipalID or AccessRight, so those three columns
		/// must be filled.
		/// </summary>
		public DocRight(DataRow row)
			: this(Convert.ToInt64(row["DocID"]), Convert.ToInt64(row["PrincipalID"]), (DocRightsEnum)Convert.ToInt32(row["AccessRight"]),
				row.IsNull("SortIndex") ? 0 : Convert.ToInt32(row["SortIndex"]))
		{
		}

		public long DocID { get; private set; }
		public long PrincipalID { get; private set; }
		public DocRightsEnum AccessRight { get; private set; }
		public int SortIndex { get; private set; }
	}
}
