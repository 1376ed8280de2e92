/*
 * Maps ABSettings rows as string key-value pairs keyed by a caller-supplied SettingKey.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABSettings")]
	[PrimaryKey("SettingKey", AutoIncrement = false)]
	public class ABSetting
	{
		public string SettingKey { get; set; }
		public string SettingValue { get; set; }
	}
}
