using System;
using System.Collections.Generic;
using static SelraNia.Server.Common.StaticFields.StaticFields;

namespace SelraNia.Server.Tests
{
	// The server's settings cache, from which SettingsModal answers without the database: holds the test's values
	// ("key", "value", ...) while the call runs, then what it held before.
	public static class CachedSettings
	{
		public static void With(Action call, params string[] keysAndValues)
		{
			Dictionary<string, string> settings = ServerStaticFields.SettingsDic;
			// The copy uses the same comparer, so restored keys compare as before.
			Dictionary<string, string> before = new Dictionary<string, string>(settings, settings.Comparer);
			for (int i = 0; i < keysAndValues.Length; i += 2)
			{
				// Keys sit at even positions with their values after them, so an odd count throws
				// at the last key.
				settings[keysAndValues[i]] = keysAndValues[i + 1];
			}
			try
			{
				call();
			}
			finally
			{
				// The same dictionary is refilled, not replaced, so code holding SettingsDic sees
				// the restore. Keys the call added are removed too.
				settings.Clear();
				foreach (KeyValuePair<string, string> setting in before)
				{
					settings.Add(setting.Key, setting.Value);
				}
			}
		}
	}
}
