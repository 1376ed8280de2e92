/*
 * Checks that GetDotTemplates, called as an administrator, runs a single query filtered on
 * AttachType 6 and answers each row as JSON.
 */
using SelraNia.Server.HttpHandlers.AdminConsole;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The admin console's template page lists each template's Word (.dot) attachments (GetDotTemplates, AttachType 6).
	[Collection("Application")]
	public class DotTemplatesTests
	{
		[Fact]
		public void GetDotTemplates_ListsEachTemplatesWordAttachments()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			call.Db.Answer(FakeDb.Rows("TemplateID,TemplateName,AttachID,AttachName", new object[] { 8, "Purchase order", 30, "order.dot" }));

			string answer = call.Run(new GetDotTemplatesHandler().HandleRequest, "Key=GetDotTemplates");

			// Assert.Single fails if the handler sends any second command, so template and
			// attachment names must both come from that one joined row.
			Assert.Contains("WHERE A.AttachType = 6", Assert.Single(call.Db.Commands));
			Assert.Contains("\"AttachID\":30,\"AttachName\":\"order.dot\",\"TemplateID\":8,\"TemplateName\":\"Purchase order\"", answer);
		}
	}
}
