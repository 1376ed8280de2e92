/*
 * Decides whether the calling client's version is new enough for this server. A single instance,
 * held in a static field, records the server assembly's version and a minimum client version taken
 * from the SupportedClientVersion setting. ValidateCurrent compares the current HTTP request's
 * client version against that minimum.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Common.ServerAvailability;
using static SelraNia.Server.Data.Dashboard.SettingsModal;
using Version = System.Version;

namespace SelraNia.Server.Logic
{
	public class ClientCompatibility : IClientCompatibility
	{
		private const string versionKeyName = "ClientVersion";

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly ClientCompatibility instance = new ClientCompatibility();
		private readonly Version serverVersion;
		private readonly Version supportedVersion;

		/// <summary>
		/// Both versions are fixed here and read only once, since the private constructor runs only
		/// for the static field.
		/// </summary>
		private ClientCompatibility()
		{
			serverVersion = GetType().Assembly.GetName().Version;
			supportedVersion = GetSupportedVersion();
		}

		public static ClientCompatibility Instance
		{
			get { return instance; }
		}

		public Version ServerVersion
		{
			get { return serverVersion; }
		}

		private Version GetSupportedVersion()
		{
			Version result = null;
			string supportedVersion = Modal.GetServerSettings("SupportedClientVersion", "");

			if (string.IsNullOrEmpty(supportedVersion))
			   Log.ServerLog.Info("Supported client version is not defined in system settings.");
			else
				try
				{
					result = new Version(supportedVersion);
				}
				catch (Exception e)
				{
					Log.ServerLog.Error(string.Format("Failed to initialize supported client version: '{0}'.", supportedVersion), e);
				}

			if (result == null)
				result = new Version(serverVersion.Major, serverVersion.Minor);

			return result;
		}

		public Version SupportedVersion
		{
			get { return supportedVersion; }
		}

		/// <summary>
		/// Returns null when the client is new enough. Otherwise it returns the LogicException, or
		/// throws it when throwIfInvalid is true.
		/// </summary>
		public Exception ValidateCurrent(bool throwIfInvalid)
		{
			Version clientVersion;
			//at this stage, no security token is submitted. for this reason HttpContext.Current.User is invalid. so this is the artificial user identity.
			clientVersion = ClientRequest.Instance.GetClientVersion(HttpContext.Current.Request);
			if (clientVersion < supportedVersion)
			{
				var exception = new LogicException(
					string.Format("Server supports client of version {0} or higher.",
					supportedVersion), ServerErrorCodes.OldClientVersion);
				if (throwIfInvalid)
					throw exception;

				return exception;
			}
			return null;
		}
	}

}
