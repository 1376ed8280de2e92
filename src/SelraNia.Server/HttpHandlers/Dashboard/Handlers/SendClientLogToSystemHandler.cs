/*
 * Emails a client log to the configured system address as an attachment named client.log. The
 * email is sent from the address of the principal given by PrincipalID, and its subject and body
 * carry that principal's name. The log arrives Base64 encoded and is decoded into the attachment
 * bytes, and nothing is written to the response.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Server.HttpHandlers;
 using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web;
using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal;
using AttachmentDetails = SelraNia.Common.Types.AttachmentDetails;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class SendClientLogToSystemHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var clientLog = context.GetValue("LogFile", "");
			var principalID = context.GetValue("PrincipalID", -1L);

			// clean the base64 string 
			clientLog = clientLog.Replace(" ", "+");

			var systemEmail = SettingsModal.Modal.GetServerSettings("SystemEmail", "");

			PrincipalItem principal = Modal.GetPrincipal(principalID);

			var alertDetails = new AlertDetails
			{
				From = principal.Email,
				To = systemEmail,
				Attachments = new List<AttachmentDetails>() { new AttachmentDetails() { Name = "client.log", Data = Convert.FromBase64String(clientLog) } },
				Subject = $"SelraNia client error - {principal.PrincipalName}",
				Body = $"{principal.PrincipalName} has encountered an error, client.log attached"
			};
			EmailLogic.SendSystemAlert(alertDetails);
		}

	}
}
