/*
 * Runs the GetTemplateIDNames handler against a fake database and checks the one query it sends
 * and the JSON it builds from the returned rows.
 */
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The form designer and the client name templates by their IDs (GetTemplateIDNames, GetTemplateName, ...: TemplateModal).
	[Collection("Application")]
	public class TemplateTests
	{
		[Fact]
		public void GetTemplateIDNames_NamesTheAskedTemplates()
		{
			DashboardCall call = new DashboardCall();
			// Column names ID and Name match the aliases in the expected SELECT.
			call.Db.Answer(FakeDb.Rows("ID,Name", new object[] { 8, "Purchase order" }, new object[] { 9, "Complaint" }));

			string answer = call.Run(new GetTemplateIDNamesHandler().HandleRequest, "Key=GetTemplateIDNames&TemplateIDs=[8,9]");

			// Assert.Single also fails if a second command is sent.
			Assert.Equal("SELECT TemplateID AS ID, Name FROM ABTemplates WHERE TemplateID IN(8,9)", Assert.Single(call.Db.Commands));
			Assert.Contains("\"ID\":8,\"Name\":\"Purchase order\"", answer);
			Assert.Contains("\"ID\":9,\"Name\":\"Complaint\"", answer);
		}
	}
}
