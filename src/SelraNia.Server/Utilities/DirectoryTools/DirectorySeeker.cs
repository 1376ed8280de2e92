/*
 * Looks up users and groups in the directory through System.DirectoryServices, searching from the
 * domain that AzManValidator resolves. Seek, SeekWithMembers and SeekWithMembersByEmails each
 * build an LDAP filter from escaped input, run a DirectorySearcher capped at maxResults and wrap
 * each user or group hit in a DirectoryObject. Groups are expanded either into a flat list of
 * users (EnumerateMembers) or into a nested Members tree (EnumerateGroupMembers). Both expansions
 * keep an exclude list of native GUIDs that stops cycles and repeats. GetAllUsers pages through
 * every object of two account types, optionally narrowed to a caller's dictionary, then links
 * group membership, managers and employees among the objects it returns.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Logic.PrincipalValidators;
using SelraNia.Shared.Web.Common.Entities.Admin;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;

namespace SelraNia.Server.Utilities.DirectoryTools
{
    public class DirectorySeeker : IDirectorySeeker
    {
        /// <summary>
        /// Uses a prefix match on name, displayName and sAMAccountName, and an exact match on mail,
        /// smtp proxy address and legacyExchangeDN; the trailing * acts as a wildcard because only
        /// the inserted value is escaped.
        /// </summary>
        private const string filterFormat = "(|(|(|(|(|(name={0}*)(mail={0})(proxyAddresses=smtp:{0}))" +
            "(legacyExchangeDN={0}))(displayName={0}*))(SAMAccountName={0}*)))";
        private const string exactFilterFormat = "(sAMAccountName={0})";
        /// <summary>
        /// Matches name, sAMAccountName or mail exactly; SeekWithMembers checks the hits again
        /// afterwards, because a match on name alone is not kept.
        /// </summary>
        private const string exactFilterAccountOrEmailFormat = "(|(|(name={0})(sAMAccountName={0})(mail={0})))";

        /// <summary>
        /// "member" is the multi-valued attribute read from Properties to test for an empty group,
        /// while "Members" is the native group method called through Invoke to enumerate members.
        /// </summary>
        private const string memberProperty = "member";
        private const string membersProperty = "Members";

        /// <summary>
        /// Applied as SizeLimit by Seek, SeekWithMembers and SeekWithMembersByEmails; the
        /// parameterless constructor passes int.MaxValue. GetAllUsers does not set it and pages
        /// instead.
        /// </summary>
        private readonly int maxResults;
        private readonly string domainName;

        public DirectorySeeker() : this(int.MaxValue) { }

        public DirectorySeeker(int maxResults)
        {
            this.maxResults = maxResults;
            // Resolved once here and used as the search root for every query on this instance.
            domainName = AzManValidator.GetDomainName();
        }

        /// <summary>
        /// In exact mode this matches one sAMAccountName after removing any domain prefix, and
        /// replaces each matched group with its flattened users; in loose mode users and groups are
        /// returned as found.
        /// </summary>
        public IList<DirectoryObject> Seek(string query, bool exact)
        {
            string domainFilter = null;
            List<DirectoryObject> directoryObjectsList = new List<DirectoryObject>();
            using (DirectoryEntry root = new DirectoryEntry(AzManValidator.ExpandAdsiProvider(domainName)))
            {
                if (exact)
                    query = GetUserName(query);
                string filter = string.Format(exact ? exactFilterFormat : filterFormat, EscapeFilterValue(query));
                DirectorySearcher searcher = new DirectorySearcher(root, filter);
                if (exact)
                    searcher.SearchScope = SearchScope.Subtree;
                searcher.SizeLimit = maxResults;
                using (searcher) using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult result in results)
                    using (DirectoryEntry entry = result.GetDirectoryEntry())
                        if (DirectoryHelper.IsEntryUser(entry) || DirectoryHelper.IsEntryGroup(entry))
                        {
                            DirectoryObject directoryObject = new DirectoryObject(entry);
                            // domainFilter stays null in this method, so every non-group exact hit
                            // is kept.
                            if (exact)
                                if (directoryObject.IsGroup)
                                    directoryObjectsList.AddRange(EnumerateMembers(entry));
                                else
                                {
                                    if (domainFilter == null || string.Compare(directoryObject.DomainName, domainFilter, true) == 0)
                                        directoryObjectsList.Add(directoryObject);
                                }
                            else
                                directoryObjectsList.Add(directoryObject);
                        }
            }
            // Each result gets its licensed sub-domain from its email addresses before the list is
            // returned read-only.
            directoryObjectsList.ForEach(i => SetSubDomainByEmail(i));
            return directoryObjectsList.AsReadOnly();
        }

        /// <summary>
        /// Get a single user's data including memebrs if the user is a group
        /// </summary>
        public IList<DirectoryObject> SeekWithMembers(string query, bool exact)
        {
            // Unlike Seek, groups are kept with a nested Members tree, and results get no
            // sub-domain assignment.
            string domainFilter = null;
            List<DirectoryObject> directoryObjectsList = new List<DirectoryObject>();
            using (DirectoryEntry root = new DirectoryEntry(AzManValidator.ExpandAdsiProvider(domainName)))
            {
                if (exact)
                {
                    // Splits "DOM\name" into domainFilter "DOM" and query "name"; a trailing
                    // backslash leaves the query whole.
                    int pos = query.IndexOf("\\");
                    if (pos != -1 && pos != query.Length - 1)
                    {
                        domainFilter = query.Substring(0, pos);
                        query = query.Substring(pos + 1);
                    }
                }
                string filter = string.Format(exact ? exactFilterAccountOrEmailFormat : filterFormat, EscapeFilterValue(query));
                DirectorySearcher searcher = new DirectorySearcher(root, filter);
                if (exact)
                    searcher.SearchScope = SearchScope.Subtree;
                searcher.SizeLimit = maxResults;
                using (searcher) using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult result in results)
                    using (DirectoryEntry entry = result.GetDirectoryEntry())
                        if (DirectoryHelper.IsEntryUser(entry) || DirectoryHelper.IsEntryGroup(entry))
                        {
                            DirectoryObject directoryObject = new DirectoryObject(entry);
                            if (directoryObject.IsGroup)
                                directoryObject.Members.AddRange(EnumerateGroupMembers(entry, new List<string>() { entry.NativeGuid }));
                            // The exact filter can also match on name, so only hits whose account
                            // name or email equals the query, ignoring case, are kept.
                            if (!exact || (string.Equals(directoryObject.AccountName, query, StringComparison.OrdinalIgnoreCase) || string.Equals(directoryObject.EmailAddress, query, StringComparison.OrdinalIgnoreCase)))
                                directoryObjectsList.Add(directoryObject);
                        }

            }
            return directoryObjectsList.AsReadOnly();
        }

        /// <summary>
        /// Returns the text after the first backslash, so "A\B\c" gives "B\c".
        /// </summary>
        private string GetUserName(string loginName)
        {
            string userName = loginName;
            int pos = loginName.IndexOf("\\");
            if (pos != -1 && pos != loginName.Length - 1)
            {
                userName = loginName.Substring(pos + 1);
            }
            return userName;
        }

        /// <summary>
        /// Escapes backslash, parentheses, asterisk and NUL as hex pairs, in the RFC 4515 style.
        /// For example, "a*(b)" becomes "a\2a\28b\29", so input cannot change the shape of the
        /// filter. Null or empty input is returned unchanged.
        /// </summary>
        internal static string EscapeFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder builder = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(ch);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds one OR filter over all given addresses, searches the whole subtree and returns
        /// users and groups; groups come with nested member trees.
        /// </summary>
        public IList<DirectoryObject> SeekWithMembersByEmails(List<string> email)
        {
            string domainFilter = null;
            List<DirectoryObject> directoryObjectsList = new List<DirectoryObject>();
            using (DirectoryEntry root = new DirectoryEntry(AzManValidator.ExpandAdsiProvider(domainName)))
            {
                // The lambda changes these captured locals. After the first address the delimiters
                // become "(|" and ")", so each address wraps the previous filter in two more OR
                // layers. For "a@x" the first pass gives
                // "(|(mail=a@x)(proxyAddresses=smtp:a@x)(mail=a@x))", and "b@y" then wraps that
                // with its own terms. An empty list leaves the filter empty.
                string filter = "";
                string startDelimiter = "";
                string endDelimiter = "";
                email.ForEach(i =>
                {
                    // GetUserName removes any domain prefix before escaping, the same way it does
                    // for account names.
                    i = EscapeFilterValue(GetUserName(i));
                    filter = startDelimiter + filter + "(mail=" + i + ")(proxyAddresses=smtp:" + i + ")" + endDelimiter;
                    startDelimiter = "(|";
                    endDelimiter = ")";

                    filter = startDelimiter + filter + "(mail=" + i + ")" + endDelimiter;
                }
                );

                DirectorySearcher searcher = new DirectorySearcher(root, filter);
                searcher.SearchScope = SearchScope.Subtree;
                searcher.SizeLimit = maxResults;
                using (searcher) using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult result in results)
                    using (DirectoryEntry entry = result.GetDirectoryEntry())
                        if (DirectoryHelper.IsEntryUser(entry) || DirectoryHelper.IsEntryGroup(entry))
                        {
                            DirectoryObject directoryObject = new DirectoryObject(entry);
                            if (directoryObject.IsGroup)
                                directoryObject.Members.AddRange(EnumerateGroupMembers(entry, new List<string>() { entry.NativeGuid }));
                            directoryObjectsList.Add(directoryObject);
                        }
            }
            return directoryObjectsList.AsReadOnly();
        }

        /// <summary>
        /// Builds a tree in which nested groups get their own members recursively. The exclude list
        /// is shared across the whole recursion, so an object reachable by two paths appears only
        /// under the first one visited, and cycles end.
        /// </summary>
        private IList<DirectoryObject> EnumerateGroupMembers(DirectoryEntry groupEntry, List<string> excludeList = null)
        {
            if (excludeList == null)
                excludeList = new List<string>();

            DirectoryEntry en;
            List<DirectoryObject> directoryObjectsList = new List<DirectoryObject>();
            if (groupEntry.Properties[memberProperty].Count == 0)
            {
                int pos = groupEntry.Path.IndexOf(":");
                string sPrefix = groupEntry.Path.Substring(0, pos);
                string sPrefixReplace = string.Compare(sPrefix, "GC", true) == 0 ? "LDAP" : "GC";
                string sDN = groupEntry.Path.Replace(sPrefix + "://", sPrefixReplace + "://");
                if (sDN.Contains(":636/") || sDN.Contains(":3269/"))
                    sDN = sDN.Replace(string.Compare(sPrefix, "GC", true) == 0 ? ":3269/" : ":636/",
                                                string.Compare(sPrefix, "GC", true) == 0 ? ":636/" : ":3269/");
                en = new DirectoryEntry(sDN);
            }
            else
                en = groupEntry;

            // Each item that the native Members method returns is wrapped in a new DirectoryEntry,
            // which is disposed after it is read.
            System.Collections.IEnumerable members = en.Invoke(membersProperty, null) as System.Collections.IEnumerable;
            foreach (object obj in members)
                using (DirectoryEntry member = new DirectoryEntry(obj))
                {
                    DirectoryObject directoryObject = new DirectoryObject(member);
                    // The GUID is recorded before recursing, so a nested group that contains an
                    // ancestor is skipped instead of looping.
                    if (!excludeList.Contains(member.NativeGuid))
                    {
                        excludeList.Add(member.NativeGuid);
                        if (directoryObject.IsGroup)
                            directoryObject.Members.AddRange(EnumerateGroupMembers(member, excludeList));
                        directoryObjectsList.Add(directoryObject);
                    }
                }
            return directoryObjectsList;
        }

        /// <summary>
        /// Entry point for flattening; it starts from an empty exclude list.
        /// </summary>
        private IList<DirectoryObject> EnumerateMembers(DirectoryEntry groupEntry)
        {
            List<string> excludeList = new List<string>();
            var returnedValue = EnumerateMembers(groupEntry, excludeList);
            return returnedValue;
        }

        /// <summary>
        /// Flattens a group into leaf objects. Nested groups are recursed into but never added, and
        /// each GUID is recorded once, so a user found in several nested groups appears once.
        /// </summary>
        private IList<DirectoryObject> EnumerateMembers(DirectoryEntry groupEntry, List<string> excludeList)
        {
            DirectoryEntry en;
            List<DirectoryObject> directoryObjectsList = new List<DirectoryObject>();
            // Uses the same provider and port swap as EnumerateGroupMembers when the member
            // attribute is empty.
            if (groupEntry.Properties[memberProperty].Count == 0)
            {
                int pos = groupEntry.Path.IndexOf(":");
                string sPrefix = groupEntry.Path.Substring(0, pos);
                string sPrefixReplace = string.Compare(sPrefix, "GC", true) == 0 ? "LDAP" : "GC";
                string sDN = groupEntry.Path.Replace(sPrefix + "://", sPrefixReplace + "://");
                if (sDN.Contains(":636/") || sDN.Contains(":3269/"))
                    sDN = sDN.Replace(string.Compare(sPrefix, "GC", true) == 0 ? ":3269/" : ":636/", string.Compare(sPrefix, "GC", true) == 0 ? ":636/" : ":3269/");
                en = new DirectoryEntry(sDN);
            }
            else
                en = groupEntry;

            System.Collections.IEnumerable members = en.Invoke(membersProperty, null) as System.Collections.IEnumerable;
            foreach (object obj in members)
                using (DirectoryEntry member = new DirectoryEntry(obj))
                {
                    DirectoryObject directoryObject = new DirectoryObject(member);
                    if (directoryObject.IsGroup)
                    {
                        // This group was already visited, so it is skipped to stop cycles.
                        if (excludeList.Contains(member.NativeGuid))
                            continue;
                        excludeList.Add(member.NativeGuid);
                        directoryObjectsList.AddRange(EnumerateMembers(member, excludeList));
                        continue;
                    }
                    if (!excludeList.Contains(member.NativeGuid))
                    {
                        excludeList.Add(member.NativeGuid);
                        directoryObjectsList.Add(directoryObject);
                    }
                }
            return directoryObjectsList;
        }

        /// <summary>
        /// Binds directly to the given DN and reads the first mail value. A missing entry, missing
        /// mail or any exception gives null, and an exception is logged.
        /// </summary>
        public static string GetEmailByDN(string userDn)
        {
            Log.GetLog().Debug($"GetEmailByDN - userDn {userDn}");
            if (string.IsNullOrEmpty(userDn)) return null;

            string returnValue = null;

            try
            {
                using (var entry = new DirectoryEntry(AzManValidator.ExpandAdsiProvider(userDn)))
                {
                    using (DirectorySearcher search = new DirectorySearcher(entry))
                    {
                        // No filter is set, so the searcher's default filter applies under this
                        // DN, and FindOne takes the first hit.
                        search.PropertiesToLoad.Add(PropertyNames.Mail);
                        SearchResult result = search.FindOne();
                        if (result == null)
                        {
                            Log.GetLog().Debug($"GetEmailByDN - searcher found no metches in Active Directory for: {userDn}");
                        }
                        else
                        {
                            ResultPropertyValueCollection propCol = result.Properties[PropertyNames.Mail];
                            if (propCol == null || propCol.Count == 0)
                            {
                                Log.GetLog().Debug($"GetEmailByDN - searcher found no email for: {userDn}");
                            }
                            else
                            {
                                returnValue = propCol[0].ToString();
                                Log.GetLog().Debug($"GetEmailByDN - searcher found email: {returnValue} ");
                            }
                        }
                    }
                    entry.Close();
                }

            }
            catch (Exception ex)
            {
                Log.ServerLog.Error($"GetEmailByDN with userDn: {userDn}", ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns every object that matches two samAccountType values, optionally limited to those
        /// the caller knows, and then links their relations to one another.
        /// </summary>
        public List<DirectoryObject> GetAllUsers(Dictionary<string, FullPrincipal> usersDic)
        {
            Log.ServerLog.Debug("Entering GetAllUsers");

            List<DirectoryObject> directoryObjectsList = new List<DirectoryObject>();

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Filters on two fixed samAccountType values only; no input text enters this filter.
            var filter = "(&(|(samAccountType=268435456)(samAccountType=805306368)))"; 

            DirectoryEntry root = new DirectoryEntry(AzManValidator.ExpandAdsiProvider(domainName));
            DirectorySearcher searcher = new DirectorySearcher(root, filter);
            searcher.PropertiesToLoad.Add(PropertyNames.AccountName);
            searcher.PropertiesToLoad.Add(PropertyNames.DisplayName);
            searcher.PropertiesToLoad.Add(PropertyNames.Title);
            searcher.PropertiesToLoad.Add(PropertyNames.Department);
            searcher.PropertiesToLoad.Add(PropertyNames.Mail);
            // proxyAddresses is loaded only when proxy address sync is switched on.
            if (AdminModal.UsersLogic.SyncProxyAddresses)
            {
                searcher.PropertiesToLoad.Add(PropertyNames.ProxyAddresses);
            }
            searcher.PropertiesToLoad.Add(PropertyNames.UserAccountControl);
            searcher.PropertiesToLoad.Add(PropertyNames.Manager);
            searcher.PropertiesToLoad.Add(PropertyNames.Employees);
            searcher.PropertiesToLoad.Add(PropertyNames.SubDomains);
            searcher.PropertiesToLoad.Add(PropertyNames.MemberOf);
            // Optional attributes are requested only when a name is configured for them.
            if (!string.IsNullOrEmpty(PropertyNames.Delegates))
                searcher.PropertiesToLoad.Add(PropertyNames.Delegates);
            if (!string.IsNullOrEmpty(PropertyNames.DisabledUser))
                searcher.PropertiesToLoad.Add(PropertyNames.DisabledUser);
            searcher.PropertiesToLoad.Add("sAMAccountType");
            searcher.PropertiesToLoad.Add(PropertyNames.ObjectCategory);

            // cn is requested separately when DisplayName maps to another attribute, so both
            // values are loaded.
            if (PropertyNames.DisplayName != "cn")
            {
                searcher.PropertiesToLoad.Add("cn");
            }

            if (PropertyNames.ADProperties.Count > 0)
            {
                searcher.PropertiesToLoad.AddRange(PropertyNames.ADProperties.Values.ToArray());
            }
            searcher.PageSize = 1000; // fetch 1000 rows each time, without this we can't get more than 1000
            using (root) using (searcher) using (SearchResultCollection results = searcher.FindAll())
            foreach (SearchResult result in results)
            {
                ResultPropertyValueCollection samVal = result.Properties["sAMAccountType"];
                DirectoryObject directoryObject = new DirectoryObject(result);

                SelraNia.Common.Logging.Log.GetLog().Debug($"GetAllUsers Searching for user with email: {directoryObject.EmailAddress} and LoginName: {directoryObject.LoginName} and SmtpAddresses: {String.Join(",", directoryObject.SmtpAddresses)}");

                // With a dictionary, an object is kept only if its login name, primary email or
                // any SMTP address is a key; with null, every result is kept.
                if (usersDic != null && (!usersDic.ContainsKey(directoryObject.LoginName) && !usersDic.ContainsKey(directoryObject.EmailAddress)))
                {
                    if (!directoryObject.SmtpAddresses
                            .ToList()
                            .Exists(i => usersDic.ContainsKey(i)))
                    {
                        continue;
                    }
                }

                directoryObjectsList.Add(directoryObject);

                SelraNia.Common.Logging.Log.ServerLog.Debug($"GetAllUsers add user or group to list LoginName: {directoryObject.LoginName}");
            }

            sw.Stop();

            Log.ServerLog.Debug($"GetAllUsers Hours: {sw.Elapsed.Hours}" +
                $"Minutes: {sw.Elapsed.Minutes}" +
                $"Seconds: {sw.Elapsed.Seconds}" +
                $"Milliseconds: {sw.Elapsed.Milliseconds}");

            // Keys are paths with ":636/" removed, compared ignoring case, so relation strings
            // find an object only when they equal that form. The dictionary must be complete
            // before the next pass, because relations can point at objects later in the list.
            var directoryUsersDic = new Dictionary<string, DirectoryObject>(StringComparer.OrdinalIgnoreCase);

            directoryObjectsList.ForEach(i =>
            {
                SetSubDomainByEmail(i);
                directoryUsersDic[i.Path.Replace(":636/", "")] = i;
            }
           );

            // Each object is added to the Members of every listed group it belongs to, and its
            // Manager and Employees are filled in; references to objects outside the returned list
            // are dropped.
            directoryObjectsList.ForEach(i =>
            {
                i.MembersOfPaths.ForEach(p =>
                {
                    if (directoryUsersDic.ContainsKey(p))
                    {
                        var item = directoryUsersDic[p];
                        item.Members.Add(i);
                    }
                });

                if (!string.IsNullOrWhiteSpace(i.ManagerStr) && directoryUsersDic.ContainsKey(i.ManagerStr))
                {
                    var manager = directoryUsersDic[i.ManagerStr];
                    i.Manager = manager;
                }

                i.EmployeesStr.ForEach(e =>
                {
                    if (!string.IsNullOrWhiteSpace(e) && directoryUsersDic.ContainsKey(e))
                    {
                        var employee = directoryUsersDic[e];
                        i.Employees.Add(employee);
                    }
                });
            });

            Log.ServerLog.Debug("Exiting GetAllUsers");

            return directoryObjectsList;
        }

        /// <summary>
        /// Runs only when the sub-domain attribute is configured as "mail", in any case. Each
        /// object starts with the license's default sub-domain, named "Main". Each address is then
        /// checked, the primary one first, so the last SMTP address that matches wins.
        /// </summary>
        public void SetSubDomainByEmail(DirectoryObject directoryObject)
        {
            if (PropertyNames.SubDomains.ToLower() == "mail")
            {
                directoryObject.SubDomainsID = AdminModal.LicenseLogic.License.SubDomainID;
                directoryObject.SubDomains = "Main";

                var li = new List<string>();
                li.Add(directoryObject.EmailAddress);
                li.AddRange(directoryObject.SmtpAddresses);

                li.ForEach(i =>
                {
                    var strArr = i.Split(new string[1] { "@" }, StringSplitOptions.None);
                    if (strArr.Length == 2)
                    {
                        var domain = strArr[1];
                        if (StaticFields.AdminStaticFields.LicenseByEmailDomainDic.ContainsKey(domain))
                        {
                            LicenseItem item = StaticFields.AdminStaticFields.LicenseByEmailDomainDic[domain];
                            directoryObject.SubDomainsID = item.SubDomainID;
                            directoryObject.SubDomains = item.DomainName;
                        }
                    }
                });
            }
        }
    }
}
