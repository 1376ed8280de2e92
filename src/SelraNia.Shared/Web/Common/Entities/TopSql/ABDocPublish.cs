using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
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
