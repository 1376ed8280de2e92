using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// A view's Excel/Word export templates (AddExportTemplate, GetExportTemplates, DeleteExportTemplate): deleting one removes
	// its attachment and its link to the view.
	[Collection("Application")]
	public class ExportTemplateTests
	{
		[Fact]
		public void DeleteExportTemplate_RemovesTheAttachmentAndItsLinkToTheView()
		{
			DashboardCall call = new DashboardCall();

			// The two commands come in this order: the attachment goes before its link to the
			// view.
			string answer = call.Run(new DeleteExportTemplateHandler().HandleRequest, "Key=DeleteExportTemplate&DelegateID=5&ViewID=3&AttachID=12");

			Assert.Contains("true", answer.ToLowerInvariant());
			Assert.Equal(2, call.Db.Commands.Count);
			// Trim because the generated text may carry surrounding whitespace.
			Assert.Equal("DELETE FROM [ABAttachments] WHERE [AttachID] = 12", call.Db.Commands[0].Trim());
			Assert.Equal("DELETE FROM ABExportTemplates WHERE ViewID = 3 AND AttachID = 12", call.Db.Commands[1].Trim());
		}
	}
}
