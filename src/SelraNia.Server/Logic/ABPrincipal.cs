/*
 * Reads and changes principals (users and groups): their property settings, access rights,
 * delegates, folder lists, UTC offset and formatted display names. SetProperty, both SetProperties
 * overloads and SetAccessRights follow one order: fire a cancellable Before event, load the target
 * through GetValidPrincipal, check the session's rights, persist through PrincipalCommands, reload
 * the principal from PrincipalCache with a forced refresh, fire the After event and call
 * RaiseEntityUpdated. The email-to-ID cache and the parsed display-name format are static, so
 * every instance shares them. The format and its token list are built once in the static
 * constructor from server settings. Several methods log failures other than LogicException
 * together with their arguments and rethrow them, while LogicExceptions pass through without
 * logging.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Collections.Specialized;

using SelraNia.Common;
using SelraNia.Common.API;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Common.DataSets;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Utilities;


using SelraNia.Server.Data;
using SelraNia.Server.Logic.PrincipalValidators;

using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Logic.AccessControl;
using SelraNia.Common.AccessControl;

using User = SelraNia.Common.Entities.User;


namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Instance state is only the event subscriptions. The caches and format data are static, and
    /// the constructor only makes sure the shared email cache exists.
    /// </summary>
    public class PrincipalLogic : StandAloneLogic, IPrincipalLogic
    {
        /// <summary>
        /// Caches the principal IDs found for an email address. It holds at most CACHE_SIZE
        /// entries, with a timeout taken from the UserImport RefreshMins setting (60 when unset),
        /// and gets missing values from the delegate passed in.
        /// </summary>
        internal class CachePrincipalsByEmail : CacheSizeTimeout<string, long[]>
        {
            /// <summary>
            /// Read once, when the type is initialised, so later changes to the setting do not
            /// reach a running cache.
            /// </summary>
            private static int CACHE_TIMEOUT = GlobalSettings.ServerSettings["SelraNia.UserImport"]
                .AsInt("RefreshMins", 60);
            private const int CACHE_SIZE = 500;
            internal delegate long[] GetPrincipalIDFromEmail_Delegate(string email);
            private GetPrincipalIDFromEmail_Delegate m_getPrincipalIDFromEmail;

            /// <summary>
            /// Only stores the loader here; the timeout and the size go to the base cache.
            /// </summary>
            public CachePrincipalsByEmail(GetPrincipalIDFromEmail_Delegate getPrincipalIDFromEmail)
                : base(CACHE_TIMEOUT, CACHE_SIZE)
            {
                m_getPrincipalIDFromEmail = getPrincipalIDFromEmail;
            }

            /// <summary>
            /// Produces the value for an email key by calling the stored loader. For PrincipalLogic
            /// that loader is getIDsFromEmail, which goes through user creation.
            /// </summary>
            protected override long[] GetValueOfKey(string key)
            {
                return m_getPrincipalIDFromEmail(key);
            }
        }


        /// <summary>
        /// Name of a per-delegate settings section: delegate 42 gives the section "DelegateNo42".
        /// </summary>
        private const string DELEGATE_SECTION_NAME_FORMAT = "DelegateNo{0}";
        private const string ALLOW_MANAGE_FOLDERS_KEY_NAME = "Allow_Manage_Folders";

        /// <summary>
        /// Membership source used by GetContainingGroups, resolved once in the static constructor.
        /// </summary>
        private static IUserMembership userMembership;

        #region Cache
        /// <summary>
        /// Static and created lazily by the first PrincipalLogic instance. Every later instance
        /// reuses it, so its loader stays bound to that first instance's getIDsFromEmail.
        /// </summary>
        private static CachePrincipalsByEmail m_cacheGetPrincipalsByEmail;

        #endregion Cache

        #region Formated Name Parts
        const char nameFormatTag1 = '[';
        const char nameFormatTag2 = ']';
        const string defaultNameToken = "name";
        /// <summary>
        /// Pattern that wraps a token name in the tag characters, used to build the default format.
        /// </summary>
        static readonly string defaultNameFormat;
        /// <summary>
        /// Template for formatted names. Each bracketed token in it is replaced with a looked-up
        /// value in GetFormattedName.
        /// </summary>
        static string nameFormat;

        /// <summary>
        /// Comma-separated token names taken from nameFormat, sent to
        /// PrincipalCommands.GetFormattedNameTokens to choose which values to fetch.
        /// </summary>
        static string nameTokens;
        #endregion Formated Name Parts

        static PrincipalLogic()
        {
            defaultNameFormat = "[{0}]";

            // When the setting is absent, the default format is "[name]", built from
            // defaultNameFormat and defaultNameToken.
            nameFormat = GlobalSettings.ServerSettings["SelraNia.ActiveDirectory"]
                .AsString("FormattedNameFormat", string.Format(defaultNameFormat, defaultNameToken));
            userMembership = CurrentUserMembership.GetCurrent();

            string nameFormat1 = Regex.Escape(nameFormatTag1.ToString());
            string nameFormat2 = Regex.Escape(nameFormatTag2.ToString());

            List<string> tokens = new List<string>();
            // Matches an opening bracket, then one or more characters that are not an opening
            // bracket, then a closing bracket. The tags are escaped so they match literally.
            System.Text.RegularExpressions.Regex r = new Regex(nameFormat1 + string.Format("[^{0}]+", nameFormat1) + nameFormat2);
            // Example: the format "[givenName] [sn]" yields the matches "[givenName]" and "[sn]".
            // Trimming the tag characters leaves givenName and sn, so nameTokens becomes
            // "givenName, sn".
            foreach (System.Text.RegularExpressions.Match m in r.Matches(nameFormat))
            {

                tokens.Add(m.Value.Trim(new char[] { nameFormatTag1, nameFormatTag2 }));
            }

            // When there is no bracketed token, the whole format is used as the token list, with
            // any stray tag characters replaced by null characters.
            if (tokens.Count == 0)
            {
                nameTokens = nameFormat.Replace(nameFormatTag1, '\0').Replace(nameFormatTag2, '\0');
            }
            else
            {
                nameTokens = string.Join(", ", tokens.ToArray());
            }
        }

        /// <summary>
        /// The check-then-create here is the only place the shared email cache is built.
        /// </summary>
        public PrincipalLogic()
        {
            if (m_cacheGetPrincipalsByEmail == null)
            {
                m_cacheGetPrincipalsByEmail = new CachePrincipalsByEmail(getIDsFromEmail);
            }
        }

        /// <summary>
        /// Forces a cache refresh, so the result reflects storage at call time. Unlike
        /// GetValidPrincipal, it does not throw when the principal is missing.
        /// </summary>
        public Principal GetPrincipal(long principalID)
        {
            return (Principal)PrincipalCache.GetPrincipal(principalID, true);
        }

        /// <summary>
        /// Both list overloads force a refresh for every requested ID.
        /// </summary>
        public List<Principal> GetPrincipals(long[] principalIDs)
        {
            return PrincipalCache.GetPrincipals(principalIDs, true);
        }

        public List<Principal> GetPrincipals(EntityIDDataSet idDS)
        {
            return PrincipalCache.GetPrincipals(idDS, true);
        }

        /// <summary>
        /// Sets one key in one settings section and returns the reloaded principal. A principal may
        /// always edit itself; anyone else needs the Execute right on the target.
        /// </summary>
        public Principal SetProperty(long principalID, string propertiesSection, string propertiesKey, string propertiesValue)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            // Log output inside this block is wrapped with the session description, so errors can
            // be tied to the calling session.
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    // Subscribers can veto the change by setting Cancel. Their Message is placed
                    // in the CancelByProcessor error text.
                    if (OnBeforeSetProperty != null)
                    {
                        BeforeSetPropertyEventArgs args = new BeforeSetPropertyEventArgs(principalID, propertiesSection, propertiesKey, propertiesValue);
                        OnBeforeSetProperty(this, args);
                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByProcessor);
                        }
                    }

                    // Throws UserDoesNotExist when the target is missing. It also refreshes the
                    // cached entry before its properties are read below.
                    Principal principal = GetValidPrincipal(principalID);

                    if (sessionInfo.AccountID != principalID)
                    {
                        Principal sessionPrincipal = PrincipalCache.GetPrincipal(sessionInfo.AccountID);
                        if (!principal.HasRight(sessionPrincipal, UserAccessRightsEnum.Execute))
                        {
                            throw new LogicException(Errors.ErrorPrincipalNotAdministratorForChange, ServerErrorCodes.InsufficientRights);
                        }
                    }
                    // The whole settings collection is written back, not only the changed key, so
                    // the other sections are stored as they were read.
                    SettingsCollection settings = PrincipalCache.GetPrincipal(principalID).Properties;
                    settings[propertiesSection].Set(propertiesKey, propertiesValue);

                    PrincipalCommands.SetProperties(principalID, settings);

                    // Reloaded with a forced refresh, so the After event and the return value see
                    // the stored state.
                    Principal changedPrincipal = PrincipalCache.GetPrincipal(principalID, true);
                    if (OnAfterSetProperty != null)
                    {
                        OnAfterSetProperty(this, new AfterSetPropertyEventArgs(changedPrincipal));
                    }
                    RaiseEntityUpdated(changedPrincipal);
                    return changedPrincipal;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("SetProperty failed" + "\n" +
                        "\tprincipalID: " + principalID + ",\t" +
                        "propertiesSection: " + propertiesSection + ",\t" +
                        "propertiesKey: " + propertiesKey + ",\t" +
                        "propertiesValue: " + propertiesValue, ex);
                    throw;
                }
            }
        }



        #region Formatted Name Related
        /// <summary>
        /// Returns one entry per input, in the same order. An entry is null where no name values
        /// were found for that address.
        /// </summary>
        public virtual string[] GetFormattedNames(string[] emails)
        {
            string[] results = new string[emails.Length];
            for (int i = 0; i < emails.Length; i++)
            {
                results[i] = GetFormattedName(emails[i]);
            }
            return results;
        }
        #endregion Formated Name Related

        #region IPrincipalLogic Members
        /// <summary>
        /// A missing principal throws. A stored null becomes defaultValue; any other value is
        /// returned through ToString.
        /// </summary>
        public string GetProperty(long principalID, string propertiesSection, string propertiesKey, string defaultValue)
        {
            Principal principal = GetValidPrincipal(principalID);

            object result = principal.GetProperty(propertiesSection, propertiesKey, defaultValue);
            if (result == null)
            {
                return defaultValue;
            }
            else
            {
                return result.ToString();
            }
        }

        /// <summary>
        /// Returns the Properties object of the principal, which has just been refreshed from
        /// storage.
        /// </summary>
        public SettingsCollection GetProperties(long principalID)
        {
            Principal principal = GetValidPrincipal(principalID);

            return principal.Properties;
        }


        /// <summary>
        /// Parses a settings string and hands the result to the collection overload. A null string
        /// becomes an empty collection.
        /// </summary>
        public Principal SetProperties(long principalID, string properties)
        {
            try
            {
                SettingsCollection sc;

                try
                {
                    if (properties == null)
                    {
                        sc = new SettingsCollection();
                    }
                    else
                    {
                        sc = new SettingsCollection(properties);
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures are recognised by their message text only. They become a
                    // LogicException with PrincipalInvalidXml, so the caller receives a validation
                    // error instead of a raw parse exception.
                    if (ex.Message.IndexOf("Failed to parse XML") != -1)
                    {
                        throw new LogicException(Errors.ErrorInvalidXml, ServerErrorCodes.PrincipalInvalidXml);

                    }
                    Log.GetLog().Error("SetProperties failed" + "\n" +
                        "\tprincipalID: " + principalID + ",\t" +
                        "properties: " + properties, ex);
                    throw;
                }

                return SetProperties(principalID, sc);
            }
            catch (LogicException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("SetProperties failed" + "\n" +
                   "\tprincipalID: " + principalID + ",\t" +
                   "properties: " + properties, ex);
                throw;
            }
        }

        /// <summary>
        /// Follows the same steps as SetProperty, but stores the given collection as it is instead
        /// of changing a single key.
        /// </summary>
        public Principal SetProperties(long principalID, SettingsCollection properties)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    if (OnBeforeSetProperties != null)
                    {
                        BeforeSetPropertiesEventArgs args = new BeforeSetPropertiesEventArgs(principalID, properties);
                        OnBeforeSetProperties(this, args);
                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByProcessor);
                        }
                    }

                    Principal principal = GetValidPrincipal(principalID);

                    if (sessionInfo.AccountID != principalID)
                    {
                        Principal currentPrincipal = PrincipalCache.GetPrincipal(sessionInfo.AccountID);
                        if (!principal.HasRight(currentPrincipal, UserAccessRightsEnum.Execute))
                        {
                            throw new LogicException(Errors.ErrorPrincipalNotAdministratorForChange, ServerErrorCodes.InsufficientRights);
                        }
                    }

                    PrincipalCommands.SetProperties(principalID, properties);

                    Principal changedPrincipal = PrincipalCache.GetPrincipal(principalID, true);
                    if (OnAfterSetProperties != null)
                    {
                        OnAfterSetProperties(this, new AfterSetPropertiesEventArgs(changedPrincipal));
                    }

                    RaiseEntityUpdated(changedPrincipal);
                    return changedPrincipal;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("SetProperty failed" + "\n" +
                      "\tprincipalID: " + principalID + ",\t" +
                      "properties: " + properties, ex);
                    throw;
                }
            }
        }

        public EntityIDDataSet GetFolders(long principalID)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    Principal principal = GetValidPrincipal(principalID);

                    return PrincipalCommands.GetFolders(principalID);
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("GetFolders failed" + "\n" +
                       "\tprincipalID: " + principalID, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Passes the session's UserID, not its AccountID, together with the target principal to
        /// the count query.
        /// </summary>
        public EntityIDDataSet GetDirtyCountByFolder(long principalID)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    Principal principal = GetValidPrincipal(principalID);

                    return PrincipalCommands.GetDirtyCountByFolder(CommonSessionInfo.GetThreadSession().UserID, principalID);
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("GetDirtyCountByFolder failed" + "\n" +
                        "\tprincipalID: " + principalID, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// The membership call takes forceRequery before alsoNested, the reverse of this method's
        /// parameter order.
        /// </summary>
        public long[] GetContainingGroups(long principalID, bool alsoNested, bool forceRequery)
        {
            Principal principal = GetValidPrincipal(principalID);

            return userMembership.PrincipalMembership(principalID, forceRequery, alsoNested);
        }

        /// <summary>
        /// Grants principalIDWithRights the given right over principalID. Both principals must
        /// exist, or UserDoesNotExist is thrown before anything is written.
        /// </summary>
        public Principal SetAccessRights(long principalID, long principalIDWithRights, UserAccessRightsEnum accessRight, bool removeFromRelatedObjects)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    if (OnBeforeSetAccessRights != null)
                    {
                        BeforeSetAccessRightsEventArgs args = new BeforeSetAccessRightsEventArgs(principalID, principalIDWithRights, accessRight);
                        OnBeforeSetAccessRights(this, args);
                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByProcessor);
                        }

                    }

                    Principal principal = GetValidPrincipal(principalID);
                    Principal newPrincipal = GetValidPrincipal(principalIDWithRights);

                    // Compared with the target's Owner, not with the target itself: the recorded
                    // owner skips the rights check, and anyone else needs Execute on the target.
                    if (sessionInfo.AccountID != principal.Owner)
                    {
                        Principal sessionPrincipal = PrincipalCache.GetPrincipal(sessionInfo.AccountID);
                        if (!principal.HasRight(sessionPrincipal,
                            UserAccessRightsEnum.Execute))
                        {
                            throw new LogicException(Errors.ErrorPrincipalNotAdministratorOrOwnerForAccessRights,
                                ServerErrorCodes.InsufficientRights);
                        }
                    }

                    PrincipalCommands.SetAccessRights(principalID, principalIDWithRights, accessRight, removeFromRelatedObjects);

                    // Any right other than None also sets the grantee's Allow_Manage_Folders flag
                    // to true in the target's DelegateNo{id} section. Setting None leaves that
                    // flag as it was.
                    if (accessRight != UserAccessRightsEnum.None)
                    {
                        AllowDelegateManageFolders(principal.EntityID, principalIDWithRights, true);
                    }
                    // Reloaded after both writes, so the returned principal includes the new
                    // rights and the delegate flag.
                    principal = PrincipalCache.GetPrincipal(principalID, true);

                    if (OnAfterSetAccessRights != null)
                    {
                        OnAfterSetAccessRights(this, new AfterSetAccessRightsEventArgs(principal));
                    }

                    RaiseEntityUpdated(principal);
                    return principal;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("SetAccessRights failed" + "\n" +
                        "\tprincipalID: " + principalID + "\n" +
                        "\tprincipalIDWithRights: " + principalIDWithRights + "\n" +
                        "\taccessRight: " + accessRight, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// No existence or rights check is made here. Only failures other than LogicException are
        /// logged.
        /// </summary>
        public EntityNameDataSet GetDelegatedUsers(long principalID)
        {
            try
            {
                EntityNameDataSet dataset = PrincipalCommands.GetDelegatedUsers(principalID);

                return dataset;
            }
            catch (LogicException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetDelegatedUsers failed" + "\n" +
                   "\tprincipalID: " + principalID, ex);
                throw;
            }
        }

        /// <summary>
        /// Turns each delegate ID from GetDelegates into a row with its principal name, keeping the
        /// row's entity ID and timestamp.
        /// </summary>
        public EntityNameDataSet GetDelegatesNames(long principalID)
        {
            EntityIDDataSet existingDelegates = GetDelegates(principalID);

            List<Principal> existingDelegatesPrincipals = PrincipalCache.GetPrincipals(existingDelegates);

            EntityNameDataSet ds2 = new EntityNameDataSet();

            foreach (EntityIDDataSet.IDSRow r in existingDelegates.IDS)
            {
                Principal p = PrincipalCache.GetPrincipal(r.EntityID);
                ds2.List.AddListRow(r.EntityID, r.TStamp, p.PrincipalName);
            }
            return ds2;
        }

        public EntityIDDataSet GetDelegates(long principalID)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            try
            {
                EntityIDDataSet dataset = PrincipalCommands.GetDelegates(principalID);

                return dataset;
            }
            catch (LogicException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetDelegates failed" + "\n" +
                   "\tprincipalID: " + principalID, ex);
                throw;
            }
        }

        /// <summary>
        /// Marked obsolete as an error, so any code that calls it fails to compile.
        /// CrossDataSearchResult is the named replacement.
        /// </summary>
        [Obsolete("Use CrossDataSearchResult instead.", true)]
        public bool HasCrossDataSearch(long principalID)
        {
			return PrincipalCommands.HasCrossDataSearch(principalID);
		}

        /// <summary>
        /// The answer comes entirely from the access controller's ImpersonateUser operation for
        /// this principal.
        /// </summary>
        public bool CanImpersonate(long principalID)
        {
            return AccessController.Instance
                .CanPerform(principalID, OperationCode.ImpersonateUser);
        }

        /// <summary>
        /// With force, the cached ID list for the address is dropped and the principal is reloaded
        /// from storage. Without force, a cached ID whose principal is no longer found counts as
        /// stale: the entry is dropped and looked up once more. A cache miss runs getIDsFromEmail.
        /// </summary>
        public Principal PrincipalByEmail(string email, bool force)
        {
            if (force)
            {
                m_cacheGetPrincipalsByEmail.Remove(email);
            }
            long[] principalsIDs = m_cacheGetPrincipalsByEmail.GetValue(email);
            // Only the first ID found for the address is used.
            Principal p = PrincipalCache.GetPrincipal(principalsIDs[0], force);
            if ((!force) && (p == null))
            {
                m_cacheGetPrincipalsByEmail.Remove(email);
                principalsIDs = m_cacheGetPrincipalsByEmail.GetValue(email);
                p = PrincipalCache.GetPrincipal(principalsIDs[0], force);
            }

            return p;
        }

        /// <summary>
        /// One result per email, in input order. A null result is added as it is.
        /// </summary>
        public List<Principal> PrincipalsByEmail(string[] emails, bool force)
        {
            List<Principal> ret = new List<Principal>();

            foreach (string email in emails)
            {
                Principal principal = PrincipalByEmail(email, force);
                ret.Add(principal);
            }

            return ret;
        }
        #endregion


        /// <summary>
        /// Resolves a login name to an account ID. The login validator supplies the authentication
        /// row, and its UniqueID is then looked up as an LDAP ID. A null dataset or an empty one
        /// throws a plain Exception, not a LogicException.
        /// </summary>
        public static long GetAccountIDByName(String username)
        {
            PrincipalAuthenticationDataSet ds = LoginValidator.Current.ValidateUser(username);
            if (ds == null || ds.ABPrincipalAuthentication.Rows.Count == 0)
            {
                throw new Exception(String.Format("The user cannot be authenticated. {0} doesn't have an entry in authorization store.", username));
            }
            PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow row = (PrincipalAuthenticationDataSet.ABPrincipalAuthenticationRow)ds.ABPrincipalAuthentication.Rows[0];
            return UserCommands.UserByLdapID(row.UniqueID);


        }

        /// <summary>
        /// Before events let handlers cancel the change with a message. After events receive the
        /// principal reloaded after the change.
        /// </summary>
        public event BeforeSetPropertyEventHandler OnBeforeSetProperty;
        public delegate void BeforeSetPropertyEventHandler(object sender, BeforeSetPropertyEventArgs args);

        public event AfterSetPropertyEventHandler OnAfterSetProperty;
        public delegate void AfterSetPropertyEventHandler(object sender, AfterSetPropertyEventArgs args);

        public event BeforeSetPropertiesEventHandler OnBeforeSetProperties;
        public delegate void BeforeSetPropertiesEventHandler(object sender, BeforeSetPropertiesEventArgs args);

        public event AfterSetPropertiesEventHandler OnAfterSetProperties;
        public delegate void AfterSetPropertiesEventHandler(object sender, AfterSetPropertiesEventArgs args);

        public event BeforeSetAccessRightsEventHandler OnBeforeSetAccessRights;
        public delegate void BeforeSetAccessRightsEventHandler(object sender, BeforeSetAccessRightsEventArgs args);

        public event AfterSetAccessRightsEventHandler OnAfterSetAccessRights;
        public delegate void AfterSetAccessRightsEventHandler(object sender, AfterSetAccessRightsEventArgs args);


        /// <summary>
        /// Validates a details change that account makes to targetPrincipal, throwing on the first
        /// rule that fails. It does not apply any change itself. Each field is checked only when
        /// its bit is set in DetailsMask.
        /// </summary>
        protected void SetPrincipalsDetailsLogic(User account, Principal targetPrincipal,
            PrincipalDetails principalDetails)
        {
            // An empty mask needs no permission at all.
            if (principalDetails.DetailsMask == PrincipalDetailsValidFields.None)
            {
                return;
            }

            if(!CanChangeUserDetails(account, targetPrincipal))
            {
                throw new LogicException(Errors.ErrorPrincipalNotAdministratorForChange,
                    ServerErrorCodes.InsufficientRights);
            }

            // Users may not change their own name or email, even though CanChangeUserDetails lets
            // them edit their own details.
            if ((principalDetails.DetailsMask & PrincipalDetailsValidFields.Name) != 0)
            {
                if (account.EntityID == targetPrincipal.EntityID)
                {
                    throw new LogicException(Errors.ErrorPrincipalUserCannotChangeName, ServerErrorCodes.IllegalUserOperation);
                }
            }

            if ((principalDetails.DetailsMask & PrincipalDetailsValidFields.Email) != 0)
            {
                if (account.EntityID == targetPrincipal.EntityID)
                {
                    throw new LogicException(Errors.ErrorPrincipalUserCannotChangeEmail, ServerErrorCodes.IllegalUserOperation);
                }
            }

            // The new owner must be an existing group. For a group target, the caller needs
            // Supervise or Execute on the new owner. For any other target, the caller needs
            // Execute on both the current owner and the new one.
            if ((principalDetails.DetailsMask & PrincipalDetailsValidFields.Owner) != 0)
            {
                Principal p = PrincipalCache.GetPrincipal(principalDetails.Owner);
                if (p == null || !p.IsGroup())
                {
                    throw new LogicException(Errors.ErrorPrincipalNewOwnerNotGroup, ServerErrorCodes.InvalidOwner);
                }
                if (targetPrincipal.IsGroup())
                {
                    if (!p.HasRight(account, UserAccessRightsEnum.Supervise)
                        && !p.HasRight(account, UserAccessRightsEnum.Execute))
                    {
                        throw new LogicException(Errors.ErrorPrincipalNewOwnerNotSupervisor, ServerErrorCodes.InvalidOwner);
                    }
                }
                else
                {
                    Principal owner = PrincipalCache.GetPrincipal(targetPrincipal.Owner);
                    if (!owner.HasRight(account, UserAccessRightsEnum.Execute) ||
                        !p.HasRight(account, UserAccessRightsEnum.Execute))
                    {
                        throw new LogicException(Errors.ErrorPrincipalNotAdministratorChangeOwner,
                            ServerErrorCodes.InsufficientRights);
                    }
                }
            }

            // A self-service change to inherit-from passes only when the target's current
            // AllowChangeInheritFrom flag is set. Changes to another principal pass this check.
            if ((principalDetails.DetailsMask & PrincipalDetailsValidFields.AllowChangeInheritFrom) != 0)
            {
                if (account.EntityID == targetPrincipal.EntityID)
                {
                    if (!targetPrincipal.AllowChangeInheritFrom)
                    {
                        throw new LogicException(Errors.ErrorPrincipalUserNotAllowChangeInheritFrom,
                            ServerErrorCodes.InsufficientRights);
                    }
                }
            }
            // Users may not set their own impersonating principal.
            if ((principalDetails.DetailsMask & PrincipalDetailsValidFields.ImpersonatingPrincipalID) != 0)
            {
                if (account.EntityID == targetPrincipal.EntityID)
                {
                    throw new LogicException(Errors.ErrorPrincipalUserCannotAllowChangeInheritFrom,
                        ServerErrorCodes.IllegalUserOperation);
                }
            }
            // Users may not change their own guest-invite permission.
            if ((principalDetails.DetailsMask & PrincipalDetailsValidFields.CanInviteGuest) != 0)
            {
                if (account.EntityID == targetPrincipal.EntityID)
                {
                    throw new LogicException(Errors.ErrorPrincipalUserCannotChangeCanInviteGuest,
                        ServerErrorCodes.IllegalUserOperation);
                }
            }

        }

        /// <summary>
        /// Allows the change if any of three conditions holds, checked in this order: the caller
        /// may perform ManageSystemUsers, the caller is the target, or the caller has Execute on
        /// the target.
        /// </summary>
        protected bool CanChangeUserDetails(Principal currentPrincipal, Principal targetPrincipal)
        {
            if (AccessController.Instance
                .CanPerform(currentPrincipal.EntityID, OperationCode.ManageSystemUsers))
            {
                return true;
            }

            if (currentPrincipal.EntityID == targetPrincipal.EntityID)
            {
                return true;
            }

            if (targetPrincipal.HasRight(currentPrincipal, UserAccessRightsEnum.Execute))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies a client settings dataset for the session's account. Delegate sessions take a
        /// separate path that applies only email notification preferences. Any other session must
        /// be the account itself or be allowed to impersonate, and the account must be a regular
        /// user.
        /// </summary>
        public CSettingsDataSet UpdateSettings(CSettingsDataSet settings)
        {
            CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

            // Only the first EmailNotification row is read. A deleted row stores None with the
            // address it held before deletion. An added or modified row gets its options and
            // address from PrincipalCommands. The result is stored for this account-and-delegate
            // pair, and the other tables in the dataset are ignored.
            if (info.IsDelegate)
            {
                if (settings.EmailNotification.Count > 0)
                {
                    CSettingsDataSet.EmailNotificationRow r = settings.EmailNotification[0];
                    if (r.RowState != DataRowState.Unchanged)
                    {
                        string defaultEmailAddress;
                        EmailNotificationOptionsEnum emailNotificationOptions;

                        if (r.RowState == DataRowState.Deleted)
                        {
                            defaultEmailAddress = (string)r[settings.EmailNotification.NotificatioEmailAddressColumn,
                                DataRowVersion.Original];
                            emailNotificationOptions = EmailNotificationOptionsEnum.None;
                        }
                        else
                        {
                            emailNotificationOptions = PrincipalCommands.GetEmailNotificationOptions(settings,
                                out defaultEmailAddress);
                        }

                        PrincipalCommands.SetDelegateNotificationOptions(info.AccountID, info.UserID,
                            emailNotificationOptions, defaultEmailAddress);
                        PrincipalCache.GetPrincipal(info.AccountID, true);
                    }
                }
                // The delegate path returns the account's settings even when nothing changed,
                // whereas the other path returns null in that case.
                return DataUtil.GetSettingsDataSet(info.AccountID);
            }

            // Acting on another account is allowed only with the ImpersonateUser operation.
            if ((info.AccountID != info.UserID) && !AccessController.Instance
                .CanPerform(info.UserID, OperationCode.ImpersonateUser))
            {
                throw new LogicException(Errors.OwnerOnlyCanChangeSettings, ServerErrorCodes.InsufficientRights);
            }
            User user = (User)PrincipalCache.GetPrincipal(info.AccountID);

            if (user.UserType != UserTypesEnum.RegularUser)
            {
                throw new LogicException(string.Format(Errors.ErrorNonRegularUserCannotChangeSettings, user.PrincipalName),
                    ServerErrorCodes.InsufficientRights);
            }

            long userID = info.AccountID;

            // Returns null when nothing relevant changed. Documents and UI are checked through
            // their first row only; StatusFilter and MyDelegates through any dirty row. Documents
            // and UI are therefore expected to hold at least one row.
            if ((settings.Documents[0].RowState != DataRowState.Modified) &&
                (settings.UI[0].RowState != DataRowState.Modified) &&
                (!DataUtil.HasDirtyRow(settings.StatusFilter)) &&
                (!DataUtil.HasDirtyRow(settings.MyDelegates)))
            {
                return null;
            }
            PrincipalCommands.UpdateSettings(settings);

            // The delegate list is rebuilt from every MyDelegates row and saved as a whole. Each
            // listed principal must exist; this check runs after PrincipalCommands.UpdateSettings.
            List<DelegateItem> delegates = new List<DelegateItem>();
            foreach (CSettingsDataSet.MyDelegatesRow r in settings.MyDelegates)
            {
                Principal p = PrincipalCache.GetPrincipal(r.PrincipalID);
                if (p == null)
                {
                    throw new LogicException(string.Format(Errors.ErrorUserNotExist, r.PrincipalID), ServerErrorCodes.UserDoesNotExist);
                }
                delegates.Add(new DelegateItem() { ID = r.PrincipalID });
            }

            FullPrincipal delegator = new FullPrincipal { PrincipalID = userID, MyDelegates = delegates };

            // Security recalculation is turned off for this save.
            UsersLogic.SaveDelegates(delegator, recalculateSecurity: false);

            // Forces a cache refresh of the account after both saves.
            PrincipalCache.GetPrincipal(info.AccountID, true);

            CSettingsDataSet newSettings = DataUtil.GetSettingsDataSet();

            // Feature usage is recorded with the resulting settings serialised to JSON.
            FeatureLogic.Instance.LogFeatureUsage(FeatureCode.UpdateSettings, userID, JSONHelper.ToJSON(newSettings));
            return newSettings;
        }

        /// <summary>
        /// Shared existence check: fetches with a forced refresh and throws UserDoesNotExist when
        /// the principal is absent, so callers can use the result without a null check.
        /// </summary>
        protected internal static Principal GetValidPrincipal(long principalID)
        {
            Principal result = PrincipalCache.GetPrincipal(principalID, true);
            if (result == null)
            {
                throw new LogicException(string.Format(Errors.ErrorNoPrincipal, principalID), ServerErrorCodes.UserDoesNotExist);
            }

            return result;
        }

        /// <summary>
        /// The offset is local time minus UTC. Example: a local 12:00 in a UTC+2 zone gives 10:00
        /// UTC, a difference of 2 hours, or 72,000,000,000 ticks. A time whose Kind is Utc converts
        /// to itself and gives 0.
        /// </summary>
        public static void WriteUtcOffset(long userID, DateTime time)
        {
            DateTime utcTime = time.ToUniversalTime();

            long ticks = time.Subtract(utcTime).Ticks;

            WriteUtcOffset(userID, ticks);
        }

        public static void WriteUtcOffset(long userID, TimeSpan timeSpan)
        {
            WriteUtcOffset(userID, timeSpan.Ticks);
        }

        /// <summary>
        /// Reads the stored offset first and skips the write when it is unchanged. The write goes
        /// straight through PrincipalCommands, without the Before/After events or
        /// RaiseEntityUpdated that SetProperties uses.
        /// </summary>
        public static void WriteUtcOffset(long userID, long ticks)
        {
            TimeSpan currentOffset = ReadUtcOffset(userID);
            if (ticks != currentOffset.Ticks)
            {
                Principal principal = GetValidPrincipal(userID);

                SettingsCollection settings = principal.Properties;

                settings[PropertyNames.TimeZone].Set(PropertyNames.UtcOffset, ticks);

                PrincipalCommands.SetProperties(userID, settings);
            }
        }

        /// <summary>
        /// Section and key under which the UTC offset is stored, as ticks, in the principal's
        /// properties.
        /// </summary>
        private sealed class PropertyNames
        {
            public const string TimeZone = "TimeZone";
            public const string UtcOffset = "UtcOffset";
        }

        /// <summary>
        /// A missing or unparsable value gives TimeSpan.MinValue, which callers can treat as "not
        /// set". Because no real offset equals it, WriteUtcOffset stores on its first call for an
        /// account.
        /// </summary>
        public static TimeSpan ReadUtcOffset(long userID)
        {
            TimeSpan utcLoggedUserTimeOffset;

            // This is not a forced fetch, so it reads whatever the cache holds.
            Principal principal = PrincipalCache.GetPrincipal(userID);

            string str = principal.Properties[PropertyNames.TimeZone].AsString(
                PropertyNames.UtcOffset);

            long ticks;
            if (Int64.TryParse(str, out ticks))
            {
                utcLoggedUserTimeOffset = new TimeSpan(ticks);
            }
            else
            {
                utcLoggedUserTimeOffset = TimeSpan.MinValue;
            }
            return utcLoggedUserTimeOffset;
        }

        /// <summary>
        /// Stores the flag in section DelegateNo{delegateID} under key Allow_Manage_Folders;
        /// delegate 42 uses section DelegateNo42. The full collection is written back.
        /// </summary>
        public static void AllowDelegateManageFolders(long principalID, long delegateID, bool allowManageFolders)
        {
            Principal principal = GetValidPrincipal(principalID);

            SettingsCollection settings = principal.Properties;

            settings[string.Format(DELEGATE_SECTION_NAME_FORMAT, delegateID)].Set(
                ALLOW_MANAGE_FOLDERS_KEY_NAME, allowManageFolders);

            PrincipalCommands.SetProperties(principalID, settings);
        }

        /// <summary>
        /// Defaults to true once the section lookup succeeds, so a delegate with no stored flag
        /// reads as allowed. Only when the lookup throws, which is logged, does it fall back to
        /// false.
        /// </summary>
        public static bool AllowDelegateManageFolders(long principalID, long delegateID)
        {
            Principal principal = GetValidPrincipal(principalID);

            bool defaultvalue = false;
            SettingsSection section = null;
            try
            {
                section = principal.Properties[string.Format(DELEGATE_SECTION_NAME_FORMAT, delegateID)];
                defaultvalue = true;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error(String.Format("Failed getting Principal properties, for PrincipalID: {0} and delegateID : {1}", principalID, delegateID), ex);
            }
            if (section != null)
            {
                return section.AsBool(ALLOW_MANAGE_FOLDERS_KEY_NAME, defaultvalue);
            }
            else
            {
                return defaultvalue;
            }
        }

        /// <summary>
        /// Requires delegateID to be a delegate of principalID; otherwise it throws a
        /// LogicException built from WarningNotDelegate before any folders are touched.
        /// </summary>
        public static void SynchronizeDelegateFolders(long principalID, long delegateID)
        {
            if (!UserCommands.UserIsDelegate(delegateID, principalID))
            {
                throw new LogicException(string.Format(Errors.WarningNotDelegate, delegateID, principalID),
                    ServerErrorCodes.InsufficientRights);
            }

            PrincipalCommands.SynchronizeDelegateFolders(principalID, delegateID);
        }


        /// <summary>
        /// Creates the user for the given email if it does not exist and returns its ID.
        /// </summary>
        /// <param name="email">User email</param>
        /// <returns></returns>
        private long[] getIDsFromEmail(string email)
        {
            CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(info.ToString()))
            {
                try
                {
                    // The email is passed both as the name and as the address. The returned array
                    // holds the new ID, or is empty when the returned ID is 0.
                    SelraNia.Shared.Web.Common.Entities.Admin.User principal = UsersLogic.CreateUser(email, "", email, "", -1);
                    long newPrincipalID = principal.PrincipalID;

                    List<long> ls = new List<long>();
                    if ((newPrincipalID != 0) && !ls.Contains(newPrincipalID))
                    {
                        ls.Add(newPrincipalID);
                    }

                    return ls.ToArray();
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("getIDsFromEmail failed\r\n" + "\temail: " + email, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Accepts either an email or a numeric user ID. A value that parses as a long is replaced
        /// by that user's primary email.
        /// </summary>
        private string GetFormattedName(string email)
        {
            string result = null;
            long userID;
            if (long.TryParse(email, out userID))
            {
                Principal p = PrincipalCache.GetPrincipal(userID);
                email = p.EmailPrimary;
            }
            // Fetches a value for each token in nameTokens, for this address within the
            // validator's domain name.
            NameValueCollection nvc = PrincipalCommands.GetFormattedNameTokens(nameTokens,
                AzManValidator.GetDomainName(), email);

            // With no values, the result stays null instead of falling back to the raw format.
            if (nvc != null && nvc.Count > 0)
            {

                result = nameFormat;
                for (int i = 0; i < nvc.Count; i++)
                {


                    // Each "[key]" in the template becomes its value. Example: "[givenName] [sn]"
                    // with givenName=A and sn=B gives "A B". A token without a value stays in
                    // brackets.
                    result = result.Replace(nameFormatTag1 + nvc.Keys[i] + nameFormatTag2, nvc[i]);


                }


            }

            return result;
        }

    }
}
