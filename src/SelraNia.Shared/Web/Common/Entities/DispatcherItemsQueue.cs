using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DispatcherItemsQueue
	{
		public long PrincipalID { get; set; }
		public string SettingsJSON { get; set; }
		public long ViewID { get; set; }
	}
}
