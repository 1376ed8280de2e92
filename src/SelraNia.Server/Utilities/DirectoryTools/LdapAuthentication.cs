using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Utilities.DirectoryTools
{
    public class LdapAuthentication
    {
        SelraNia.Shared.Web.Common.Entities.User User { get; set; }
        SelraNia.Shared.Web.Common.Entities.LoginDomainItem Domain { get; set; }
        Log.InnerLog Log { get; set; }
        public LdapAuthentication(SelraNia.Shared.Web.Common.Entities.User user, SelraNia.Shared.Web.Common.Entities.LoginDomainItem domain)
        {
            User = user;
            Domain = domain;
            Log = SelraNia.Common.Logging.Log.GetLog();
        }
        /// <summary>
        /// A credential failure can show up either as an exception during the search or as no
        /// match; both give false.
        /// </summary>
        public bool IsAuthenticated()
        {
            Log.Debug($"Entering IsAuthenticated in class LdapAuthentication, username: {User.Username}, DomainName: {Domain.DisplayName}");
            bool result = false;
            string path = Domain.DomainPath;
            string fullUserName = $"{Domain.Name}\\{User.Username}";
            Log.Debug($"Creating new Directory entry for path: {path} and user: {fullUserName}");
            // DirectoryEntry binds lazily, the first time the searcher runs, which is why the
            // search sits inside the try block.
            DirectoryEntry entry = new DirectoryEntry(path, fullUserName, User.Password);
            try
            {
                DirectorySearcher search = new DirectorySearcher(entry);
                Log.Debug($"filter: (SAMAccountName={User.Username}) with property cn");
                // The username is escaped so characters such as "*" or "(" cannot change the
                // filter.
                search.Filter = "(SAMAccountName=" + DirectorySeeker.EscapeFilterValue(User.Username) + ")";
                search.PropertiesToLoad.Add("cn");
                SearchResult result1 = search.FindOne();
                if (result1 == null)
                {
                    Log.Error($"Search result is null - Authentication failed for user: {User.Username}, fullUserName: {fullUserName}, path: {path}");
                    IsUserLocked(fullUserName);
                    result = false;
                }
                else
                    result = true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception occured when trying to search in entry, path: {path}, username: {fullUserName}", ex);
                IsUserLocked(fullUserName);
                result = false;
            }
            Log.Debug($"Exiting IsAuthenticated, result: {result}");
            return result;
        }

        /// <summary>
        /// Used for diagnosis only. Each early exit logs its reason, and the method returns
        /// nothing, so the caller's result is never affected. Exceptions are caught and logged.
        /// </summary>
        private void IsUserLocked(string userName)
        {
            Log.Debug($"Entering IsUserLocked userName: {userName}");

            Forest forest = null;
            DomainCollection domains = null;

            try
            {
                forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();
                
                if (forest == null)
                {
                    Log.Error($"GetCurrentForest returned null, Exiting IsUserLocked");
                    return;
                }

                domains = forest.Domains;

                if (domains == null)
                {
                    Log.Error($"forest.Domains returned null, Exiting IsUserLocked");
                    return;
                }

                if (domains.Count == 0)
                {
                    Log.Error($"forest.Domains is empty, Exiting IsUserLocked");
                    return;
                }

                if (string.IsNullOrEmpty(userName))
                {
                    Log.Error($"userName is empty, Exiting IsUserLocked");
                    return;
                }

                string[] userParts = userName.Split('\\');

                if (userParts.Length <= 1)
                {
                    Log.Error($"userName doesnt contain domain name, Exiting IsUserLocked");
                    return;
                }

                for (int i = 0; i < userParts.Length; i++)
                {
                    string userPart = userParts[i];
                    if (string.IsNullOrEmpty(userPart))
                    {
                        Log.Error($"userName part {i} is empty, Exiting IsUserLocked");
                        return;
                    }
                }

                // The last part is the account name; GetUserDomain receives the full string and
                // removes this part to get the domain text.
                string currentUserName = userParts[userParts.Length - 1];
                Domain userDomain = GetUserDomain(userName, currentUserName, domains);
                if (userDomain == null)
                {
                    Log.Error($"user domain doesnt exist in domains, Exiting IsUserLocked");
                    return;
                }
                string[] propertiesToLoad = new string[] { "lockouttime", "userAccountControl" };
                using (DirectoryEntry domainEntry = userDomain.GetDirectoryEntry())
                using (DirectorySearcher search = new DirectorySearcher(domainEntry, "(SAMAccountName=" + DirectorySeeker.EscapeFilterValue(currentUserName) + ")", propertiesToLoad))
                using (SearchResultCollection results = search.FindAll())
                {
                if (results.Count == 0)
                {
                    Log.Error($"user {currentUserName} doesnt exist in domain {userDomain.Name}, Exiting IsUserLocked");
                    return;
                }

                foreach (SearchResult result in results)
                {
                    foreach (string prop in propertiesToLoad)
                    {
                        switch (prop)
                        {
                            case "lockouttime":

                                // Convert.ToBoolean treats any nonzero lockouttime as locked, and
                                // the first lock found ends the method.
                                foreach (object val in result.Properties[prop])
                                {
                                    bool locked = Convert.ToBoolean(val);
                                    if (locked)
                                    {
                                        Log.Error($"user {currentUserName} is locked, Exiting IsUserLocked");
                                        return;
                                    }
                                }
                                break;
                            case "userAccountControl":
                                foreach (object val in result.Properties[prop])
                                {
                                    int userAccountControl = Convert.ToInt32(val);
                                    // Only these two exact userAccountControl values are logged as
                                    // disabled; any other value passes.
                                    if (userAccountControl == 514 || userAccountControl == 66050)
                                    {
                                        Log.Error($"user {currentUserName} is disabled, Exiting IsUserLocked");
                                        return;
                                    }
                                }
                                break;
                        }
                    }
                }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception caught in IsUserLocked", ex);
            }
            Log.Debug("Exiting IsUserLocked - everything is OK");
        }


        private Domain GetUserDomain(string domainUserName, string currentUserName, DomainCollection domains)
        {
            if (domains == null || domains.Count == 0)
                return null;
            string domainName = domainUserName.Substring(0, domainUserName.Length - currentUserName.Length - 1);
            if (string.IsNullOrEmpty(domainName))
                return null;
            // first check if exact match exists
            string[] domainParts = domainName.Split('.');
            int domainPartHits = 0;
            Domain userDomain = null;

            foreach (Domain domain in domains)
            {
                if (domain.Name.Equals(domainName, StringComparison.InvariantCultureIgnoreCase))
                {
                    userDomain = domain;
                    break;
                }

                int hits = 0;
                foreach (string domainPart in domainParts)
                {
                    // This containment test is case-sensitive, unlike the exact comparison above.
                    if (domain.Name.IndexOf(domainPart) > -1)
                    {
                        hits++;
                    }
                }
                if (hits > domainPartHits)
                {
                    domainPartHits = hits;
                    userDomain = domain;
                }

            }
            if (userDomain == null)
                return null;
            var domainPathLower = userDomain.Name.ToLower();
            // The chosen domain is accepted only if its name starts with the text and agrees part
            // by part. For example, "dom" accepts "dom.local" but rejects "domain.local", whose
            // first part differs, and "subdom.local", which does not start with "dom".
            if (domainPathLower.IndexOf(domainName.ToLower()) == 0)
            {
                // legal subdomain check
                domainParts = domainPathLower.Split('.');
                string[] nameParts = domainName.ToLower().Split('.');
                for (int i = 0; i < nameParts.Length && i < domainParts.Length; i++)
                {
                    if (domainParts[i] != nameParts[i])
                        return null;
                }

                return userDomain;
            }
            return null;
        }
    }
}
