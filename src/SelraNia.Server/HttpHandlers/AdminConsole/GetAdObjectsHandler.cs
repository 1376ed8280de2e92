/*
 * Answers an admin-console lookup by searching the directory for objects matching the request's
 * "str" value and returning either users or groups as a JSON list of account-name and display-name
 * pairs. HandleRequest picks one of the two search methods from the "Type" parameter. Each method
 * runs the same directory search and then filters the results by the current principal's
 * sub-domain data. Users are first mapped to a numeric sub-domain ID through the license
 * dictionaries, while groups are compared by their sub-domain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Logging;

using idText = SelraNia.Shared.Web.Common.Entities.idText;
using PrincipalItem = SelraNia.Shared.Web.Common.Entities.PrincipalItem;
using Log = SelraNia.Common.Logging.Log;

using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.AdminConsole.Security;
using AdminModal = SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities.DirectoryTools;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.AdminConsole;
using LicenseItem = SelraNia.Shared.Web.Common.Entities.Admin.LicenseItem;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetAdObjectsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // The access check comes before any parameter is read or any directory search starts.
            SecurityHelper.RestrictAccessToAllAdministrators();

            string str = context.GetValue("str", "");
            string type = context.GetValue("Type", "User");

            List<idText> list = null;

            // Only the exact, case-sensitive value "Group" selects the group search; any other
            // Type, including the default "User", gets the user search.
            if (type == "Group")
                list = GetAdGroupsByStr(str);
            else
                list = GetAdUsersByStr(str);

            string sResult = JSONHelper.ToJSON(list);

            context.Write(sResult);
        }

        public List<idText> GetAdUsersByStr(string str)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            // The caller's sub-domain ID decides below which users are listed, and -1 there means
            // no restriction.
            long principalSubDomainID = principal.SubDomainID;
            List<idText> MyList = new List<idText>();

            DirectorySeeker adSeeker = new DirectorySeeker();
            var dirObjectlist = adSeeker.Seek(str, false);
            dirObjectlist.ToList().ForEach(i =>
                {
                    Log.ServerLog.Debug("Getting SubDomainID for SubDomain: " + i.SubDomains);
                    // -1 marks that no sub-domain has been resolved for this object yet.
                    long i_SubDomainID = -1;

                    if (!string.IsNullOrEmpty(i.SubDomains))
                    {
                        // In "mail" mode the SubDomains value is read as an e-mail address and
                        // only the part after its last "@" is used; with no "@" the domain stays
                        // empty.
                        if (AdminModal.UsersLogic.SubDomainsField == "mail")
                        {
                            string domain = "";
                            string[] domainParts = i.SubDomains.Split(new[] { "@" }, StringSplitOptions.None);
                            if (domainParts.Length > 1)
                            {
                                domain = domainParts[domainParts.Length - 1];
                            }
                            // The lookup key is uppercased for both the check and the read.
                            if (StaticFields.AdminStaticFields.LicenseByEmailDomainDic.ContainsKey(domain.ToUpper()))
                            {
                                LicenseItem item = StaticFields.AdminStaticFields.LicenseByEmailDomainDic[domain.ToUpper()];
                                i_SubDomainID = item.SubDomainID;
                                Log.ServerLog.Debug("SubDomainID " + i_SubDomainID + " found for sub domain: " + domain);
                            }
                        }
                        else if (StaticFields.AdminStaticFields.LicenseByDomainNameDic.ContainsKey(i.SubDomains.ToUpper()))
                        {
                            LicenseItem item = StaticFields.AdminStaticFields.LicenseByDomainNameDic[i.SubDomains.ToUpper()];
                            // A domain-name match only counts when the license entry is flagged as
                            // a sub-domain; otherwise the ID stays -1 and falls back below.
                            if (item.IsSubDomain)
                            {
                                i_SubDomainID = item.SubDomainID;
                                Log.ServerLog.Debug("SubDomainID " + i_SubDomainID + " found for sub domain: " + i.SubDomains);
                            }
                        }
                    }

                    // Unresolved objects, including those with an empty SubDomains value, are
                    // given the main license's sub-domain ID.
                    if (i_SubDomainID == -1)
                    {
                        //people can login to other domains (not sub domain)
                        i_SubDomainID = AdminModal.LicenseLogic.License.SubDomainID;
                        Log.ServerLog.Debug("SubDomainID not found for sub domain: " + i.SubDomains + ". setting main license domain id: " + i_SubDomainID);
                    }

                    if (!i.IsGroup)
                    {
                        // A user is listed when the caller is unrestricted (-1), belongs to the
                        // main license's sub-domain, or shares the object's resolved sub-domain.
                        // Example: with main ID 1 and caller ID 5, an object resolved to 5 is
                        // listed, while one resolved to 7 or falling back to 1 is not.
                        if ((principalSubDomainID == -1 || principalSubDomainID == AdminModal.LicenseLogic.License.SubDomainID || i_SubDomainID == principalSubDomainID))
                        {
                            MyList.Add(new idText()
                                {
                                    id = i.AccountName,
                                    text = i.DisplayName
                                }
                            );
                        }
                    }
                }
            );

            return MyList;
        }

        public List<idText> GetAdGroupsByStr(string str)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            // Groups are filtered by the caller's local-admin sub-domain text rather than by a
            // numeric ID.
            string localAdminSubDomain = principal.SubDomainsLocalAdmin;
            List<idText> MyList = new List<idText>();

            DirectorySeeker adSeeker = new DirectorySeeker();
            var dirObjectlist = adSeeker.Seek(str, false);
            dirObjectlist.ToList().ForEach(i =>
            {
                if (i.IsGroup)
                {
                    // An empty local-admin value lists every group found; otherwise SubDomains
                    // must equal it exactly, case included.
                    if (localAdminSubDomain == "" || i.SubDomains == localAdminSubDomain)
                    {
                        MyList.Add(new idText()
                        {
                            id = i.AccountName,
                            text = i.DisplayName
                        }
                        );
                    }
                }
            }
            );

            return MyList;
        }
    }
}
