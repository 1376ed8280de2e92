/*
 * Imports solutions from an uploaded zip for the administrator role only, after the posted Token
 * matches the one TokenHelper generates. Only the first non-empty file is imported. The result
 * string, which is empty if no file was processed, is returned as JSON.
 */
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Common.Helpers;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using cs = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<string>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class ImportSolutionsHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			bool ignoreInactiveEntities = context.GetValue<bool>("IgnoreInactiveEntities", false);
			var token = context.GetValue("Token", "");
			SecurityHelper.RestrictAccessToAdministratorOnly();

			string res = "";
			var hashString = TokenHelper.GenerateToken();
			// The token is generated on the server for this comparison; any mismatch skips the
			// import and returns Strings.InvalidToken.
			if (token != hashString)
			{
				res = Strings.InvalidToken;
			}
			else
			{
				PrincipalItem p = PrincipalInfo.GetPrincipal();

				for (int iFile = 0; iFile < context.Request.Files.Count; iFile++)
				{
					HttpPostedFile file = context.Request.Files[iFile];

					// Empty or missing entries are skipped rather than rejected, so a later file
					// can still be imported.
					if (file == null || file.ContentLength == 0)
						continue;

					// The extension is checked against "zip" before any import work starts.
					global::SelraNia.Server.AdminConsole.ImportLogic.ValidateFileExtension(file, new List<string> { "zip" });

					res = SolutionsLogic.ImportSolutions(p, file.FileName, file.InputStream, ignoreInactiveEntities);
					// The loop stops after the first imported file, so any further files in the
					// request are ignored.
					break;
				}
			}
			var successObj = new cs(res);
			var output = JSONHelper.ToJSONReadOnly(successObj, true);
			context.Write(output);
		}
	}
}
