/*
 * Serves a request for the system logs. It checks access and validates the email when the logs are
 * not downloaded directly. It then asks the dashboard model for the log bytes and either streams
 * them as a zip attachment or answers with a true JSON result. When the bytes are null, nothing is
 * written to the response.
 */
using System.Web;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using System.IO;
using SelraNia.Common.Logging;
using SelraNia.Common.Helpers;
using BoolResult = SelraNia.Server.DataResult<bool>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class SendLogsHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			bool isSystem = context.GetValue("isSystem", false);
			// Administrator-only access is enforced only when the request's isSystem value is
			// false.
			if (!isSystem)
			{
				SecurityHelper.RestrictAccessToAdministratorOnly();
			}
			var email = context.GetValue("Email", "");
			var direct = context.GetValue("Direct", true);
			var singleServer = context.GetValue("SingleServer", true);

			// An email is required only on the indirect path; a direct download accepts an empty
			// one.
			if (!direct)
			{
				if (string.IsNullOrEmpty(email) || !UsersLogic.IsEmailValid(email))
				{
					throw new System.Exception(Strings.InvalidEmail);
				}
			}
		
			var fileBytes = DashboardModal.Modal.SendLogs(email, singleServer, direct);
			if (fileBytes != null)
			{
				if (direct)
				{
					SendFileToClient(context, fileBytes);
				}
				else
				{
					var result = new BoolResult(true);
					var jString = JSONHelper.ToJSONReadOnly(result);
					context.Write(jString);
				}
			}
		}

		/// <summary>
		/// Replaces anything already buffered in the response with the file, named SystemLogs.zip,
		/// and ends the request through CompleteRequest. Any failure is logged and not rethrown, so
		/// the caller sees no exception.
		/// </summary>
		public void SendFileToClient(HttpContext context, byte[] file)
		{

			try
			{
				MemoryStream stream = new MemoryStream(file);
				var LogFile = "SystemLogs.zip";

				context.Response.Clear();
				context.Response.ClearHeaders();
				context.Response.ClearContent();
				context.Response.AddHeader("content-disposition", "attachment; filename=" + LogFile);
				context.Response.AddHeader("Content-Length", stream.Length.ToString());

				context.Response.BinaryWrite(stream.ToArray());

				HttpContext.Current.ApplicationInstance.CompleteRequest();
			}
			catch (System.Exception e)
			{
				Log.ServerLog.Error("Failed sending server logs ", e);
			}

		}


	}
}
