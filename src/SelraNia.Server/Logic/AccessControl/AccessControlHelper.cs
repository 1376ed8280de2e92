/*
 * Static helpers over the roles that AccessController.Instance reports. GetSortedRoles orders
 * every role by its SortIndex and rejects duplicates, and GetRoleNames builds on it to give role
 * names in that same order. DefaultRole reads a role name from the security section of the server
 * settings.
 */
using SelraNia.Common.Config;
using System.Collections.Generic;

namespace SelraNia.Server.Logic.AccessControl
{
    public sealed class AccessControlHelper
    {
        #region Constructors

        /// <summary>
        /// Private, so the class is used only through its static members.
        /// </summary>
        private AccessControlHelper()
        {
        }

        #endregion

        #region Properties

        public static string DefaultRole
        {
            get { return GlobalSettings.ServerSettings[GlobalSettings.SecurityCategory].AsString("DefaultRole"); }
        }

        #endregion

        #region API members

        public static IList<IAccessControlItem> GetSortedRoles()
        {
            SortedList<int, IAccessControlItem> list = new SortedList<int, IAccessControlItem>();

            List<IAccessControlItem> roles = AccessController.Instance.GetAllRoles();
            foreach(IAccessControlItem item in roles)
            {
                // SortedList cannot hold two equal keys, so a repeated index is reported as
                // DuplicateSortIndex rather than left to Add's ArgumentException.
                if (list.ContainsKey(item.SortIndex))
                {
                    throw new AccessControlException(
                        string.Format("Duplicate sort index in '{0}' role.", item.Name),
                        AccessControlError.DuplicateSortIndex
                        );
                }
                list.Add(item.SortIndex, item);
            }

            // Values come back in ascending key order: roles with indexes 3, 1 and 2 are returned
            // in the order 1, 2, 3.
            return list.Values;
        }

        public static List<string> GetRoleNames()
        {
            List<string> roleNameList = new List<string>();

            IList<IAccessControlItem> roles = GetSortedRoles();
            foreach (IAccessControlItem role in roles)
            {
                roleNameList.Add(role.Name);
            }

            return roleNameList;
        }

        #endregion
    }
}
