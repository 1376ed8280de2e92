using System;
using SelraNia.Common.API;
using SelraNia.Common.Types;

namespace SelraNia.Common.Config
{
	/// <summary>Process-wide settings: where the code runs, the connection strings, the server settings and the logic.</summary>
	public static class GlobalSettings
	{
		public const string ServerCategory = "SelraNia.Server";
		public const string UserImportCategory = "SelraNia.UserImport";
		public const string SecurityCategory = "SelraNia.Security";

		private static readonly Databases dbs = new Databases();
		private static readonly SettingsCollection serverSettings = new SettingsCollection(LoadServerSettings);
		private static volatile bool isServer;

		/// <summary>Set by the server's starts (DataHandler, ServerJob): the code runs inside the server.</summary>
		public static bool IsServer
		{
			get { return isServer; }
			set { isServer = value; }
		}

		/// <summary>True when the server's logic runs in this process: set as server, or the logic assembly is this one.</summary>
		public static bool IsServerContext
		{
			get
			{
				if (isServer)
				{
					return true;
				}
				string assemblyName = APIManager.AssemblyName;
				return assemblyName != null
					&& string.Equals(assemblyName, typeof(GlobalSettings).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase);
			}
		}

		public static Databases DBS
		{
			get { return dbs; }
		}

		/// <summary>
		/// The server settings by section: the ABSettings table (SettingSection, SettingKey, SettingValue) as
		/// GeneralCommands.Settings reads it. Clear() makes the next use read them again.
		/// </summary>
		public static SettingsCollection ServerSettings
		{
			get { return serverSettings; }
		}

		/// <summary>The server's logic (the IAPIManager that APIManager names).</summary>
		public static IAPIManager Logic
		{
			get { return APIManager.Instance; }
		}

		private static void LoadServerSettings(SettingsCollection settings)
		{
			SettingsCollection stored;
			try
			{
				stored = SelraNia.Server.Data.GeneralCommands.Settings;
			}
			catch
			{
				// as GeneralLogic.Settings: read again on next use while nothing has been read
				settings.Clear();
				throw;
			}
			foreach (SettingsSection section in stored)
			{
				foreach (string key in section.Keys)
				{
					settings[section.Name].Set(key, section[key]);
				}
			}
		}
	}
}
