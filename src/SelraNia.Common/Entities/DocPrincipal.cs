/*
 * Copies a principal's row for one item into typed properties, replacing database nulls with
 * defaults: StatusEnum.None for the status, Entity.NULL_DATE for the three dates and 100 for the
 * folder.
 */
using System;
using System.Data;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A principal's state on an item (its ABDocPrincipals record).</summary>
	public class DocPrincipal
	{
		public DocPrincipal(DataRow row)
		{
			DocID = Convert.ToInt64(row["DocID"]);
			PrincipalID = Convert.ToInt64(row["PrincipalID"]);
			UserStatus = row.IsNull("UserStatus") ? StatusEnum.None : (StatusEnum)Convert.ToInt32(row["UserStatus"]);
			StatusDate = row.IsNull("StatusDate") ? Entity.NULL_DATE : (DateTime)row["StatusDate"];
			// A null FolderID becomes 100, not 0.
			FolderID = row.IsNull("FolderID") ? 100L : Convert.ToInt64(row["FolderID"]);
			DeletionDate = row.IsNull("DeletionDate") ? Entity.NULL_DATE : (DateTime)row["DeletionDate"];
			UserDeletionDate = row.IsNull("UserDeletionDate") ? Entity.NULL_DATE : (DateTime)row["UserDeletionDate"];
		}

		public long DocID { get; private set; }
		public long PrincipalID { get; private set; }
		public StatusEnum UserStatus { get; set; }
		public DateTime StatusDate { get; set; }
		public long FolderID { get; set; }
		public DateTime DeletionDate { get; set; }
		public DateTime UserDeletionDate { get; set; }
	}
}
