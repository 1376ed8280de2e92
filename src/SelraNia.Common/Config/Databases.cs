using System.Configuration;

namespace SelraNia.Common.Config
{
	/// <summary>The databases' connection strings, read from web.config's connectionStrings by name (GlobalSettings.DBS, or new Databases()).</summary>
	public class Databases
	{
		public const string SelraNiaName = "SelraNia";
		public const string ActiveDirectoryName = "ActiveDirectory";

		/// <summary>The main database (connection string "SelraNia").</summary>
		public string SelraNia
		{
			get { return Read(SelraNiaName); }
		}

		/// <summary>The directory database (connection string "ActiveDirectory").</summary>
		public string ActiveDirectory
		{
			get { return Read(ActiveDirectoryName); }
		}

		public string this[string name]
		{
			get { return Read(name); }
		}

		private static string Read(string name)
		{
			ConnectionStringSettings settings = null;
			try
			{
				settings = ConfigurationManager.ConnectionStrings[name];
			}
			catch (ConfigurationErrorsException)
			{
			}
			if (settings == null || string.IsNullOrEmpty(settings.ConnectionString))
			{
				throw new ConfigurationErrorsException("The connection string \"" + name + "\" is missing from the configuration.");
			}
			return settings.ConnectionString;
		}
	}
}
