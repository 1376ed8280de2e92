/*
 * Creates portal principals from directory groups or users chosen by ID, or from a single name and
 * email pair, and answers with JSON holding per-item errors and the stored data of the created
 * principals. HandleRequest reads the request, sends each parsed entry to CreateGroups or
 * CreateUsers according to "Type", and gathers the returned principal IDs into one list. Every
 * path records failures in one error list that is passed by reference. CreateUsers(idText) and
 * CreateCustomUser both build a User and hand it to CreateUsers(User). That method sets role and
 * subdomain, checks the caller's rights and the license, then creates the user and assigns its
 * role.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities.DirectoryTools;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using User = SelraNia.Shared.Web.Common.Entities.Admin.User;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveAdObjectsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
           // The access check runs before any request value is read.
           SecurityHelper.RestrictAccessToAllAdministrators();

             // "Group" and "User" read AdObjects, while "CustomUser" reads Name and Email; any
             // other value matches no branch and returns empty lists.
             string type = context.GetValue("Type", "User");

             string adObjects = context.GetValue("AdObjects", "");
             string role = context.GetValue("Role", "Regular");
             // Environment arrives as an integer and is cast to ClientType, defaulting to Project;
             // CreateGroups ignores it and always uses Project.
             ClientType environment = (ClientType)context.GetValue("Environment", (int)ClientType.Project);
             // With Overwrite false, a principal that already exists is reported as "Exists"
             // rather than created again.
             bool overwrite = context.GetValue("Overwrite", false);
             string customName = context.GetValue("Name", "");
             string customEmail = context.GetValue("Email", "");
             bool showCustomUserPassword = false;
             List<long> pids = new List<long>();
             List<KeyValue> errorList = new List<KeyValue>();
             List<long> users = new List<long>();
             if (!string.IsNullOrWhiteSpace(adObjects))
             {
                 // AdObjects is a JSON array of idText, and only each item's id is used; a null
                 // parse result skips creation entirely.
                 List<idText> idTextList = JSONHelper.ToObject<List<idText>>(adObjects);
                 if (idTextList != null)
                 {
                     // A failure recorded in errorList for one entry does not stop the remaining
                     // entries from being processed.
                     idTextList.ForEach(i =>
                     {
                         switch (type)
                         {
                             case "Group":
                                 users.AddRange(CreateGroups(i, ref errorList, overwrite));
                                 break;

                             case "User":
                                 users.AddRange(CreateUsers(i, ref errorList, role, environment, overwrite));
                                 break;
                         }
                     });
                 }
             }

             var customUserPasswords = new List<KeyValue>();
             if (type == "CustomUser")
             {
                 // The custom user starts in the connected principal's subdomain, which
                 // CreateUsers(User) replaces when the user already exists.
                 var principal = PrincipalInfo.GetPrincipal(false, false);
                 var customUsers = CreateCustomUser(customName, customEmail, ref errorList, role, environment, overwrite, principal.SubDomainID);
        
                 // Assigning replaces users, which is empty on this path anyway, since the
                 // AdObjects switch has no "CustomUser" case.
                 users = customUsers.ConvertAll(i => i.PrincipalID);
                 if (showCustomUserPassword)
                     customUserPasswords = customUsers.ConvertAll(i => new KeyValue(i.Emails[0].Email, i.Password));
             }

             pids.AddRange(users);
             var usersData = new List<PrincipalBase>();
             // The data lookup is skipped when nothing was created, so a request where every item
             // failed returns an empty UsersData list.
             if (pids.Count > 0)
             {
                 usersData = UsersLogic.AdminGetUsersData(new List<long>(), false, pids);
             }

             var ret = new
             {
                 ErrorList = errorList,
                 UsersData = usersData,
                 CustomUserPasswords = customUserPasswords
             };
            // The response always carries all three lists, any of which may be empty.
            string jSONReadOnly = JSONHelper.ToJSONReadOnly(ret, true);
            context.Write(jSONReadOnly);
        }

        /// <summary>
        /// Returns the IDs produced by CreateGroup, or an empty list when the group has no email
        /// address or already exists and overwrite is off.
        /// </summary>
        public List<long> CreateGroups(idText i, ref List<KeyValue> errorList, bool overwrite)
        {
            var ret = new List<long>();
            var adusr = UsersLogic.GetAdUserOrGroupMembersByStr(i.id);

            

            User user = adusr.GetUser();
            // Groups always get ClientType.Project, whatever Environment the request sent.
            user.ClientType = ClientType.Project;
            // Entries without an email address are reported under their account name as "NoEmail".
            if (adusr.EmailAddress.Length > 0)
            {
                List<long> pids = UsersLogic.GetPrincipalIDs(user);
                // Any existing principal matching the group without overwrite is reported as
                // "Exists" under the user name.
                if (pids.Count > 0 && !overwrite)
                {
                    errorList.Add(new KeyValue(user.UserName, "Exists"));
                }
                else
                {
                    ret = UsersLogic.CreateGroup(user, errorList, overwrite);
                }
            }
            else
            {
                errorList.Add(new KeyValue(adusr.AccountName, "NoEmail"));
            }
            return ret;
        }

         /// <summary>
         /// Creates the user through the User overload, then copies the directory's manager and
         /// direct-report relations onto the first created principal.
         /// </summary>
         public List<long> CreateUsers(idText i, ref List<KeyValue> errorList, string role, ClientType clientType, bool overwrite)
         {
             var adusr = UsersLogic.GetAdUserOrGroupMembersByStr(i.id);
             List<User> CreatedUsers = CreateUsers(adusr.GetUser(), ref errorList, role, clientType, overwrite);
             // Relations are set only when creation produced a principal with a positive ID.
             if (CreatedUsers.Count > 0 && CreatedUsers[0].PrincipalID > 0)
             {
                 // Only the ID is filled in, and both relation lists are cleared, so SaveManagers
                 // receives only the relations found in the directory.
                 FullPrincipal fp = new FullPrincipal() { PrincipalID = CreatedUsers[0].PrincipalID };
           
                 try
                 {
                     fp.MyManagers.Clear();
                     // Manager and employees are given as DNs; a DN with no matching portal
                     // principal returns null and is skipped, for example a manager not yet
                     // imported.
                     var managerpid = UsersLogic.GetPrincipalIDByUserDN(adusr.ManagerStr);
                     if (managerpid != null)  fp.MyManagers.Add(new DelegateItem { ID = managerpid.Value });
                     fp.ManagersOf.Clear();

                     if (adusr.EmployeesStr.Count > 0)
                     {
                      foreach (var em in adusr.EmployeesStr)
                      {
                        var emanagerpid = UsersLogic.GetPrincipalIDByUserDN(em);
                        if(emanagerpid != null) fp.ManagersOf.Add(new DelegateItem { ID = emanagerpid.Value });
          
                      }
          
                     }
          
                     UsersLogic.SaveManagers(fp);
                 }
                 catch (Exception ed)
                 {
                     Log.ServerLog.Error("CreateUsers error trying to add users Managers or Employees",ed);
                 }
              
               

        
             }


             // Yields one ID per created user, or an empty list when creation failed.
             return CreatedUsers.ConvertAll(U => U.PrincipalID);
         }

        /// <summary>
        /// Builds a non-directory user (IsNT false) whose user name, login name and only email are
        /// all the given address. An invalid email adds "InvalidEmail" under the name and returns
        /// an empty list without trying creation.
        /// </summary>
        public List<User> CreateCustomUser(string name, string email, ref List<KeyValue> errorList, string role, ClientType clientType, bool overwrite, long subDomainID)
        {
            var validEmail = UsersLogic.IsEmailValid(email);
            if (!validEmail)
            {
                errorList.Add(new KeyValue(name, "InvalidEmail"));
                return new List<User>();
            }
            var portalUser = new User
            {
                DisplayName = name,
                UserName = email,
                LoginName = email,
                Emails = new List<EmailItem> { new EmailItem(email) },
                IsDisabled = false,
                IsNT = false,
                SubDomainID = subDomainID
            };

            var users = CreateUsers(portalUser, ref errorList, role, clientType, overwrite);
            return users;
        }

        /// <summary>
        /// Shared creation step for directory and custom users. Returns a list holding at most one
        /// User, the created one, and an empty list whenever a failure was recorded.
        /// </summary>
        public List<User> CreateUsers(User user, ref List<KeyValue> errorList, string role, ClientType clientType, bool overwrite)
        {
            var ret = new List<User>();
            user.ClientType = clientType; 
            user.Role = role;
            // "NotifyOnly" gives type CustomUser, which also skips the license check below; every
            // other role gives type User.
            user.Type = role == "NotifyOnly" ? UserType.CustomUser : UserType.User;

            List<long> pids = UsersLogic.GetPrincipalIDs(user); //which will fix the subdomain id if needed loading existing user

            // An existing user keeps its own subdomain; -1 there is replaced by the license's
            // subdomain.
            if (pids.Count > 0) //in case of existing user, find its domain
            {
                Log.ServerLog.Debug("Setting SubDomainID from existing user " + pids[0]);
                var existingPrincipal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetPrincipal(pids[0], false, false);
                if (existingPrincipal != null)
                {
                    user.SubDomainID = existingPrincipal.SubDomainID;
                    if (user.SubDomainID == -1)
                        user.SubDomainID = LicenseLogic.License.SubDomainID;

                    var cp = PrincipalInfo.GetPrincipal(false, false);

                    Log.ServerLog.Debug("Checking rights for connected principal");
                    // Full administrators skip this check. A subdomain admin, whose own -1 is
                    // first mapped to the license subdomain, may only touch users in its own
                    // subdomain: an admin of subdomain 3 meeting an existing user of subdomain 5
                    // gets an error, and nothing is created.
                    if (cp.Role != UserRoleEnum.Administrator.ToString()) //local admin
                    {
                        if (cp.Role == UserRoleEnum.SubDomainAdmin.ToString())
                        {
                            cp.SubDomainID = cp.SubDomainID != -1 ? cp.SubDomainID : LicenseLogic.License.SubDomainID;

                            if (cp.SubDomainID != user.SubDomainID) //in case sub domain admin existing user doesnt belong to its domain
                            {
                                errorList.Add(new KeyValue( cp.PrincipalName, "User: "+user.DisplayName+" exists, Cannot edit user from another domain"));
                                return ret;
                            }
                        }
                        else
                        { //role user etc
                            errorList.Add(new KeyValue(cp.PrincipalName, "No permissions to create user"));
                        }
                    }
                }
            }
            else if (user.SubDomainID == -1)
            {
                // A new user with no subdomain (-1) takes the connected principal's subdomain,
                // falling back to the license's subdomain when that is also -1.
                Log.ServerLog.Debug("Setting SubDomainID from connected user");
                var cp = PrincipalInfo.GetPrincipal(false, false);
                user.SubDomainID = cp.SubDomainID;
                if (user.SubDomainID == -1)
                {
                    user.SubDomainID = LicenseLogic.License.SubDomainID;
                    Log.ServerLog.Debug("Settings SubDomainID: " + user.SubDomainID);
                }
            }

            // For User type, a false result from SubtractRole for this role and subdomain stops
            // creation with a license error.
            if (user.Type == UserType.User && !LicenseLogic.SubtractRole(role, user.SubDomainID))
            {
                errorList.Add(new KeyValue(user.DisplayName, "No License For Role: " + role));
                return ret;
            }

            if (user.Emails.Count > 0)
            {
                // The result replaces user, so ErrorEnum and PrincipalID come from the created
                // record.
                user = UsersLogic.CreateUserOrGroup(user, overwrite, true);

                switch (user.ErrorEnum)
                {
                    case ErrorEnum.MoreThenOne:
                        errorList.Add(new KeyValue(user.DisplayName, "MoreThenOne"));
                        break;
                    case ErrorEnum.Exists:
                        errorList.Add(new KeyValue(user.DisplayName, "Exists"));
                        break;
                    // Any ErrorEnum other than MoreThenOne or Exists counts as success: the role
                    // is assigned and the user is returned.
                    default:
                        UsersLogic.AssignUserToRole(user, false);
                        ret.Add(user);
                        break;
                }
            }
            else
            {
                errorList.Add(new KeyValue(user.DisplayName, "NoEmail"));
            }
            return ret;
        }

    }
}
