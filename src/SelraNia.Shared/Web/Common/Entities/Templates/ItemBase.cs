using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ItemBase
	{
		public object[] DocID { get; set; }
		public int DocType { get; set; }
		public int Status { get; set; }
		public IDNameItem Template { get; set; }
	}
}
