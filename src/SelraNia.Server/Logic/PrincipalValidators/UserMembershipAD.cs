/*
 * Resolves group membership through Active Directory, keyed by a principal's email address.
 * UserMembershipAD looks up the principal's primary email and asks the shared
 * UserMembershipADCache. The cache's GetValueOfKey searches the directory for that address,
 * follows memberOf links to collect the GUIDs of direct and nested groups, and maps them to local
 * group IDs. Both lists are stored in one entry, so a single directory walk per email serves both
 * PrincipalMembership and ADMembership.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using SelraNia.Server.Data;
using NetSqlAzMan.Interfaces;
using NetSqlAzMan;
using SelraNia.Common.DataSets;
using log4net;
using System;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic.PrincipalValidators
{
	internal class UserMembershipAD : IUserMembership
	{
        /// <summary>
        /// One cache instance is shared by every UserMembershipAD object; the static constructor
        /// sets it.
        /// </summary>
        static UserMembershipADCache m_cache;

        static UserMembershipAD()
        {
            m_cache = UserMembershipADCache.GetSingelton();
        }

		/// <summary>
		/// Maps the principal ID to its primary email through PrincipalCache, then returns the
		/// local group IDs cached for that email.
		/// </summary>
		public long[] PrincipalMembership(long principalID, bool forceRequery, bool alsoNested)
		{
            var principal = SelraNia.Common.Entities.PrincipalCache.GetPrincipal(principalID);
            return m_cache.GetPrincipalMembership(principal.EmailPrimary);			
		}

        /// <summary>
        /// Returns the directory group GUID strings cached for the given email.
        /// </summary>
        public string[] ADMembership(string groupEmail)
        {
            return m_cache.GetADMembership(groupEmail);           
        }

        
    }

    internal class UserMembershipADCache : SelraNia.Common.Utilities.CacheSizeTimeout<string, ValueStruct>
    {
        private const int CACHE_TIMEOUT = 60;

        private const int CACHE_SIZE = 1000;

        private static UserMembershipADCache singelton;

        private UserMembershipADCache()
            : base(CACHE_TIMEOUT, CACHE_SIZE)
        {


        }

        /// <summary>
        /// Lazily creates the cache that UserMembershipAD's static constructor fetches.
        /// </summary>
        internal static UserMembershipADCache GetSingelton()
        {
            if (singelton == null)
            {
                singelton = new UserMembershipADCache();
            }

            return singelton;
        }

        /// <summary>
        /// Builds the entry for one email. It first gets the group GUIDs from the directory, then
        /// the local group IDs that GroupCommands matches to those LDAP IDs.
        /// </summary>
        protected override ValueStruct GetValueOfKey(string key)
        {
            string[] groupMemberships = GetMembershipGUID(key);
            EntityIDDataSet groupsLongIDs = GroupCommands.GetGroupsByLdapID(groupMemberships);
            long[] groupLongIDs = DataUtil.ConvertEntityIDDataSetToLong(groupsLongIDs);
            return new ValueStruct()
            {
               GroupADIDs = groupMemberships,
                GroupIDs = groupLongIDs
            };
        }


        public long[] GetPrincipalMembership(string email)
        {
            var aux = GetValue(email);
            return aux.GroupIDs;
        }

        public string[] GetADMembership(string email)
        {
            var aux = GetValue(email);
            return aux.GroupADIDs;
        }

        private string[] GetMembershipGUID(string email)
        {
            ArrayList resultsGroup = new ArrayList();

            using (DirectoryEntry rootEntry = new DirectoryEntry(AzManValidator.ExpandAdsiProvider(AzManValidator.GetDomainName())))
            {
                String query = String.Format("(|(|(mail={0})(proxyAddresses=smtp:{0}))(legacyExchangeDN={0}))", EscapeSearchFilter(email));
                using (DirectorySearcher rootSearcher = new DirectorySearcher(rootEntry, query, new string[] { "Is-Member-Of-DL" }))
                using (SearchResultCollection rootResults = rootSearcher.FindAll())
                {
                    foreach (SearchResult result in rootResults)
                    {
                        using (DirectoryEntry entry = result.GetDirectoryEntry())
                        {
                            GetMembership(entry, ref resultsGroup);
                        }
                    }
                }
            }
           
            // If no entry matches, the list stays empty and an empty array is returned.
            String[] groupDLCollection = new String[resultsGroup.Count];

            resultsGroup.CopyTo(groupDLCollection);
            return groupDLCollection;
           
        }

        /// <summary>
        /// For each memberOf distinguished name, finds the group entry and records its GUID as a
        /// string. Recursing into each new group collects nested groups too. The Contains check
        /// skips GUIDs already seen, which both removes duplicates and stops cycles of groups that
        /// contain each other.
        /// </summary>
        private void GetMembership(DirectoryEntry entryChild, ref ArrayList array)
        {
            PropertyValueCollection prop = entryChild.Properties["memberOf"];
            foreach (Object membership in prop)
            {
                using (DirectoryEntry entryGroup = new DirectoryEntry(AzManValidator.ExpandAdsiProvider(AzManValidator.GetDomainName())))
                {
                    string query = string.Format("(distinguishedName={0})", EscapeSearchFilter(membership.ToString()));
                    using (DirectorySearcher groupSearcher = new DirectorySearcher(entryGroup, query, new string[] { "distinguishedName" }))
                    using (SearchResultCollection groupResults = groupSearcher.FindAll())
                    {
                        foreach (SearchResult result in groupResults)
                        {
                            using (DirectoryEntry entryNested = result.GetDirectoryEntry())
                            {
                                string objSID = entryNested.Guid.ToString();
                                if (!array.Contains(objSID))
                                {
                                    array.Add(objSID);
                                    GetMembership(entryNested, ref array);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Escapes LDAP filter characters as backslash-hex codes. Backslash is replaced first so
        /// that the backslashes added by later replacements are not escaped again: "a*(b" becomes
        /// a\2a\28b. Null or empty input is returned unchanged.
        /// </summary>
        private string EscapeSearchFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return filter;
            }

            return filter.Replace("\\", "\\5c").Replace("/", "\\2f").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
        }
    }
}
