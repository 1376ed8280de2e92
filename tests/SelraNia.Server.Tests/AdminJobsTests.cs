using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SelraNia.Common.Logging;
using SelraNia.Common.Entities.Objects;
using SelraNia.Jobs;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The admin console's jobs: a transfer by topic (B6) takes the items of its view (ExtraInfo) for the source user;
	// notification options (B3) are saved apart from the user's primary e-mail.
	[Collection("Application")]
	public class AdminJobsTests
	{
		// B6 by topic: the source user's cached view 40 (checked for changes; another user's would be read anew, by its own
		// connection), and, even once a scheduled job has run in the jobs host (IsApplicationAdministrator on), the view's query
		// built for the source user and read, up to the worker's own SqlConnection (no connection string here), as the server log shows.
		[Fact]
		public void ByTopicTransfer_ReadsItsViewAndBuildsItsQueryAsTheSourceUsers()
		{
			DashboardCall call = new DashboardCall();
			// The first answer gives ProcessNew the new transfer's ID and the second gives its
			// row. ExtraInfo "40" is the view, and the source user is the call's own.
			call.Db.Answer(FakeDb.Rows("TransferID", new object[] { 900102 }));
			call.Db.Answer(FakeDb.Rows("TransferID,TransferType,SourceUser,TargetUser,CreatedBy,Status,ExtraInfo",
				new object[] { 900102, (long)TransferTypeEnum.ByTopic, DashboardCall.UserID, 8, 1, 0, "40" }));
			EntityBaseCache<ViewItem>.SaveItem("View_" + DashboardCall.UserID + "_40", new ViewItem { ViewID = 40 });
			EntityBaseCache<TemplatesFields>.SaveItem(DashboardCall.UserID + "_-1_-1", new TemplatesFields());
			// lastTransferID is static, so it is restored afterwards and the next ProcessNew sees
			// the same start.
			FieldInfo last = typeof(TransferQueueWorker).GetField("lastTransferID", BindingFlags.NonPublic | BindingFlags.Static);
			object lastBefore = last.GetValue(null);
			bool administrator = PrincipalInfo.IsApplicationAdministrator;
			// A log file of its own, named by a new Guid, keeps repeated runs apart.
			string path = Path.Combine(Path.GetTempPath(), "selrania-test-" + Guid.NewGuid().ToString("N") + ".log");
			PrincipalInfo.IsApplicationAdministrator = true;
			Log.SetLogPath(path);
			try
			{
				call.Run(context => TransferQueueWorker.ProcessNew(), "", "IsNLBNotStickySession", "True", "GroupFieldID", "-1", "CloseToDueDateDays", "1", "UseSQLRecompile", "False");

				string log = File.ReadAllText(path);
				Assert.Contains("SELECT TStamp FROM ABViews (NOLOCK) WHERE ViewID = 40", call.Db.Commands);
				// 5 is DashboardCall.UserID, the source user, not the creator (1) or the target
				// (8).
				Assert.Contains("Entering GetDataQuery, principalID: 5, delegateID: 5, viewID: 40", log);
				Assert.Contains("GridLogic.GetConn", log);
			}
			finally
			{
				// The log path is reset before the file is deleted, so no logging is left pointed
				// at it.
				Log.SetLogPath(null);
				File.Delete(path);
				PrincipalInfo.IsApplicationAdministrator = administrator;
				EntityBaseCache<ViewItem>.RemoveItem("View_" + DashboardCall.UserID + "_40");
				EntityBaseCache<TemplatesFields>.RemoveItem(DashboardCall.UserID + "_-1_-1");
				last.SetValue(null, lastBefore);
			}
		}

		[Fact]
		public void SaveNotificationsOptions_LeavesThePrimaryEmail()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };

			call.Run(context => AdminModal.UsersLogic.SaveNotificationsOptions(new List<long> { 7 },
				new NotificationOptions { EmailNotificationOptions = 3, DocumentsEmailNotificationOptions = 1, EmailAddress = "alerts@example.com" }), "");

			// EmailAddress is left out of the update, and the list {7} becomes IN (7).
			Assert.Equal("UPDATE ABPrincipals SET EmailNotificationOptions = 3, DocumentsEmailNotificationOptions = 1 WHERE PrincipalID IN (7)", Assert.Single(call.Db.Commands));
		}
	}
}
