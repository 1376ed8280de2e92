/*
 * Posts an attachment as JSON to DownloadBase64AttachmentHandler and takes the GUID from its
 * answer. It then sends a second request to the same handler with only that GUID and checks the
 * content type the response gets.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// DownloadBase64Attachment: the client posts a file it holds (JSON, base64), gets a GUID, then downloads the file by it.
	[Collection("Application")]
	public class AttachmentDownloadTests
	{
		/// <summary>
		/// A bare HttpContext with no DashboardCall around it. The handler's output goes into the
		/// given writer, where the test reads it back.
		/// </summary>
		private static HttpContext Request(string query, TextWriter output)
		{
			return new HttpContext(new HttpRequest("DataHandler.ashx", "http://server/DataHandler/DataHandler.ashx", query), new HttpResponse(output));
		}

		[Fact]
		public void PostedFile_IsServedBackByItsGuidWithItsType()
		{
			string attachment = JSONHelper.ToJSONReadOnly(new Attachment { Name = "budget.pdf", BinaryData = new byte[] { 37, 80, 68, 70 } });
			StringWriter posted = new StringWriter();
			new DownloadBase64AttachmentHandler().HandleRequest(Request("Key=DownloadBase64Attachment&Attachment=" + HttpUtility.UrlEncode(attachment), posted));
			// Group 1 holds the 36-character GUID. An empty value means the answer gave none,
			// which the next assert catches.
			string guid = Regex.Match(posted.ToString(), "\"GUID\":\"([0-9a-f-]{36})\"").Groups[1].Value;
			Assert.NotEmpty(guid);

			HttpContext download = Request("Key=DownloadBase64Attachment&GUID=" + guid, new StringWriter());
			new DownloadBase64AttachmentHandler().HandleRequest(download);

			Assert.Equal("application/pdf", download.Response.ContentType);
		}
	}
}
