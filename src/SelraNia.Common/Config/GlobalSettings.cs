using System;
using System.Configuration;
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

		/// <summary>Separator between category and key in appSettings names of server settings ("SelraNia.Server:WebUrl").</summary>
		public const char CategorySeparator = ':';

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
		/// The server settings by category: appSettings entries named "Category:Key"
		/// (e.g. "SelraNia.Server:WebUrl"). Clear() makes the next use read them again.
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
			System.Collections.Specialized.NameValueCollection appSettings;
			try
			{
				ConfigurationManager.RefreshSection("appSettings");
				appSettings = ConfigurationManager.AppSettings;
			}
			catch (ConfigurationErrorsException)
			{
				return;
			}
			foreach (string name in appSettings.AllKeys)
			{
				if (name == null)
				{
					continue;
				}
				int separator = name.IndexOf(CategorySeparator);
				if (separator <= 0 || separator == name.Length - 1)
				{
					continue;
				}
				settings[name.Substring(0, separator)].Set(name.Substring(separator + 1), appSettings[name]);
			}
		}
	}
}
