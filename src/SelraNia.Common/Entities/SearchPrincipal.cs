using System;
using System.Data;

namespace SelraNia.Common.Entities
{
	/// <summary>A principal's right on a saved search (its ABSearchPrincipals record).</summary>
	public class SearchPrincipal
	{
		public SearchPrincipal(DataRow row)
		{
			SearchID = Convert.ToInt64(row["SearchID"]);
			PrincipalID = Convert.ToInt64(row["PrincipalID"]);
			AccessRight = row.IsNull("AccessRight") ? 0 : Convert.ToInt32(row["AccessRight"]);
			Directives = row.Table.Columns.Contains("Directives") ? row["Directives"] as string : null;
		}

		public long SearchID { get; private set; }
		public long PrincipalID { get; private set; }
		public int AccessRight { get; private set; }

		/// <summary>The principal's search directives ("Name=value#Name=value").</summary>
		public string Directives { get; private set; }
	}
}
