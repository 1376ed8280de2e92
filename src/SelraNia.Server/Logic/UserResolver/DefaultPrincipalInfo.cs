/*
 * Looks up an employee's manager email in Active Directory. DirectorySeeker must find exactly one
 * principal for the employee email. That principal's manager distinguished name is turned into a
 * path by AzManValidator.ExpandAdsiProvider, bound, and searched for its mail attribute. No match
 * or no manager yields null, while ambiguous or incomplete directory data throws.
 */
using System;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic.PrincipalValidators;
using SelraNia.Server.Utilities.DirectoryTools;

namespace SelraNia.Server.Logic.UserResolver
{
    public class DefaultPrincipalInfo : IPrincipalInfo
    {
        #region IPrincipalInfo Members

        public string GetManagerEmailAddress(string employeeEmailAddress)
        {
            Log.GetLog().Debug("GetManagerEmailAddress - Searching for manager of " + employeeEmailAddress);
            DirectorySeeker ds = new DirectorySeeker(); 
            var principals = ds.Seek(employeeEmailAddress, false);          
            // No match returns null, but more than one match throws.
            if (principals.Count == 0)
            {
                Log.GetLog().Debug("GetManagerEmailAddress - Found no match!");
                return null;
            }

            if (principals.Count > 1)
            {
                Log.GetLog().Debug("GetManagerEmailAddress - Found too many matches!");
                throw new Exception(string.Format("{0} users found in Active Directory.", principals.Count));
            }
            
            string managerDn = principals[0].ManagerStr;
            
            Log.GetLog().Debug("GetManagerEmailAddress - managerDn " + managerDn);

            // A principal with no manager returns null rather than failing.
            if (String.IsNullOrEmpty(managerDn))
                return null;

            string managerEmailAddress;

            using (System.DirectoryServices.DirectoryEntry directoryEntry = new System.DirectoryServices.DirectoryEntry(AzManValidator.ExpandAdsiProvider(managerDn))) 
            {
                using (System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(directoryEntry)) 
                {
                    // Only the mail attribute is requested from the search.
                    searcher.PropertiesToLoad.Add(PropertyNames.Mail);
                    System.DirectoryServices.SearchResult manager = searcher.FindOne();
                    
                    if (manager == null)
                    {
                        Log.GetLog().Debug("GetManagerEmailAddress - searcher found no metches in Active Directory");
                        // The manager DN was recorded but nothing was found under it, which is
                        // treated as an error.
                        throw new Exception(string.Format("'{0}' not found in Active Directory.", managerDn));
                    }

                    System.DirectoryServices.ResultPropertyValueCollection emailProperty = manager.Properties[PropertyNames.Mail];
                    // A missing or empty mail attribute throws; with several values, the first is
                    // used.
                    if (emailProperty == null || emailProperty.Count == 0)
                    {
                        Log.GetLog().Debug("GetManagerEmailAddress - searcher found no email for manager " + manager.Properties[PropertyNames.Mail] + " " + manager.Properties[PropertyNames.DisplayName] + " " + manager.Properties[PropertyNames.Manager]);
                        throw new Exception(string.Format("Email not found for '{0}'.", managerDn));
                    }

                    managerEmailAddress = emailProperty[0].ToString();
                    Log.GetLog().Debug("GetManagerEmailAddress - searcher found email " + managerEmailAddress + "for manager of emplyee " + employeeEmailAddress);
                }
                directoryEntry.Close(); // close as soon as possible.
            }

            return managerEmailAddress;
        }

        #endregion
    }
}
