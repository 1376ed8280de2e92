/*
 * Exports user import data as an .xlsx download for any administrator. The export is chosen by
 * ImportType (default Users), by the GUID and by the current principal's SubDomainID. The export
 * logic supplies both the file content and the base file name.
 */
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using System.IO;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class ExportUsersHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            var guid = context.GetValue("GUID", "");
            var currentPrincipal = PrincipalInfo.GetPrincipal();
            var subDomainID = currentPrincipal.SubDomainID;
            var importTypeParam = context.GetValue<ImportUserTypeEnum>("ImportType", ImportUserTypeEnum.Users);
           
            string fileName;
            // The extension is not part of fileName; ".xlsx" is appended in the
            // content-disposition header below.
            MemoryStream mem = ImportLogic.Export(importTypeParam, guid, subDomainID,out fileName);

            // The response is cleared so that only the spreadsheet bytes and the headers set here
            // are sent.
            context.Response.Clear();
            context.Response.ClearHeaders();
            context.Response.ClearContent();

            context.Response.AddHeader("content-disposition", "attachment; filename=" + fileName + ".xlsx");
            context.Response.AddHeader("Content-Type", "application/Excel");
            context.Response.ContentType = "application/vnd.xls";
            context.Response.AddHeader("Content-Length", mem.Length.ToString());

            context.Response.BinaryWrite(mem.ToArray());
        }
    }
}
