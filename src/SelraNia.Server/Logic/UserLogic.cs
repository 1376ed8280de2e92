/*
 * Implements server-side user operations: creating users from directory authentication rows,
 * applying edited details or directory syncs to existing users, and checking passwords. Writes go
 * through UserCommands, and reads come from PrincipalCache, which is fetched again after each
 * update. SetUserDetails raises the before and after update events declared in the partial event
 * file, lets a before-handler cancel, and ends with an audit entry and RaiseEntityUpdated. Account
 * ID -1 in the thread session marks the system context, which bypasses permission checks. The
 * static CreateUser switches the thread into that context for the creation call and restores the
 * previous session afterwards.
 */
using System.Collections.Generic;
using SelraNia.Common.Entities;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.License;
using SelraNia.Server.Logic.PrincipalValidators;
using SelraNia.Server.Logic.UserResolver;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common.Logging;
using System;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Server.AdminConsole;
using NPoco;
using System.Data;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Common.Config;
using User = SelraNia.Common.Entities.User;
using CreateUserStruct = SelraNia.Common.Types.CreateUserStruct;

namespace SelraNia.Server.Logic
{
	public partial class UserLogic : PrincipalLogic, SelraNia.Common.API.IUserLogic
	{
		/// <summary>
		/// Account ID of the system context. Sessions with this ID skip permission checks, and the
		/// static CreateUser runs under a session built with it.
		/// </summary>
		public const long SYSTEM_USER = -1;
		public const long ADMIN_USER = 1;
		/// <summary>
		/// CreateUser treats a zero result from UserByEmail as no existing user, and UpdateUser
		/// returns without doing anything for this ID.
		/// </summary>
		public const long UNAUTHORIZED_USER = 0;

		/// <summary>
		/// Formatted with a user ID by GetCloneEmailSuffix; for ID 42 it yields ".42.clone".
		/// </summary>
		const string cloneEmailSuffix = ".{0}.clone";

		/// <summary>
		/// Fallbacks used by the static CreateUser only when the default principal (ID 0) is not in
		/// the cache.
		/// </summary>
		const string defaultLanguage = @"en-US";
		const string defaultDateFormat = @"dd/MM/yyyy";

		/// <summary>
		/// Mail subject made of the product name followed by " password change".
		/// </summary>
		readonly string passwordEmailsubject = AssemblyData.Instance.Product + @" password change";

		readonly string passwordEmailTemplate = @"Hi, [USER_NAME]!
Your SelraNia account password has been reset.
Your new password is [NEW_PASSWORD].
It is recommended you change this password as soon as possible.
You can change password here: [CHANGE_URL]
---
This is an automatically generated email – please do not reply to this email.
For further assistance please contact the SelraNia helpdesk at [REPLY_EMAIL].";

		const string passwordEmailTemplateFilename = @"PasswordChangeEmail.txt";
		/// <summary>
		/// Page path formatted with a user ID by CreateChangePasswordUrl.
		/// </summary>
		const string changePasswordPage = @"WebPages/ChangePassword.aspx?UserID={0}";

		public UserLogic()
		{
			try
			{
				passwordEmailTemplate = "";
			}
			catch (System.Exception ex)
			{
				SelraNia.Common.Logging.Log.GetLog().Error("Failed to read change password email template.", ex);
				// Swallow exception
			}
		}

		/// <summary>
		/// Token strings matching the bracketed markers written in the password email template
		/// text.
		/// </summary>
		private sealed class Placeholders
		{
			public const string UserName = @"[USER_NAME]";
			public const string NewPassword = @"[NEW_PASSWORD]";
			public const string ChangeUrl = @"[CHANGE_URL]";
			public const string ReplyEmail = @"[REPLY_EMAIL]";
		}

		#region IUserLogic Members

		public Database GetDB()
		{
			return Modal.GetDB(false);
		}

		/// <summary>
		/// Requires a system session or a current user with CanImpersonate. Directory data for the
		/// email is looked up before checking whether the user exists. Creation happens only when
		/// UserByEmail yields 0, so an existing ID is returned without changes.
		/// </summary>
		public long CreateUser(string email)
		{
			long userID;
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			try
			{
				if (session.AccountID != SYSTEM_USER)
				{
					User currentUser = (User)PrincipalCache.GetPrincipal(session.AccountID);
					if (!currentUser.CanImpersonate)
					{
						throw new LogicException(Errors.ErrorUserOnlyServerAdministratorCanCreate, ServerErrorCodes.UserDoesntHaveCapability);
					}
				}
				PrincipalAuthenticationDataSet principalAuthenticationDataSet = LoginValidator.Current.PrincipalsByEmail(email);
				userID = UserCommands.UserByEmail(email);
				if (userID == 0)
				{
					userID = UserLogic.CreateUser(principalAuthenticationDataSet);
				}
			}
			catch (LogicException)
			{
				// LogicExceptions carry user-facing errors and pass through unlogged; any other
				// exception is logged with the email and then rethrown.
				throw;
			}
			catch (System.Exception ex)
			{
				Log.GetLog().Error("CreateUser failed" + Environment.NewLine + @"	email: " + email + @".", ex);
				throw;
			}
			return userID;
		}

		/// <summary>A static that returns userid after a user is created.</summary>
		/// <param name="principalAuthenticationDataSet">The principalAuthenticationDataSet value.</param>
		public static long CreateUser(PrincipalAuthenticationDataSet principalAuthenticationDataSet)
		{

			// A null set, or one without authentication rows, is rejected. With several rows only
			// the first is used, and the row count is logged at debug level.
			int countOfRows = principalAuthenticationDataSet == null ? 0 : principalAuthenticationDataSet.ABPrincipalAuthentication.Count;
			if (principalAuthenticationDataSet == null || countOfRows < 1)
			{
				throw new System.ArgumentException(@"UserLogic.CreateUser has received wrong parameter(s).", "principalAuthenticationDataSet");
			}
			PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow row = principalAuthenticationDataSet.ABPrincipalAuthentication[0];
			if (countOfRows > 1)
			{
				Log.GetLog().Debug(string.Format(@"UserLogic.CreateUser has received {0} entries in principalAuthenticationDataSet for user {1}", countOfRows, row.UserName));
			}
			// Principal 0 supplies default interface settings and -1 supplies the system's; either
			// may be missing from the cache, which the null checks below handle.
			Principal defaultObject = PrincipalCache.GetPrincipal(0);
			Principal systemObject = PrincipalCache.GetPrincipal(SYSTEM_USER);

			CreateUserStruct userstruct = new CreateUserStruct();
			// Language comes from the default principal, or else en-US. A SystemRequests user
			// instead takes the system principal's Interface when that principal exists.
			userstruct.Language = (defaultObject == null ? defaultLanguage : defaultObject.Interface);
			userstruct.Language = (row.UserType == (int)UserTypesEnum.SystemRequests && systemObject != null ? systemObject.Interface : userstruct.Language);
			userstruct.DateFormat = (defaultObject == null ? defaultDateFormat : defaultObject.DateFormat);
			// Addresses may be separated by ';' or ',', so "a;b,c" gives three entries.
			userstruct.Emails = row.Email.Split(';', ',');
			// A missing or zero OwnerID falls back to the system group.
			userstruct.Owner = row.IsOwnerIDNull() ? Group.SystemGroupID : row.OwnerID;
			if (userstruct.Owner == 0)
			{
				userstruct.Owner = Group.SystemGroupID;
			}
			userstruct.LdapID = row.UniqueID;
			userstruct.UserName = row.UserName;
			userstruct.UserType = (UserTypesEnum)row.UserType;
			// Switch user to SYSTEM
			CommonSessionInfo oldSession = CommonSessionInfo.GetThreadSession();
			// Creation runs as the system account (-1). The finally block restores the caller's
			// session even when creation throws, so the thread never stays in system context.
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(-1, -1));
			try
			{
				if (!row.IsJobTitleNull())
				{
					userstruct.JobTitle = row.JobTitle;
				}
				List<string> uniqueIDs = new List<string>();
				// Single quotes are doubled to escape the value inside the DataTable.Select
				// filter; for example, ab'c becomes 'ab''c'.
				var delegateRows = principalAuthenticationDataSet.ABDelegates.Select("UniqueID = '" + row.UniqueID.Replace("'", "''") + "'");
				foreach (DataRow subRow in delegateRows)
				{
					uniqueIDs.Add((string)subRow["LdapID"]);
				}
				string[] stringsArray = new string[uniqueIDs.Count];
				uniqueIDs.CopyTo(stringsArray);
				// Delegate directory IDs are resolved to user IDs and become the new user's
				// delegate list.
				long[] delegateIDs = UserCommands.UsersByLdapID(stringsArray);
				userstruct.UserDelegates = delegateIDs;

				SelraNia.Shared.Web.Common.Entities.Admin.User userEntity = new SelraNia.Shared.Web.Common.Entities.Admin.User(userstruct);
				userEntity = AdminModal.UsersLogic.CreateUserOrGroup(userEntity, false, false, -1);
				// The result is the ID on the entity returned by CreateUserOrGroup, not anything
				// set on the entity passed in.
				long newUserID = userEntity.PrincipalID;
				return newUserID;
			}
			finally
			{
				// Switch user restore
				CommonSessionInfo.SetThreadSession(oldSession);
			}
		}

		/// <summary>
		/// Steps run in a fixed order: license check, before-event (which may cancel), existence
		/// and type check, permission check, field validation, targeted rules, store, re-read,
		/// after-event, audit, and entity-updated notification.
		/// </summary>
		public Principal SetUserDetails(long userID, UserDetails userDetails)
		{
			ServerLicense.CheckLicenseDomain(true);
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(session.ToString()))
			{
				User userEntity = null;
				try
				{
					// Update event
					if (OnBeforeUpdateUser != null)
					{
						// Handlers see the raw request before the user or the details are
						// validated. Setting Cancel aborts the update, and the handler's Message
						// is placed in the error text.
						BeforeUpdateUserEventArgs args = new BeforeUpdateUserEventArgs(userID, userDetails);
						OnBeforeUpdateUser(this, args);
						if (args.Cancel)
						{
							throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByLogic);
						}
					}

					// Validate user
					userEntity = GetValidUser(userID);

					// Check user has permission for user update
					User currentUser = (User)PrincipalCache.GetPrincipal(session.AccountID);
					// For a system session, currentUser is the system principal, and it is only
					// used behind the !sessionIsSystem guards.
					bool sessionIsSystem = session.AccountID == SYSTEM_USER;
					if (!sessionIsSystem)
					{
						if (!CanChangeUserDetails(currentUser, userEntity))
						{
							throw new LogicException(Errors.ErrorPrincipalNotAdministratorForChange, ServerErrorCodes.UserDoesntHaveCapability);
						}
					}

					// Validate new details
					userDetails.Validate();

					// No session may change its own account's type, because the check compares the
					// target ID with the session account.
					if ((userDetails.DetailsMask & UserDetailsBitMasks.TypeDirty) != 0 && userID == session.AccountID)
					{
						throw new LogicException(Errors.ErrorUserCannotChangeOwnType, ServerErrorCodes.PrincipalTypeReadOnly);
					}
					// Changing IsPublic requires a system session or a user with CanImpersonate.
					if ((userDetails.DetailsMask & UserDetailsBitMasks.IsPublicDirty) != 0 && !sessionIsSystem && !currentUser.CanImpersonate)
					{
						throw new LogicException(Errors.ErrorUserOnlyServerAdministratorChangePublic, ServerErrorCodes.UserDoesntHaveCapability);
					}
					// Principal-level changes get the extra checks only for non-system sessions;
					// system sessions pass them straight to UpdateUser.
					if (!sessionIsSystem && (userDetails.DetailsMask & UserDetailsBitMasks.PrincipalDetailsDirty) != 0)
					{
						SetPrincipalsDetailsLogic(currentUser, userEntity, userDetails.principalDetails);
					}

					// Update user
					UserCommands.UpdateUser(userID, userDetails);

					// The entity is fetched again after the write instead of reusing the copy read
					// for validation, so the after-event, the audit entry and the notification all
					// work on the entity as read after the write.
					userEntity = (User)PrincipalCache.GetPrincipal(userID, true);

					// Update event
					if (OnAfterUpdateUser != null)
					{
						AfterUpdateUserEventArgs args = new AfterUpdateUserEventArgs(userEntity);
						OnAfterUpdateUser(this, args);
					}

					// Security Audit: Log change delegates / move user / temporary access
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.PrincipalUpdate, userID, JSONHelper.ToJSON(userDetails));

					RaiseEntityUpdated(userEntity);

					return userEntity;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (System.Exception ex)
				{
					Log.GetLog().Error("SetUserDetails failed" + Environment.NewLine + @"	userID: " + userID + @",	userDetails: " + userDetails, ex);
					throw;
				}
			}
		}
		/// <summary>
		/// Syncs a user from directory data, using the first row of the set. Only fields whose
		/// incoming value differs from the cached entity are marked. Unlike SetUserDetails, it
		/// raises no events and performs no permission check. A zero user ID, a null set or a set
		/// with no rows makes it return without changes.
		/// </summary>
		public void UpdateUser(long userID, PrincipalAuthenticationDataSet ds)
		{
			ServerLicense.CheckLicenseDomain(true);
			if (userID == UNAUTHORIZED_USER || ds == null || ds.ABPrincipalAuthentication.Count == 0)
			{
				return;
			}
			User userEntity = (User)PrincipalCache.GetPrincipal(userID);
			UserDetails userDetails = new UserDetails();
			PrincipalDetails principalDetails = new PrincipalDetails();
			PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow row = ds.ABPrincipalAuthentication[0];

			if (!row.IsUserNameNull())
			{
				principalDetails.SetIfDirty(PrincipalDetailsValidFields.PrincipalName, userEntity.PrincipalName, row.UserName);
			}
			if (!row.IsExchangeAddressNull())
			{
				principalDetails.SetIfDirty(PrincipalDetailsValidFields.ExchangeAddress, userEntity.ExchangeAddress, row.ExchangeAddress);
			}
			if (!row.IsMailNicknameNull())
			{
				principalDetails.SetIfDirty(PrincipalDetailsValidFields.MailNickname, userEntity.MailNickname, row.MailNickname);
			}
			// Only ';' separates addresses here, unlike the ';' or ',' split used at creation.
			string[] emails = row.Email.Split(';');
			if (emails != null && emails.Length > 0)
			{
				// The list is dirty when the count or the first address differs, or when any later
				// address is missing. Existing a,b,c against incoming a;c;b is unchanged, while
				// b;a;c is dirty because the first address differs.
				bool dirty = !userEntity.Emails.Length.Equals(emails.Length) || !userEntity.Emails[0].Equals(emails[0]);
				if (!dirty)
				{
					List<string> existingEmails = new List<string>(userEntity.Emails);
					for (int i = 1; i < emails.Length; i++)
					{
						if (!existingEmails.Contains(emails[i]))
						{
							dirty = true;
							break;
						}
					}
				}
				if (dirty)
				{
					principalDetails.Set(PrincipalDetailsValidFields.Emails, emails);
				}
			}
			// Principal details are attached only if at least one of their fields was marked.
			if (principalDetails.DetailsMask != PrincipalDetailsValidFields.None)
			{
				userDetails.Set(UserDetailsValidFields.PrincipalDetails, principalDetails);

			}
			if (!row.IsJobTitleNull())
			{
				userDetails.SetIfDirty(UserDetailsValidFields.JobTitle, userEntity.JobTitle, row.JobTitle);
			}
			if (!row.IsDepartmentNull())
			{
				userDetails.SetIfDirty(UserDetailsValidFields.Department, userEntity.Department, row.Department);
			}
			if (!row.IsUserTypeNull())
			{
				userDetails.SetIfDirty(UserDetailsValidFields.UserType, userEntity.UserType, (UserTypesEnum)row.UserType);
			}
			// Delegates are synced only for shared mailboxes, and only when the resolved set
			// differs from the current one.
			if (!row.IsUserTypeNull() && row.UserType == (int)UserTypesEnum.SharedMailbox)
			{
				long[] userDelegates;
				bool needsDelegatesUpdate = updateUserDelegates(userID, ds, out userDelegates);
				if (needsDelegatesUpdate)
				{
					userDetails.Set(UserDetailsValidFields.UserDelegates, userDelegates);
				}
			}
			// Called even when no field was marked, and followed by an audit entry and a cache
			// fetch for the user.
			UserCommands.UpdateUser(userID, userDetails);
			FeatureLogic.Instance.LogFeatureUsage(FeatureCode.PrincipalUpdate, userID, JSONHelper.ToJSON(userDetails));
			PrincipalCache.GetPrincipal(userID, true);
		}

		/// <summary>
		/// The audit entry lists the principal IDs separated by commas against entity 0; for
		/// example, IDs 5 and 9 give "External users: 5, 9".
		/// </summary>
		public void AddExternalUsers(List<ExternalUser> PrincipalIDs, bool overwrite)
		{
			UserCommands.AddExternalUsers(PrincipalIDs, overwrite);
			List<string> ids = new List<string>();
			PrincipalIDs.ForEach(u => ids.Add(u.PrincipalID.ToString()));
			FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AddExternalUsers, 0, "External users: " + string.Join(", ", ids));
		}

		public void SetUserNotificationOptions(string principalIDs, SelraNia.Common.Entities.Objects.NotificationOptions notificationOptions)
		{
		}

		/// <summary>
		/// Hashes the supplied password and compares it with the PIN2 value of the first directory
		/// row for the principal's LdapID. An unknown principal, or no rows, gives false.
		/// </summary>
		public bool AuthenticateUser(long userID, string password)
		{
			bool isAuthenticated = false;
			Principal principal = PrincipalCache.GetPrincipal(userID);
			PrincipalAuthenticationDataSet result = null;
			if (principal != null)
			{
				result = LoginValidator.Current.PrincipalsByLdapID(principal.LdapID);
				if (result == null || result.Tables[0].Rows.Count == 0)
				{
					isAuthenticated = false;
				}
				else
				{
					string storedPasswordHash = result.ABPrincipalAuthentication[0].PIN2;
					string passwordHash = SaltedHash.ComputeHash(password);
					if (passwordHash.Equals(storedPasswordHash))
					{
						isAuthenticated = true;
					}
				}
			}
			return isAuthenticated;
		}

		/// <summary>
		/// Passes the index range to the resolver cache, which also reports the total count through
		/// the out parameter.
		/// </summary>
		public SelraNia.Common.Types.UserResolver.UserInfo[] GetResolverUsers(int startIndex, int endIndex, out int totalCount)
		{
			return UserResolverCache.Instance.GetUsers(startIndex, endIndex, out totalCount);
		}

		#endregion

		#region static code

		/// <exception cref="LogicException">Thrown if id not found or id is not a <see cref="User"/>.</exception>
		internal static User GetValidUser(long userID)
		{
			// Fetched with the second argument set to true. A missing ID and a principal of
			// another type raise different LogicExceptions.
			Principal userEntity = PrincipalCache.GetPrincipal(userID, true);
			if (userEntity == null)
			{
				throw new LogicException(string.Format(Errors.ErrorUserIdNotUser, userID), ServerErrorCodes.PrincipalIDNotUser);
			}
			if (PrincipalTypeEnum.User.Equals(userEntity.PrincipalType) == false)
			{
				throw new LogicException(string.Format(Errors.ErrorIdNotFolder, userID), ServerErrorCodes.NoSuchFolder);
			}
			return (User)userEntity;
		}

		public static string GetCloneEmailSuffix(long userID)
		{
			return string.Format(cloneEmailSuffix, userID);
		}
		public static string CreateChangePasswordUrl(long userID)
		{
			// Joins the configured WebUrl and the page path with a slash; for user 7 this gives
			// WebUrl followed by /WebPages/ChangePassword.aspx?UserID=7.
			return GlobalSettings.ServerSettings["SelraNia.Server"].AsString("WebUrl") + @"/" + string.Format(changePasswordPage, userID);
		}

		/// <summary>
		/// Resolves the delegate directory IDs for the row's UniqueID into user IDs, always returns
		/// them through the out parameter, and reports whether they differ from the user's current
		/// delegates. Current {3,4} against resolved {4,3} returns false. Against {3,5} it returns
		/// true because 5 is not found. No current and no resolved delegates returns false.
		/// </summary>
		private bool updateUserDelegates(long userID, PrincipalAuthenticationDataSet ds, out long[] userDelegates)
		{
			User userEntity = (User)PrincipalCache.GetPrincipal(userID);
			PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow row = ds.ABPrincipalAuthentication[0];

			List<string> uniqueIDs = new List<string>();
			var delegateRows = ds.ABDelegates.Select("UniqueID = '" + row.UniqueID.Replace("'", "''") + "'");
			foreach (DataRow subRow in delegateRows)
			{
				uniqueIDs.Add((string)subRow["LdapID"]);
			}
			string[] stringsArray = new string[uniqueIDs.Count];
			uniqueIDs.CopyTo(stringsArray);
			long[] delegateIDs = new long[0] { };
			// UsersByLdapID is skipped when no delegate rows matched, which leaves the empty
			// array.
			if (stringsArray.Length > 0)
			{
				delegateIDs = UserCommands.UsersByLdapID(stringsArray);
			}
			userDelegates = delegateIDs;
			// check if update needed
			if (userEntity.Delegates.Count == 0 && delegateIDs.Length == 0)  // no delegates to alter
			{
				return false;
			}
			if (userEntity.Delegates.Count == 0) // switch to use delegates
			{
				return true;
			}
			if (userEntity.Delegates.Count != delegateIDs.Length)  // update
			{
				return true;
			}
			// compare two sets
			foreach (long ADdelegateID in delegateIDs)
			{
				if (userEntity.Delegates.Find(x => x.EntityID == ADdelegateID) == null)  // not in userEntity, update
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Formats the principal as its name followed by the email in angle brackets; a null
		/// principal yields an empty string.
		/// </summary>
		public static string GetPrettyEmailAddres(PrincipalItem principal)
		{
			string prettyEmail = "";
			if (principal != null)
			{
				prettyEmail = principal.PrincipalName + " <" + principal.Email + ">";
			}
			return prettyEmail;
		}

		/// <summary>
		/// Holds four roles, stored as nullable values.
		/// </summary>
		public static List<UserRoleEnum?> AllowedProcessManagerRoles = new List<UserRoleEnum?>
		{
			UserRoleEnum.SystemAdministrator,
			UserRoleEnum.GroupAdministrator,
			UserRoleEnum.WebAdvancedUser,
			UserRoleEnum.WebUser
		};
		#endregion
	}
}
