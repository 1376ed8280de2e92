/*
 * Sends a view as a PDF or Excel report by email on behalf of the current principal, with
 * DelegateID as the creator. Recipients, attachments and report options come from request values,
 * and each JSON array defaults to an empty list. All of them go to ReportsModal.SendReport in one
 * call. The response echoes the view id with an empty view name.
 */
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers;
 using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Server.Data.Dashboard.BusinessLogic;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	/// <summary>
	/// Summary description for SendViewHandler
	/// </summary>
	public class SendViewHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var delegateId = context.GetValue("DelegateID", -1L);
			var viewId = context.GetValue("ViewID", 0L);
			// Only the exact string PDF selects PDF; any other Format value, such as xlsx, falls
			// through to EXCEL.
			var fileFormat = context.GetValue("Format", "PDF") == "PDF" ? ExportFormat.PDF : ExportFormat.EXCEL;
			var userIdsJson = context.GetValue("UserIdsToSend", "[]");
			var emailsJson = context.GetValue("EmailsToSend", "[]");
			var reportDelegatesIdsJson = context.GetValue("ReportDelegatesIDs", "[]");
			var attachIdsJson = context.GetValue("AttachIDs", "[]");
			var sendTasksToRecipients = context.GetValue("SendReportToTaskRecipients", false);
			var recipientsType = context.GetValue("SendReportToTaskRecipientsType", "TO");
			// The AddDelegateAsCC value is held in sendBlind and passed on as addDelegateAsCC.
			var sendBlind = context.GetValue("AddDelegateAsCC", false);
			var emailSubject = context.GetValue("Subject", "");
			var precedentText = context.GetValue("PrecedentText", "");
			var filterItemIdsStr = context.GetValue("FilterItemsIDs", "");
			var reportCCRecipientsType = context.GetValue("ReportCCRecipientsType", "");
			var teamId = context.GetValue("TeamID", -1L);


			if (!string.IsNullOrEmpty(precedentText))
			{
				// The text is HTML-decoded only when it is present, so an empty value is forwarded
				// unchanged.
				precedentText = SelraNia.Shared.Web.Common.Helpers.HtmlHelper.DecodeHtml(precedentText);
			}

			var principal = PrincipalInfo.GetPrincipal();


			// FilterItemsIDs is forwarded as the raw string, while the user, delegate and
			// attachment ids are parsed from JSON into lists.
			ReportsModal.SendReport(userId: principal.PrincipalID, creatorId: delegateId, entityId: viewId, 
				userIdsToSend: userIdsJson.ToObject<List<long>>(), emailsToSend: emailsJson.ToObject<List<string>>(), 
                reportDelegatesIDs: reportDelegatesIdsJson.ToObject<List<long>>(), sendReportToTaskRecipients: sendTasksToRecipients, 
				format: fileFormat, sendReportToTaskRecipientsType: recipientsType, addDelegateAsCC: sendBlind, 
				subject: emailSubject, precedentText: precedentText, FilterItemsIDs: filterItemIdsStr, 
				ReportCCRecipientsType: reportCCRecipientsType, attachIDs: attachIdsJson.ToObject<List<long>>(), groupID: teamId);



			var option = new { ViewId = viewId, ViewName = "" };

			string response = option.ToJSON();
			context.Write(response);
		}

	}
}
