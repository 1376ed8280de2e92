/*
 * Exercises the admin console's external-form handlers against FakeDb, checking both the SQL they
 * send and the JSON they answer.
 */
using SelraNia.Server.HttpHandlers.AdminConsole;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The admin console's public forms (GetExternalForms, SaveExternalForm, SetActiveExternalForm): an administrator lists the
	// forms, each with its header's name and its public link, and turns a form on or off.
	[Collection("Application")]
	public class ExternalFormsTests
	{
		[Fact]
		public void GetExternalForms_GivesEachFormWithItsHeaderAndLink()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			call.Db.Answer(FakeDb.Rows("FormID,Name,TemplateID,Active,Fields,CreatedBy,HeaderID", new object[] { 4, "Request", 8, true, "1,2", 1, 30 }));
			// The second answer serves the lookup of header attachments by the HeaderID values the
			// forms carried, here 30.
			call.Db.Answer(FakeDb.Rows("ID,Name", new object[] { 30, "logo.png" }));

			// The extra pair sets WebUrl, the base from which each form's Link is built with its
			// FormID appended.
			string answer = call.Run(new GetExternalFormsHandler().HandleRequest, "Key=GetExternalForms", "WebUrl", "http://server/AB");

			Assert.EndsWith("FROM [ABExternalForm] ", call.Db.Commands[0]);
			Assert.Equal("SELECT AttachID AS ID, Name FROM ABAttachments WHERE AttachID IN(30)", call.Db.Commands[1]);
			// The stored Fields string "1,2" is split into a JSON array of strings.
			Assert.Contains("\"Fields\":[\"1\",\"2\"]", answer);
			Assert.Contains("\"Header\":{\"FormID\":0,\"ID\":30,\"Name\":\"logo.png\"", answer);
			Assert.Contains("\"Link\":\"http://server/AB/DashBoard/ExternalForms/?FormID=4\"", answer);
		}

		[Fact]
		public void SetActiveExternalForm_StoresTheFormsNewState()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			// The handler reads the form first (Active false) and then updates it, so the first
			// answer must supply the existing row.
			call.Db.Answer(FakeDb.Rows("FormID,Name,TemplateID,Active,Fields", new object[] { 4, "Request", 8, false, "1,2" }));

			call.Run(new SetActiveExternalFormHandler().HandleRequest, "Key=SetActiveExternalForm&FormID=4&IsActive=true");

			Assert.Contains("WHERE [FormID] = 4", call.Db.Commands[0]);
			Assert.StartsWith("UPDATE", call.Db.Commands[1]);
			Assert.Contains("[Active] = 1", call.Db.Commands[1]);
			Assert.EndsWith("WHERE [FormID] = 4", call.Db.Commands[1]);
		}
	}
}
