using System;
using System.Data;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A principal's access right on a custom field (its ABFieldRights record).</summary>
	public class FieldRight
	{
		public FieldRight(DataRow row)
		{
			FieldID = Convert.ToInt64(row["FieldID"]);
			PrincipalID = Convert.ToInt64(row["PrincipalID"]);
			AccessRight = (FieldAccessRightsEnum)Convert.ToInt32(row["AccessRight"]);
		}

		public long FieldID { get; private set; }
		public long PrincipalID { get; private set; }
		public FieldAccessRightsEnum AccessRight { get; private set; }
	}
}
