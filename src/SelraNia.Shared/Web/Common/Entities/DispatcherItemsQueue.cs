using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DispatcherItemsQueue
	{
		public long PrincipalID { get; set; }
		public string SettingsJSON { get; set; }
		public long ViewID { get; set; }
		public Newtonsoft.Json.Linq.JToken Settings { get; set; }

		// The queue's settings (any JSON the client keeps) travel to the database as SettingsJSON.
		public void Serialize()
		{
			SettingsJSON = Settings == null ? null : Settings.ToString(Newtonsoft.Json.Formatting.None);
		}

		public void Deserialize()
		{
			Settings = string.IsNullOrEmpty(SettingsJSON) ? null : Newtonsoft.Json.Linq.JToken.Parse(SettingsJSON);
		}
	}
}
