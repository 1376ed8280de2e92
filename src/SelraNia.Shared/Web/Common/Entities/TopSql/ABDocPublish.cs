/*
 * NPoco mapping of ABDocPublish, keyed by a caller-supplied GUID string: a published JSON payload
 * with principal, delegate, publish date, active flag, status code and error text.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABDocPublish")]
	[PrimaryKey("GUID", AutoIncrement = false)]
	public class ABDocPublish
	{
		public bool Active { get; set; }
		public long DelegateID { get; set; }
		public string Error { get; set; }
		public string GUID { get; set; }
		public string JSON { get; set; }
		public long PrincipalID { get; set; }
		public DateTime PublishDate { get; set; }
		public int Status { get; set; }
	}
}
