using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Web;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.HttpHandlers.AdminConsole;
using SelraNia.Server.Utilities.DirectoryTools;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Syncfusion.XlsIO;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The admin console's jobs (B4-B8, B12). Most handlers begin with SecurityHelper.RestrictAccessToAllAdministrators, which
	// needs a verified licence that can't be had here: those tests begin behind it, with the logic the handler calls next.
	[Collection("Application")]
	public class AdminConsoleTests
	{
		// B4: SaveUserOrGroupHandler saves the edited user through UsersLogic.SaveUserOrGroup.
		[Fact]
		public void SaveUserOrGroup_WritesTheUsersPrincipalUserAndEmailRows()
		{
			DashboardCall call = new DashboardCall { AdminLicence = true };
			FullPrincipal user = new FullPrincipal { PrincipalID = 7, PrincipalName = "Bob", LoginName = "bob", Email = "bob@example.com", Role = "User", SubDomainID = -1, Department = "Sales", JobTitle = "Clerk", IsWeb = true };
			user.Emails.AddRange(new[] { "robert@example.com", "bob@example.com" });
			call.Db.Answer(FakeDb.Rows("PrincipalID"));

			call.Run(context => AdminModal.UsersLogic.SaveUserOrGroup(user), "Key=SaveUserOrGroup");

			Assert.Equal("UPDATE ABPrincipals SET PrincipalName = Bob, LoginName = bob, PrimaryEmail = bob@example.com, Authentication = 2 WHERE PrincipalID = 7", call.Db.Commands[0]);
			Assert.StartsWith("UPDATE ABUsers SET Department = Sales, JobTitle = Clerk, SubDomainID = NULLIF(NULLIF(-1, -1), 1), IsExternal = 0, IsVirtual = 0,", call.Db.Commands[1]);
			Assert.Equal(new[] {
				"DELETE FROM ABEmails WHERE PrincipalID = 7",
				"INSERT INTO ABEmails (PrincipalID, Email, IsPrimary) VALUES (7, bob@example.com, 1)",
				"INSERT INTO ABEmails (PrincipalID, Email, IsPrimary) VALUES (7, robert@example.com, 0)"
			}, call.Db.Commands.GetRange(2, 3));
		}

		// B5: the AD sync (SyncAllUsersOrGroupsAD, SyncUserOrGroupAD) saves each user as Active Directory gives it over the
		// principal of its login or e-mails; the directory itself can't be had here, its object is made as DirectorySeeker reads it.
		[Fact]
		public void AdUser_IsSavedOverThePrincipalOfItsLoginOrEmails()
		{
			DashboardCall call = new DashboardCall { AdminLicence = true };
			call.Db.Answer(FakeDb.Rows("PrincipalID", new object[] { 7 }));
			call.Db.Answer(FakeDb.Rows("SubDomainID", new object[] { 3L }));
			DirectoryObject ad = new DirectoryObject { LoginName = "CORP\\bob", DisplayName = "Bob Smith", EmailAddress = "bob@example.com", Department = "Sales", Title = "Clerk", Enabled = true, SmtpAddresses = new List<string> { "bob.smith@example.com" } };

			call.Run(context => AdminModal.UsersLogic.CreateUserOrGroup(ad.GetUser(), true, false), "Key=SyncAllUsersOrGroupsAD");

			Assert.EndsWith("AND (P.LoginName = CORP\\bob OR P.PrincipalID IN (SELECT PrincipalID FROM ABEmails WHERE Email IN (bob@example.com,bob.smith@example.com)))", call.Db.Commands[0]);
			Assert.Equal("UPDATE ABPrincipals SET PrincipalName = Bob Smith, LoginName = CORP\\bob, PrimaryEmail = bob@example.com WHERE PrincipalID = 7", call.Db.Commands[2]);
			Assert.Equal("UPDATE ABUsers SET Department = Sales, JobTitle = Clerk, SubDomainID = NULLIF(NULLIF(3, -1), 1), UserType = CASE WHEN 0 = 0 THEN UserType ELSE 0 END WHERE PrincipalID = 7", call.Db.Commands[3]);
			Assert.Equal(new[] {
				"DELETE FROM ABEmails WHERE PrincipalID = 7",
				"INSERT INTO ABEmails (PrincipalID, Email, IsPrimary) VALUES (7, bob@example.com, 1)",
				"INSERT INTO ABEmails (PrincipalID, Email, IsPrimary) VALUES (7, bob.smith@example.com, 0)"
			}, call.Db.Commands.GetRange(4, 3));
		}

		// B6: TransferUserHendler queues the transfer as it builds it from its request (here TransferType=ByIDs&DocIDs=11,12) for the
		// jobs host's worker.
		[Fact]
		public void TransferUser_QueuesTheTransferWithItsTypeAndItems()
		{
			DashboardCall call = new DashboardCall();
			ABTransferQueue row = new ABTransferQueue { CreatedOn = new DateTime(2024, 5, 1), ModifiedOn = new DateTime(2024, 5, 1), CreatedBy = 5, SourceUser = 7, TargetUser = 8, MoveReminders = true, Status = (long)TransferStatusEnum.New, TransferType = (long)TransferTypeEnum.ByIDs, ExtraInfo = "11,12" };

			call.Run(context => AdminModal.UsersLogic.AddToTransferQueue(row), "Key=TransferUser");

			string insert = Assert.Single(call.Db.Commands);
			Assert.StartsWith("INSERT INTO ABTransferQueue (CreatedOn, ModifiedOn, CreatedBy, SourceUser, TargetUser, MoveReminders, AddActivity, CreateFolder, MoveDelegates, IsDelayed, Status, TransferType, ExtraInfo)", insert);
			Assert.EndsWith("VALUES (05/01/2024 00:00:00, 05/01/2024 00:00:00, 5, 7, 8, 1, 0, 0, 0, 0, " + (long)TransferStatusEnum.New + ", " + (long)TransferTypeEnum.ByIDs + ", 11,12)", insert);
		}

		// B7: ImportUsersHandler hands the uploaded file to ImportLogic.Import: a managers file (manager, employee by e-mail) replaces
		// the hierarchy through ABManagerEmployeeImport and ImportManagerEmployee.
		[Fact]
		public void ImportUsers_OfAManagersFile_ImportsItsRows()
		{
			DashboardCall call = new DashboardCall { AdminLicence = true };
			MemoryStream file = new MemoryStream();
			using (ExcelEngine engine = new ExcelEngine())
			{
				IWorkbook book = engine.Excel.Workbooks.Create(1);
				book.Version = ExcelVersion.Excel97to2003;
				book.Worksheets[0].Range[1, 1].Text = "Manager";
				book.Worksheets[0].Range[1, 2].Text = "Employee";
				book.Worksheets[0].Range[2, 1].Text = "boss@example.com";
				book.Worksheets[0].Range[2, 2].Text = "bob@example.com";
				book.SaveAs(file, ExcelSaveType.SaveAsXLS);
			}
			HttpPostedFile posted = (HttpPostedFile)Activator.CreateInstance(typeof(HttpPostedFile), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { "Hierarchy.xls", "application/vnd.ms-excel", file, 0L, file.Length }, null);
			string result = null, log = null;
			call.Run(context => result = AdminModal.ImportLogic.Import(ImportUserTypeEnum.ManagerEmployee, posted, true, 1, out log), "Key=ImportUsers&ImportType=ManagerEmployee");

			Assert.Equal("", result);
			Assert.Equal("TRUNCATE TABLE ABManagerEmployeeImport", call.Db.Commands[1]);
			Assert.StartsWith("INSERT INTO [ABManagerEmployeeImport] (", call.Db.Commands[2]);
			Assert.Contains("boss@example.com", call.Db.Commands[2]);
			Assert.Contains("bob@example.com", call.Db.Commands[2]);
			Assert.Equal("EXEC ImportManagerEmployee", call.Db.Commands[3]);
		}

		// B7: ImportUsers and ExportUsers are for the console's administrators: a user who is none is refused before his
		// file is read or a row written (here the licence, which can't be verified, refuses too).
		[Fact]
		public void ImportAndExportUsers_RefuseAUserWhoIsNoAdministrator()
		{
			DashboardCall call = new DashboardCall { AdminLicence = true };

			Assert.Throws<SecurityException>(() => call.Run(new ImportUsersHandler().HandleRequest, "Key=ImportUsers&ImportType=ManagerEmployee"));
			Assert.Throws<SecurityException>(() => call.Run(new ExportUsersHandler().HandleRequest, "Key=ExportUsers&ImportType=ExternalUsers"));
			Assert.Empty(call.Db.Commands);
		}

		// B8: ExportSolutions (for an administrator, no licence check) reads each table of the solutions' entities and answers them zipped.
		[Fact]
		public void ExportSolutions_AnswersTheSolutionsZip()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			call.Db.Answer(FakeDb.Rows("SolutionID,Name,Active", new object[] { 3, "HR", "True" }));
			string answer = call.Run(new ExportSolutionsHandler().HandleRequest, "Key=ExportSolutions&SolutionIDs=[3]", FieldSettings());

			Assert.Equal("SELECT * FROM ABSolutions WHERE SolutionID IN (3)", call.Db.Commands[0]);
			Assert.Equal("SELECT * FROM ABStages WHERE SolutionID IN (3)", call.Db.Commands[1]);
			Assert.Equal("application/x-zip-compressed", call.Context.Response.ContentType);
		}

		// ImportSolutions gives a template field's formula the new IDs of its fields: each reference once, whole IDs only,
		// and keeps the brackets that follow a COUNT.
		[Fact]
		public void ImportSolutions_MapsEachFieldOfAFormulaOnce()
		{
			MethodInfo updateFormula = typeof(SolutionsLogic).GetMethod("UpdateFieldsFormula", BindingFlags.NonPublic | BindingFlags.Instance);
			Dictionary<long, long> fieldsDic = new Dictionary<long, long> { { 1, 12 }, { 12, 30 } };

			string formula = (string)updateFormula.Invoke(AdminModal.SolutionsLogic, new object[] { new ABTemplateField { FieldID = 20, TemplateID = 4, Formula = "[AB_1]+[AB_12]*2" }, fieldsDic });
			string count = (string)updateFormula.Invoke(AdminModal.SolutionsLogic, new object[] { new ABTemplateField { FieldID = 20, TemplateID = 4, Formula = "COUNT(1) * (2+3) + 4" }, fieldsDic });

			Assert.Equal("[AB_12]+[AB_30]*2", formula);
			Assert.Equal("COUNT(12) * (2+3) + 4", count);
		}

		// the system fields' settings ExportSolutions exports
		private static string[] FieldSettings()
		{
			List<string> settings = new List<string>();
			foreach (string name in "ActualWorkDuration,FutureRecipients,Group,LastCompletionDate,Location,MeetingDate,RecurrenceConcurrency,RecurrenceDate,RecurrenceDuration,Recurrence,RecurrenceInterval,RecurrenceTime".Split(','))
			{
				settings.Add(name + "FieldID");
				settings.Add("-1");
			}
			return settings.ToArray();
		}

		// B12: GetUsageReport makes the workbook of the usage procedure's rows and keeps it for its download by Guid.
		[Fact]
		public void GetUsageReport_MakesTheReportAndKeepsItForItsDownload()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			// NPOI's xlsx types start outside the call: under a context made here, Mono's System.Web can't give their XML settings
			new ExcelEngine().Excel.Workbooks.Create(1);
			call.Db.Answer(FakeDb.Rows("Year,Month,Meetings,Tasks,Activities", new object[] { "2024", "5", "2", "7", "11" }));
			string answer = call.Run(new GetUsageReportHandler().HandleRequest, "Key=GetUsageReport&Format=Excel2007&UsageReportProperties=" + Uri.EscapeDataString("{\"ReportType\":2,\"FromDate\":\"2024-05-01T00:00:00\",\"ToDate\":\"2024-05-31T00:00:00\",\"Department\":\"Sales\"}"), "WebUrl", "http://server/AB", "WebUrlCustom", "");
			// the report kept for its download, taken out again
			var reports = (Dictionary<Guid, MemoryStream>)typeof(GetUsageReportHandler).GetField("UsageReportFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Guid guid = new Guid(answer.Substring(answer.IndexOf("\"Guid\":\"", StringComparison.Ordinal) + 8, 36));
			MemoryStream report = reports[guid];
			reports.Remove(guid);

			Assert.Equal("EXEC [dbo].[UsageSystemOverall] 05/01/2024 00:00:00, 05/31/2024 00:00:00, Sales, ", Assert.Single(call.Db.Commands));
			Assert.EndsWith("\"Format\":\"" + ExportFormat.Excel2007 + "\",\"ReportName\":\"SystemOverall\"}", answer);
			Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(report.ToArray(), 0, 2));
		}

		// B12: the usage report is the administrator's: a user who is none, where the licence counts more than three users,
		// is refused before it is made.
		[Fact]
		public void GetUsageReport_RefusesAUserWhoIsNoAdministrator()
		{
			DashboardCall call = new DashboardCall { AdminLicence = true };

			SecurityException refused = Assert.Throws<SecurityException>(() => call.Run(context =>
			{
				AdminModal.LicenseLogic.License.Roles.Add(new RoleLicense { Name = "User", ExistingCount = 10 });
				new GetUsageReportHandler().HandleRequest(context);
			}, "Key=GetUsageReport&Format=Excel2007&UsageReportProperties=" + Uri.EscapeDataString("{\"ReportType\":2,\"FromDate\":\"2024-05-01T00:00:00\",\"ToDate\":\"2024-05-31T00:00:00\",\"Department\":\"Sales\"}")));

			Assert.Equal("Not Administrator", refused.Message);
			Assert.Empty(call.Db.Commands);
		}
	}
}
