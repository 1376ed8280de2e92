/*
 * Authenticates a web request's user and builds the session context: which user is acting, for
 * which account, with what culture. The constructor reads the identity from the request and turns
 * its name into a user ID through a shared cache of CacheValidateUser. On a cache miss, that cache
 * calls back into ValidateUser, which checks credentials and can create the user. The constructor
 * then checks web access and delegation, and publishes the resulting CommonSessionInfo to the
 * thread. Any validation failure goes through LogAndThrow, which also evicts the name from the
 * cache so the next request is validated again.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.InteropServices;
using System.Web;
using SelraNia.Common;
using SelraNia.Common.Types;
using SelraNia.Common.Entities;
using SelraNia.Common.AccessControl;
using SelraNia.Common.Utilities;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;
using SelraNia.Server.Data;
using SelraNia.Server.Logic.AccessControl;
using SelraNia.Server.Logic.PrincipalValidators;
using SelraNia.Server.Utilities;

namespace SelraNia.Server.Logic
{
	public sealed class SessionInfo
	{
		/// <summary>
		/// Compared with the Win32 last error after a failed LogonUser; only this code leads to the
		/// SSPI retry.
		/// </summary>
		private const int ERROR_INVALID_WORKSTATION = 0x00000531;

		/// <summary>
		/// Shared by all instances. It maps an authentication name to a user ID, and the first
		/// constructor that needs it creates it.
		/// </summary>
		private static CacheValidateUser cacheValidateUser;
		/// <summary>
		/// The values are bit flags and can be combined, e.g. WebAccess | BypassCache = 0x03 makes
		/// both private getters true.
		/// </summary>
		[Flags]
		public enum Options
		{
			None = 0x00,
			WebAccess = 0x01,
			BypassCache = 0x02
		}

		/// <summary>
		/// Once this is set, every later constructor copies its user, session and culture and skips
		/// all validation.
		/// </summary>
		private static SessionInfo _webSessionInfo;
		public void SetWebSessionInfo()
		{
			_webSessionInfo = this;
		}

		private readonly Options options;

		private bool WebAccess
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return (options & Options.WebAccess) != 0;
			}
		}

		private bool BypassCache
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return (options & Options.BypassCache) != 0;
			}
		}

		public SessionInfo(HttpRequest request, long accountID)
			: this(request, accountID, Options.None)
		{ }

		public SessionInfo(HttpRequest request, long accountID, Options options)
		{
            // This early return leaves options as None and does not call SetThreadSession.
            if (SessionInfo._webSessionInfo != null)
            {
                this.authUser = SessionInfo._webSessionInfo.authUser;
                this.commonInfo = SessionInfo._webSessionInfo.commonInfo;
                this.culture = SessionInfo._webSessionInfo.culture;
                return;
            }

            this.options = options;
			if (cacheValidateUser == null)
			{
				// The callback is bound to the instance that creates the cache, so later misses
				// run ValidateUser on that instance.
				cacheValidateUser = new CacheValidateUser(ValidateUser);
			}
			
			long validUserID;
			Principal principal;
			User user;

			using (ABWebIdentity web = ABWebIdentity.FromHttpRequest(request))
			{
				// A cookie with no password cannot be checked again unless the name is still
				// cached. authUser is still null here, so LogAndThrow's eviction does nothing.
				if (!web.IsAuthenticated && web.HasCookie && string.IsNullOrEmpty(web.Password) && 
					!cacheValidateUser.ContainsKey(web.Name))
					LogAndThrow(string.Format("Login failed for {0}. Provide user name and password.", web.Name));

				authUser = web.Name;
				// With neither authentication nor a cookie, credentials come with the request, so
				// the cached entry is dropped to make ValidateUser check them.
				if (!web.IsAuthenticated && !web.HasCookie)
					UncacheUser(authUser);

			}
			if (BypassCache)
			{
					UncacheUser(authUser);
			}
			// A cache miss runs ValidateUser through GetValueOfKey. A failure there throws before
			// anything is cached.
			validUserID = cacheValidateUser.GetValue(authUser);
			principal = PrincipalCache.GetPrincipal(validUserID);
			user = (User)principal;
			UserTypesEnum userType = user.UserType;
			// Anonymous-type users, validated against PIN2 or a logon in ValidateUser, skip the
			// web-access check. All other types need both the WebAccess option and the user's
			// flag.
			if (userType != UserTypesEnum.Anonymous)
			{
				if (!WebAccess || !user.HasWebAccess)
					LogAndThrow(string.Format(SelraNia.Shared.Resources.Messages.Errors.WarningInvalidUserType, authUser, userType.ToString()));
			}

			// Zero means the user acts on their own account, which ValidateDelegate then accepts
			// at once.
			if (accountID == 0)
				accountID = validUserID;

			bool canProxy = AccessController.Instance.CanPerform(validUserID, OperationCode.ProxyDelegate);
			commonInfo = new CommonSessionInfo(accountID, validUserID, canProxy,
				SelraNia.Common.ServerAvailability.ClientRequest.Instance.GetClientVersion(request));
			// Must run after commonInfo is assigned, because ValidateDelegate reads AccountID and
			// UserID from it.
			ValidateDelegate(user);
            //Set the UI culture for the user.
			SetUICulture(request, principal);
			//Thread/CallContext
			CommonSessionInfo.SetThreadSession(commonInfo);
		}
	
		private long ValidateUser(string authUser)
		{
			HttpContextUtils.SetHttpContextDataToCurrentThread(null);
			PrincipalAuthenticationDataSet ds = LoginValidator.Current.ValidateUser(authUser);

			if (ds == null || ds.ABPrincipalAuthentication.Rows.Count == 0)
				LogAndThrow(string.Format("The user cannot be authenticated. {0} doesn't have an entry in authorization store.", authUser));

			PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow row =
				 (PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow)
				 ds.ABPrincipalAuthentication.Rows[0];
			//handle internal users based on PIN2
			using (ABWebIdentity identity = HttpContextUtils.GetParameterFromContextParams<ABWebIdentity>("ABWebIdentity", null))
			{
				// Credentials are checked only for an unauthenticated, anonymous-type row with no
				// cookie. Any other request is accepted on the lookup alone.
				if (!identity.IsAuthenticated && row.UserType == (int)UserTypesEnum.Anonymous && !identity.HasCookie)
				{
					bool success = false;

					if (identity.AuthenticationType.Equals("Custom"))
					{
						success = !row.IsPIN2Null() && identity.Password.Equals(row.PIN2);
					}
					else if (identity.AuthenticationType.Equals("Mixed"))
					{
                        string domain;
                        string userName;
                        // For example, "DOMAIN\name" gives domain "DOMAIN" and userName "name".
                        // Text after a second backslash is dropped.
                        if (identity.Name.Contains("\\"))
						{
							string[] nameParts = identity.Name.Split('\\');
							domain = nameParts[0];
							userName = nameParts[1];
						}
                        else
						{
							// A name with "@" is passed whole with a null domain. Any other bare
							// name uses the server's own domain.
							if (!identity.Name.Contains("@")) 
							{	
								domain = System.Environment.UserDomainName;
							}
							else
							{
								domain = null;
							}
							userName = identity.Name;
						}
						IntPtr phToken = IntPtr.Zero;
						success = Advapi32.LogonUser(userName, domain, identity.Password,
								Advapi32.LOGON32_LOGON.Network, Advapi32.LOGON32_PROVIDER.Default, ref phToken);
						
						if (!success)
						{
							int lastError = Marshal.GetLastWin32Error();
							// Only this error leads to an SSPI check. Any other failure goes
							// straight to the hash comparison below.
							if (lastError == ERROR_INVALID_WORKSTATION)
							{
								//Use SSPI to check credentials.
								try
								{
									success = SspiMethods.LogonUser(userName, identity.Password, domain);
								}
								catch (System.Security.Authentication.InvalidCredentialException)
								{
									success = false;
								}
								catch (Exception ex)
								{
									Log.GetLog().Error("SSPI method failed.", ex);
								}
							}
						}

						// Runs whether or not the logon succeeded.
						Advapi32.CloseHandle(phToken);
						if (!success)
						{
							// Compare hashed-salted password.
							success = !row.IsPIN2Null() && SaltedHash.ComputeHash(identity.Password).Equals(row.PIN2);
						}
					}
					else
					{
						LogAndThrow(string.Format("Login failed for {0}. Unknown authentication type.", authUser));
					}

					if (!success)
						LogAndThrow(string.Format("Login failed for {0}. Check user name and password.", authUser));
				}
			}
			//check external user or internal user.
			long userID = UserCommands.UserByLdapID(row.UniqueID);
			
			// Zero means the UniqueID has no matching user, so one is created from the same
			// dataset. If creation also yields zero, the login fails.
			if (userID == 0)
				userID = UserLogic.CreateUser(ds);   // duplicates user account if not exists into AZMan
			if (userID == 0)
				LogAndThrow(string.Format(SelraNia.Shared.Resources.Messages.Errors.WarningInvalidAuthUser, authUser));

			return userID;
		}

		private void ValidateDelegate(User user)
		{
			// Acting for oneself needs no delegation check.
			if (AccountID == UserID)
				return;
				
            // Users who can impersonate may act for any existing principal.
			if (user.CanImpersonate)
			{
				// must find generic principal
				if (PrincipalCache.GetPrincipal(AccountID) == null)
					LogAndThrow(string.Format(SelraNia.Shared.Resources.Messages.Errors.WarningNotDelegate, UserID, AccountID));
				else
					return;
			}

			// not admin, or delegate
			if (!UserCommands.UserIsDelegate(UserID, AccountID))
				LogAndThrow(string.Format(SelraNia.Shared.Resources.Messages.Errors.WarningNotDelegate, UserID, AccountID));
		}

		private void SetUICulture(HttpRequest request, Principal principal)
		{
			// The browser's first preferred language is used only when the principal has no
			// Interface set. Otherwise the principal's own culture is built.
			if (string.IsNullOrEmpty(principal.Interface) && request.UserLanguages != null && request.UserLanguages.Length > 0)
				culture = CultureHelper.CreatePrincipalCulture(request.UserLanguages[0], null);
			else
				culture = CultureHelper.CreatePrincipalCulture(principal);
		}

		private void LogAndThrow(string message)
		{
			Log.GetLog().Warn(message);
			// Eviction makes the next request for this name go back through ValidateUser instead
			// of reusing a cached ID.
			UncacheUser(authUser);
			throw new LogicException(message, ServerErrorCodes.ValidationFailure);
		}

		private void UncacheUser(string authUser)
		{
			if (authUser != null)
			{			
				cacheValidateUser.Remove(authUser);
			}
		}

		public long AccountID
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return commonInfo.AccountID;
			}
		}

		public long UserID
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return commonInfo.UserID;
			}
		}

		public CommonSessionInfo CommonInfo
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				// A clone is returned, so callers cannot change the session's own copy.
				return (CommonSessionInfo)commonInfo.Clone();
			}
		}

		public string AuthUser
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return authUser;
			}
			
		}
		public System.Globalization.CultureInfo Culture
		{
			[System.Diagnostics.DebuggerNonUserCode]
			get
			{
				return this.culture;
			}
		}

		public override string ToString()
		{
			return commonInfo.ToString();
		}

		string authUser;
		CommonSessionInfo commonInfo;
		private System.Globalization.CultureInfo culture;
	}

    internal class CacheValidateUser : SelraNia.Common.Utilities.CacheSizeTimeout<string, long>
    {
        internal delegate long GetDetailsFromAuth_Delegate(string authuser);

        private GetDetailsFromAuth_Delegate callback;
        private const int CACHE_SIZE = 1000;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly static int CACHE_TIMEOUT = SelraNia.Common.Config.GlobalSettings.ServerSettings["SelraNia.UserImport"].AsInt("RefreshMins", 60);
        public CacheValidateUser(GetDetailsFromAuth_Delegate callback)
            : base(CACHE_TIMEOUT, CACHE_SIZE)
        { this.callback = callback; }

        /// <summary>
        /// Retrieves the value from the data source if it's not in cache.
        /// </summary>
        /// <param name="key">key to refresh</param>
        /// <returns>value represented by key</returns>
        protected override long GetValueOfKey(string key)
        {
            // Any exception from ValidateUser passes through to the caller of GetValue.
            return callback.Invoke(key);
        }
    }



}
