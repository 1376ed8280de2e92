using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABDispatcherButton
	{
		public string ActionData { get; set; }
		public string ButtonText { get; set; }
	}
}
