/*
 * Exports the solutions whose IDs arrive as a JSON array, for the administrator role only. On
 * success it streams a zip file; otherwise it returns the error string as JSON. An empty ID list
 * ends the request without writing anything.
 */
using System.Collections.Generic;
using System.IO;
using SelraNia.Common.Logging;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using cs = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<string>;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class ExportSolutionsHandler : HandlerBase
	{
		public override void HandleRequest(System.Web.HttpContext context)
		{
			SecurityHelper.RestrictAccessToAdministratorOnly();

			var exportSolutions = context.GetValue("SolutionIDs", "[]");
			var solutionIDs = JSONHelper.ToObject<List<long>>(exportSolutions);
			var ignoreInactiveEntities = context.GetValue<bool>("IgnoreInactiveEntities", false);
			string res = "";
			// With "[]" (the default), nothing is exported and the response body stays empty.
			if (solutionIDs.Count > 0)
			{
				MemoryStream mem;
				res = SolutionsLogic.ExportSolutions(solutionIDs, ignoreInactiveEntities, out mem);
				// An empty result string means the export succeeded and mem holds the zip content.
				if (string.IsNullOrEmpty(res))
				{
					// The response is cleared so that no earlier output or headers are mixed into
					// the binary download.
					context.Response.Clear();
					context.Response.ClearHeaders();
					context.Response.ClearContent();

					context.Response.AddHeader("content-disposition", "attachment; filename=Solutions.zip");
					context.Response.AddHeader("Content-Type", "application/x-zip-compressed");
					context.Response.ContentType = "application/x-zip-compressed";
					// Content-Length is taken from the stream length, which matches the array
					// written below.
					context.Response.AddHeader("Content-Length", mem.Length.ToString());

					context.Response.BinaryWrite(mem.ToArray());
				}
				else
				{
					var successObj = new cs(res);
					var output = JSONHelper.ToJSONReadOnly(successObj, true);
					context.Write(output);
				}
			}
		}
	}
}
