using System;
using System.Runtime.InteropServices;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// The Windows logon of an NT principal (advapi32 LogonUser). Where the Windows API is missing (Mono on Linux)
	/// the logon fails, so that SessionInfo falls back to the stored password hash.
	/// </summary>
	public static class Advapi32
	{
		public enum LOGON32_LOGON
		{
			Interactive = 2,
			Network = 3,
			Batch = 4,
			Service = 5,
			Unlock = 7,
			NetworkCleartext = 8,
			NewCredentials = 9
		}

		public enum LOGON32_PROVIDER
		{
			Default = 0,
			WinNT35 = 1,
			WinNT40 = 2,
			WinNT50 = 3
		}

		[DllImport("advapi32.dll", EntryPoint = "LogonUserW", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool NativeLogonUser(string userName, string domain, string password, int logonType, int logonProvider, ref IntPtr token);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool NativeCloseHandle(IntPtr handle);

		public static bool LogonUser(string userName, string domain, string password, LOGON32_LOGON logonType, LOGON32_PROVIDER logonProvider, ref IntPtr token)
		{
			try
			{
				return NativeLogonUser(userName, domain, password, (int)logonType, (int)logonProvider, ref token);
			}
			catch (DllNotFoundException)
			{
				return false;
			}
			catch (EntryPointNotFoundException)
			{
				return false;
			}
		}

		public static bool CloseHandle(IntPtr handle)
		{
			if (handle == IntPtr.Zero)
			{
				return true;
			}
			try
			{
				return NativeCloseHandle(handle);
			}
			catch (DllNotFoundException)
			{
				return false;
			}
			catch (EntryPointNotFoundException)
			{
				return false;
			}
		}
	}
}
