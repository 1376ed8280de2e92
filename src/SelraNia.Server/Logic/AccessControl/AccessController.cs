/*
 * Answers which operations a user may perform and manages user-to-role assignments, on top of a
 * NetSqlAzMan store and application both named "SelraNia". The private constructor runs on first
 * use of Instance. It maps every OperationCode value to the AzMan item of the same name, uses
 * server settings to choose between an AzMan check and a UserCommands query for computing a user's
 * operations, and creates an AccessControlCache unless caching is disabled. GetOperations and
 * CanPerform read through that cache. AssignUser and the RemoveUser overloads write authorizations
 * and then drop the user's cache entry so the next lookup recomputes. The transaction methods pass
 * straight through to the storage.
 */
using SelraNia.Common.AccessControl;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Entities;
using SelraNia.Server.License;
using SelraNia.Server.Data;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;
using System;
using System.Collections.Generic;
using NetSqlAzMan.Resources;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Common.Utilities;

namespace SelraNia.Server.Logic.AccessControl
{
    public class AccessController : IAccessController
    {
        #region Constants

        public const string StoreName = "SelraNia";
        public const string ApplicationName = "SelraNia";


        /// <summary>
        /// Name of the AzMan item attribute that holds a role's numeric sort order; GetSortIndex
        /// reads it.
        /// </summary>
        private const string sortIndexKey = "SortIndex";
        private const string defaultAccessCheckMethod = "Default";

        #endregion
        #region Constructors

        private readonly IAzManStorage storage;
        private readonly IAzManStore store;
        private readonly IAzManApplication application;
        /// <summary>
        /// Maps each OperationCode flag to its AzMan operation item. It is filled once in the
        /// constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<OperationCode, IAzManItem> operationItem;
        /// <summary>
        /// Holds either GetOperations_Default or GetOperations_Custom, fixed in the constructor.
        /// </summary>
        private readonly Func<long, OperationCode> getOperations;
        /// <summary>
        /// Stays null when AccessCacheDisabled is set; GetOperations and RemoveFromCache both test
        /// for that.
        /// </summary>
        private readonly AccessControlCache cache;
        private AccessController()
        {
            Log.ServerLog.Info("Entered AccessController");
            storage = new SqlAzManStorage(GlobalSettings.DBS.SelraNia);
            Log.ServerLog.Info("Entered AccessController - storage valid: "+(storage != null)+ ", stores valid "+(storage!=null && storage.Stores != null) + ", storage count: "+ (storage != null && storage.Stores != null ? storage.Stores.Count:0));
            store = storage.Stores[StoreName];
            Log.ServerLog.Info("Entered AccessController - application valid: " + (store.Applications != null) + ", application count: " + (store.Applications != null ? store.Applications.Count : 0));
            application = store.Applications[ApplicationName];
            Log.ServerLog.Info("Entered AccessController - initializing operationItem dictionary");
            operationItem = new Dictionary<OperationCode, IAzManItem>();
            Log.ServerLog.Info("Entered AccessController - initialized operationItem dictionary");
            // Each enum value's ToString() text is looked up as an item name in the AzMan
            // application.
            foreach (OperationCode operation in Enum.GetValues(typeof(OperationCode)))
            {
                Log.ServerLog.Info("Entered AccessController - operation: "+operation.ToString());
                string operationName = GetOperationName(operation);
                Log.ServerLog.Info("Entered AccessController - operation name: " + operationName);
                IAzManItem item = application.GetItem(operationName);
                Log.ServerLog.Info("Entered AccessController - operation GetItem valid: " + (item != null));
                Log.ServerLog.Info("Entered AccessController - operationItem valid: " + (operationItem != null ) + ", operationItem[operation]: "+ (operationItem != null && operationItem.Count > 0 && operationItem.ContainsKey(operation)));
                // If Enum.GetValues yields the same value twice, as with two names sharing one
                // number, the later lookup overwrites the entry instead of Add throwing a
                // duplicate-key exception.
                if (operationItem != null && operationItem.ContainsKey(operation)) 
                {
                    operationItem[operation] = item;
                } else
                {
                    operationItem.Add(operation, item);
                }
            }
            Log.ServerLog.Info("Entered AccessController - defaultAccessCheckMethod: " + defaultAccessCheckMethod);
            string accessCheckMethod = GlobalSettings.ServerSettings[GlobalSettings.ServerCategory].AsString("AccessCheckMethod", defaultAccessCheckMethod);
            Log.ServerLog.Info("Entered AccessController - accessCheckMethod "+ accessCheckMethod);
            // The match ignores case: "default" or "DEFAULT" selects the AzMan check. Any other
            // value, such as "Custom", selects the UserCommands query.
            if (string.Compare(accessCheckMethod, defaultAccessCheckMethod, true) == 0)
            {
                Log.ServerLog.Info("Entered AccessController - GetOperations_Default ");
                getOperations = GetOperations_Default;
            }
            else
            {
                Log.ServerLog.Info("Entered AccessController - GetOperations_Custom ");
                getOperations = GetOperations_Custom;
            }
            Log.GetLog().Info(string.Format("Using '{0}' access check method.", accessCheckMethod));

            bool cacheDisabled = GlobalSettings.ServerSettings[GlobalSettings.ServerCategory].AsBool("AccessCacheDisabled", false);
            Log.ServerLog.Info("Entered AccessController - cacheDisabled: "+cacheDisabled);
            // Returning here leaves cache null, so every GetOperations call recomputes through
            // getOperations.
            if (cacheDisabled)
            {
                Log.GetLog().Info("Access controller cache is disabled.");
                return;
            }

            int size = GlobalSettings.ServerSettings[GlobalSettings.ServerCategory].AsInt("AccessCacheSize", AccessControlCache.DefaultSize);
            int timeout = GlobalSettings.ServerSettings[GlobalSettings.ServerCategory].AsInt("AccessCacheTimeout", AccessControlCache.DefaultTimeout);
            Log.GetLog().Info(string.Format("Access controller cache size: {0}.", size));
            Log.GetLog().Info(string.Format("Access controller cache timeout: {0}.", timeout));
            // InternalGetOperations is passed rather than getOperations so that its user-ID check
            // also applies to values loaded into the cache.
            cache = new AccessControlCache(InternalGetOperations, timeout, size);
            Log.GetLog().Info("Access controller cache initialized successfully.");
        }

        #endregion
        #region Properties

        private static IAccessController instance;
        /// <summary>
        /// Creates the controller on first access. The constructor opens the AzMan storage and
        /// reads settings, so errors from either surface at this first call.
        /// </summary>
        public static IAccessController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new AccessController();
                }
                return instance;
            }
        }

        #endregion
        #region API members

        /// <summary>
        /// Lists every role in the application with its sort index, in whatever order GetItems
        /// returns; AccessControlHelper.GetSortedRoles does the sorting. GetSortIndex throws if any
        /// role lacks a valid SortIndex attribute.
        /// </summary>
        public List<IAccessControlItem> GetAllRoles()
        {
            List<IAccessControlItem> roles = new List<IAccessControlItem>();

            IAzManItem[] items = application.GetItems(ItemType.Role);
            foreach (IAzManItem item in items)
            {
                int sortIndex = GetSortIndex(item);

                roles.Add(new AccessControlItem(item.Name, item.Description, sortIndex));
            }

            return roles;
        }

        /// <summary>
        /// Picks, among the roles the user is allowed in at this moment, the one with the highest
        /// sort index. Example: allowed roles with indexes 2 and 5 give the name of the index-5
        /// role. Because lastSortIndex starts at 0 and the test is strict, a role with index 0 or
        /// below is never picked, a tie keeps the first role met, and a user with no allowed role
        /// gets null.
        /// </summary>
        public string GetRoleName(long userID)
        {
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(userID, "userID");

            int lastSortIndex = 0;
            string lastRolename = null;

            IAzManItem[] items = application.GetItems(ItemType.Role);
            IAzManDBUser user = GetValidUser(userID);
            foreach (IAzManItem item in items)
            {
                AuthorizationType menuAllCheckType = item.CheckAccess(user, DateTime.Now, null);
                if (menuAllCheckType == AuthorizationType.Allow || menuAllCheckType == AuthorizationType.AllowWithDelegation)
                {
                    int sortIndex = GetSortIndex(item);
                    if (sortIndex > lastSortIndex)
                    {
                        lastRolename = item.Name;
                        lastSortIndex = sortIndex;
                    }
                }
            }

            return lastRolename;
        }

        /// <summary>
        /// Serves from the cache when it exists; otherwise it computes afresh on every call.
        /// </summary>
        public OperationCode GetOperations(long userID)
        {
            if (cache != null)
            {
                return cache.GetValue(userID);
            }
            return InternalGetOperations(userID);
        }

        /// <summary>
        /// Returns whether user has the specified operation
        /// </summary>
        public bool CanPerform(long userID, OperationCode operation)
        {
            // The result is true only when every bit of operation is present. Example: with
            // operations 0b0110, asking for 0b0010 masks to 0b0010 and gives true, while asking
            // for 0b1010 masks to 0b0010 and gives false. Asking for zero always gives true.
            OperationCode operations = GetOperations(userID);
            
            return (operations & operation) == operation;
        }

        public void AssignUser(long userID, string roleName)
        {
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(userID, "userID");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(roleName, "roleName");

            // This runs before any lookup or write, so if it throws, nothing is assigned.
            ServerLicense.CheckUsersLimit(roleName);

            // The acting session user is recorded as owner of the new authorization.
            long ownerID = GetOwnerID();

            IAzManDBUser owner = GetValidUser(ownerID);
            IAzManDBUser user = GetValidUser(userID);
            IAzManItem item = GetValidRole(roleName);

            // Adds an Allow authorization for the user on the role. Both SIDs are defined in the
            // database, and there is no validity start or end date.
            item.CreateAuthorization(owner.CustomSid, WhereDefined.Database, user.CustomSid, WhereDefined.Database, AuthorizationType.Allow, null, null);

            // Runs after the write, so the next GetOperations sees the new role. If the write
            // throws, the cache is left as it was.
            RemoveFromCache(userID);
        }

        public void RemoveUser(long userID, string roleName)
        {
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(userID, "userID");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(roleName, "roleName");

            IAzManDBUser user = GetValidUser(userID);
            IAzManItem item = GetValidRole(roleName);

            // Deletes every authorization the user holds directly on this role. If there are none,
            // only the cache entry is dropped.
            IAzManAuthorization[] roleAuths = item.GetAuthorizationsOfMember(user.CustomSid);
            foreach (IAzManAuthorization auth in roleAuths)
            {
                auth.Delete();
            }

            RemoveFromCache(userID);
        }

        /// <summary>
        /// Works like the two-argument overload, but across every role in the application.
        /// </summary>
        public void RemoveUser(long userID)
        {
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(userID, "userID");

            IAzManDBUser user = GetValidUser(userID);

            IAzManItem[] items = application.GetItems(ItemType.Role);
            foreach (IAzManItem item in items)
            {
                IAzManAuthorization[] roleAuths = item.GetAuthorizationsOfMember(user.CustomSid);
                foreach (IAzManAuthorization auth in roleAuths)
                {
                    auth.Delete();
                }
            }

            RemoveFromCache(userID);
        }

        /// <summary>
        /// These three pass straight to the AzMan storage, so callers can group AssignUser and
        /// RemoveUser calls into one unit.
        /// </summary>
        public void BeginTransaction()
        {
            storage.BeginTransaction();
        }

        public void CommitTransaction()
        {
            storage.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            storage.RollBackTransaction();
        }

        #endregion

        #region GetOperations callback methods

        /// <summary>
        /// This is the single computing entry point, used by the cache and by GetOperations when
        /// caching is off. It rejects IDs of zero or below before calling the chosen method.
        /// </summary>
        private OperationCode InternalGetOperations(long userID)
        {
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(userID, "userID");
            return getOperations(userID);
        }

        /// <summary>
        /// Checks each mapped operation item against the user at the current time and ORs in the
        /// allowed flags. Example: if only the items for flags 1 and 4 return Allow or
        /// AllowWithDelegation, the result is 5. An unknown user throws UserNotFound.
        /// </summary>
        private OperationCode GetOperations_Default(long userID)
        {
            OperationCode result = (OperationCode)0;

            IAzManDBUser user = GetValidUser(userID);
            foreach (OperationCode operation in operationItem.Keys)
            {
                AuthorizationType type = operationItem[operation].CheckAccess(user, DateTime.Now);
                if (type == AuthorizationType.Allow || type == AuthorizationType.AllowWithDelegation)
                {
                    result |= operation;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets from UserCommands the item IDs the user may use, then ORs in the flag of every
        /// mapped item whose ItemId is in that list. Inside the loop, the name operationItem refers
        /// to the key-value pair, which hides the field of the same name.
        /// </summary>
        private OperationCode GetOperations_Custom(long userID)
        {
            OperationCode result = (OperationCode)0;

            List<int> allowedOperations = UserCommands.GetAllowedOperations(userID);
            foreach (KeyValuePair<OperationCode, IAzManItem> operationItem in operationItem)
            {
                if (allowedOperations.Contains(operationItem.Value.ItemId))
                {
                    result |= operationItem.Key;
                }
            }

            return result;
        }

        #endregion
        #region Private methods

        /// <summary>
        /// Wraps the ID in a DbAzManSid for the lookup and turns a missing user into an
        /// AccessControlException with UserNotFound.
        /// </summary>
        private IAzManDBUser GetValidUser(long userID)
        {
            IAzManSid sid = new DbAzManSid(userID);
            IAzManDBUser user = application.GetDBUser(sid);
            if (user == null)
            {
                throw new AccessControlException(string.Format("User #{0} not found.", userID), AccessControlError.UserNotFound);
            }
            return user;
        }

        /// <summary>
        /// Names that are missing, or that name a non-role item such as an operation, both raise
        /// RoleNotFound.
        /// </summary>
        private IAzManItem GetValidRole(string roleName)
        {
            IAzManItem item = application.GetItem(roleName);
            if (item == null || item.ItemType != ItemType.Role)
            {
                throw new AccessControlException(string.Format("Role '{0}' not found.", roleName), AccessControlError.RoleNotFound);
            }
            return item;
        }

        /// <summary>
        /// Example: with no session, or with a session whose UserID is -1, the owner falls back to
        /// Group.SystemGroupID.
        /// </summary>
        private long GetOwnerID()
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession() as CommonSessionInfo;
            long ownerID = session == null ? Group.SystemGroupID : session.UserID;
            if (ownerID == -1)
            {
                ownerID = Group.SystemGroupID;
            }
            return ownerID;
        }

        private string GetOperationName(OperationCode operation)
        {
            return operation.ToString();
        }

        /// <summary>
        /// "10" gives 10. A missing attribute throws SortIndexNotFound, and text such as "ten"
        /// throws WrongSortIndex.
        /// </summary>
        private int GetSortIndex(IAzManItem item)
        {
            if (!item.Attributes.ContainsKey(sortIndexKey))
            {
                throw new AccessControlException(
                    string.Format("Sort index of item '{0}' not found.", item.Name),
                    AccessControlError.SortIndexNotFound
                    );
            }
            int sortIndex;
            if (!int.TryParse(item.Attributes[sortIndexKey].Value, out sortIndex))
            {
                throw new AccessControlException(
                    string.Format("Sort index of item '{0}' is not a number.", item.Name),
                    AccessControlError.WrongSortIndex
                    );
            }

            return sortIndex;
        }

        /// <summary>
        /// Does nothing when caching is disabled; otherwise it removes the user's entry if one is
        /// present.
        /// </summary>
        private void RemoveFromCache(long userID)
        {
            if (cache == null)
            {
                return;
            }
            if (cache.ContainsKey(userID))
            {
                cache.Remove(userID);
            }
        }

        #endregion
    }
}
