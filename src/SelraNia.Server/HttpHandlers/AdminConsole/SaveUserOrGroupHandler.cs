/*
 * Handles an admin console save of a user or group. It loads the stored principal, overlays
 * request values on it, and checks role, subdomain, license and uniqueness rules. It saves only
 * when no check recorded an error, then writes back the errors together with the refreshed admin
 * data for that principal as JSON. A value missing from the request keeps its stored value,
 * because each GetValue call falls back to the loaded field. User-only fields, delegates and
 * managers are read only when type is User, and the default type is Group.
 */
using System.Linq;
using System.Web;
using System.Collections.Generic;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Server.AdminConsole.Security;
using TwoResults = SelraNia.Server.DataResult<System.Collections.Generic.List<SelraNia.Common.Entities.KeyValue>, System.Collections.Generic.List<SelraNia.Shared.Web.Common.Entities.Base.PrincipalBase>>;
using User = SelraNia.Shared.Web.Common.Entities.Admin.User;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class SaveUserOrGroupHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			SecurityHelper.RestrictAccessToAllAdministrators();

			var pi = PrincipalInfo.GetPrincipal();
			var id = context.GetValue("PrincipalID", -1);
			var type = context.GetValue("type", "Group");

            var selectedItem = UsersLogic.GetFullPrincipal(id, true, pi.SubDomainID);

            // The subdomain, disabled flag and role are captured before any request value is
            // applied, so the license and subdomain checks below can compare the old state with
            // the new one.
            var selectedSubDomainID= selectedItem.SubDomainID;
            bool isDisabledBefore = selectedItem.IsDisabled;
            string selectedRole = selectedItem.Role;
            long subdominID = selectedSubDomainID;
            // When the loaded principal has PrincipalID -1, the request ends without writing
            // anything to the response.
            if (selectedItem.PrincipalID == -1)
				return;

			selectedItem.PrincipalName = context.GetValue("PrincipalName", selectedItem.PrincipalName);
			selectedItem.Email = context.GetValue("Email", selectedItem.Email);
			selectedItem.LoginName = context.GetValue("LoginName", selectedItem.LoginName);

			// Members is replaced, not merged: a missing or empty value clears the list, and a
			// non-numeric entry makes long.Parse throw. For example, "4,,7" gives IDs 4 and 7,
			// because empty entries are dropped.
			selectedItem.Members = context.GetValue("Members", "").Split(new[] { "," }, System.StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll(i => new Members { ID = long.Parse(i) });

			selectedItem.IsDisabled = context.GetValue("IsDisabled", selectedItem.IsDisabled);
			selectedItem.SubDomainID = context.GetValue("SubDomainID", selectedItem.SubDomainID);

            var errorList = new List<KeyValue>();


			if (type == "User")
            {
				// Emails follows the same rule: it is replaced by the split request value, so a
				// missing value leaves an empty list.
				selectedItem.Emails = context.GetValue("Emails", "").Split(new[] { "," }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
				selectedItem.Department = context.GetValue("Department", selectedItem.Department);
				selectedItem.JobTitle = context.GetValue("JobTitle", selectedItem.JobTitle);
				selectedItem.Role = context.GetValue("Role", selectedItem.Role);
				selectedItem.IsNT = context.GetValue("IsNT", selectedItem.IsNT);
				selectedItem.IsWeb = context.GetValue("IsWeb", selectedItem.IsWeb);
				selectedItem.IsExternal = context.GetValue("IsExternal", selectedItem.IsExternal);
                selectedItem.IsVirtual = context.GetValue("IsVirtual", selectedItem.IsVirtual);

                selectedItem.MyDelegates = GetDelegatesOrManagers(context, "MyDelegates", selectedItem.MyDelegates);
				selectedItem.DelegatesOf = GetDelegatesOrManagers(context, "DelegatesOf", selectedItem.DelegatesOf);
				selectedItem.MyManagers = GetDelegatesOrManagers(context, "MyManagers", selectedItem.MyManagers);
				selectedItem.ManagersOf = GetDelegatesOrManagers(context, "ManagersOf", selectedItem.ManagersOf);

				// A caller with the ADOActionUser role cannot grant Administrator; the requested
				// role is lowered to ADOActionUser instead.
				if (selectedItem.Role == UserRoleEnum.Administrator.ToString())
				{
					if(pi.Role == UserRoleEnum.ADOActionUser.ToString())
                    {
						selectedItem.Role = UserRoleEnum.ADOActionUser.ToString();
					}
                }

                var userPInfo = PrincipalInfo.GetPrincipal();

                // An ADOActionUser caller with subdomain -1 is treated as belonging to the license
                // subdomain. If the principal's requested subdomain differs from that, the
                // subdomain reverts to its stored value and an error is recorded, which also
                // blocks the save.
                if (userPInfo.Role == UserRoleEnum.ADOActionUser.ToString() && userPInfo.SubDomainID == -1)
                {
                    userPInfo.SubDomainID = LicenseLogic.License.SubDomainID;
                    
                    if (userPInfo.SubDomainID != selectedItem.SubDomainID)
                    {
                        selectedItem.SubDomainID = subdominID;
                        errorList.Add(new KeyValue(selectedItem.PrincipalName, "No permissions to change SubDomain"));

                    }
                }


                if (selectedItem.Role == UserRoleEnum.Administrator.ToString() && selectedItem.SubDomainID != LicenseLogic.License.SubDomainID)
                {
                    selectedItem.Role = UserRoleEnum.ADOActionUser.ToString(); // admin can be only in the license subdomain
                }
            }

			// For licensing, a disabled principal counts as holding the Empty role, both now and
			// before the request. For example, disabling an enabled user with role R passes Empty
			// as the new role and R as the previous one.
			var role = selectedItem.Role;

            if (selectedItem.IsDisabled)
				role = UserRoleEnum.Empty.ToString();

            if (isDisabledBefore)
				selectedRole = UserRoleEnum.Empty.ToString();



            // A license failure records an error and skips the duplicate check.
            if (!LicenseLogic.SubtractAndAddRole(role, selectedRole,selectedItem.SubDomainID,selectedSubDomainID))
            {
                errorList.Add(new KeyValue(selectedItem.PrincipalName, "No License For Role: " + role));
            }
            else
            {
                var user = new User(selectedItem); // maps to user object on the server for check for unique email and login
                List<long> userNamesID = UsersLogic.GetPrincipalIDs(user);

                // The principal itself is removed from the matches, so only other principals count
                // as duplicates.
                userNamesID.RemoveAll(i => i == selectedItem.PrincipalID);

                if (userNamesID.Count > 0)
                {
                    errorList.Add(new KeyValue(selectedItem.PrincipalName, "DuplicateUser"));
                }
            }
            
            // Any recorded error prevents the save, but the response is still written.
            if (errorList.Count == 0)
            {
                UsersLogic.SaveUserOrGroup(selectedItem);
			}

			// The admin data is reloaded for this ID whether or not the save ran, so the client
			// receives the current stored state alongside the errors.
			var adminUsers = UsersLogic.AdminGetUsersData(new List<long>(), true, new List<long>() { id });
			var result = new TwoResults(errorList, adminUsers);
			var jString = JSONHelper.ToJSONReadOnly(result);
			context.Write(jString);
		}

		/// <summary>
		/// Reads a comma-separated ID list for one delegate or manager field. The literal "NULL",
		/// which is also the default when the key is absent, keeps the existing list. An empty
		/// string yields an empty list, and every parsed item is marked IsDirect. A parse failure
		/// is logged with the raw value and rethrown.
		/// </summary>
		private List<Shared.Web.Common.Entities.DelegateItem> GetDelegatesOrManagers(HttpContext context, string name, List<Shared.Web.Common.Entities.DelegateItem> defaultValue)
		{
			string retList = context.GetValue(name, "NULL");

			if (retList == "NULL")
				return defaultValue;

			var list = new List<Shared.Web.Common.Entities.DelegateItem>();

			try
			{
				list = retList.Split(new[] { "," }, System.StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll(i => new Shared.Web.Common.Entities.DelegateItem { ID = long.Parse(i), IsDirect = true });
			}
			catch (System.Exception ex)
			{
				SelraNia.Common.Logging.Log.GetLog().Error("GetDelegatesOrManagers failed for: " + retList,ex);
				throw ex;
			}

			return list;
		}
	}
}
