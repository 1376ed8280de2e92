/*
 * One server setting as a key and a value, both text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ServerSetting
	{
		public string SettingKey { get; set; }
		public string SettingValue { get; set; }
	}
}
