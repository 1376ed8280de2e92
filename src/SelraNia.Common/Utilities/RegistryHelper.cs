using System;
using Microsoft.Win32;

namespace SelraNia.Common.Utilities
{
	/// <summary>The server's key in the registry (HKLM\SOFTWARE\SelraNia\Server); null where there is none.</summary>
	public static class RegistryHelper
	{
		public const string ServerKeyPath = @"SOFTWARE\SelraNia\Server";

		public static RegistryKey GetServerKey()
		{
			try
			{
				return Registry.LocalMachine.OpenSubKey(ServerKeyPath, false);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
