using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABSetting
	{
		public string SettingKey { get; set; }
		public string SettingValue { get; set; }
	}
}
