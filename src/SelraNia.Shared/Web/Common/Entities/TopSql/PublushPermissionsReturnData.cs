using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class PublushPermissionsReturnData
	{
		public bool HasNoType { get; set; }
		public string Permission { get; set; }
		public string PrublisherName { get; set; }
		public string TypeName { get; set; }
	}
}
