/*
 * Runs one fragment through SanitizeHtml, then checks that each script path in it is gone while
 * the text, markup, data image and inline style around them remain.
 */
using SelraNia.Shared.Web.Common.Helpers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// GetAttachmentHtml shows mail bodies and text attachments (FilesModal) only after HtmlSanitizer.SanitizeHtml.
	public class HtmlSanitizerTests
	{
		[Fact]
		public void ScriptsAndScriptUrlsAreDropped_TheContentStays()
		{
			// Every script path here carries the word steal: an element, an onerror handler, a
			// scheme split by an encoded tab, a CSS expression and a commented element.
			string html = "<div style=\"color:red\"><b>Budget</b> 2026<script>steal()</script>"
				+ "<img src=\"data:image/png;base64,AAAA\" onerror=\"steal()\">"
				+ "<a href=\"java&#x09;script:steal()\">link</a><iframe src=\"http://x\"></iframe>"
				+ "<p style=\"width:expression(steal())\">text</p><!-- <script>steal()</script> --></div>";

			string safe = HtmlSanitizer.SanitizeHtml(html);

			Assert.DoesNotContain("steal", safe);
			Assert.DoesNotContain("iframe", safe);
			Assert.Contains("<b>Budget</b> 2026", safe);
			Assert.Contains("src=\"data:image/png;base64,AAAA\"", safe);
			Assert.Contains("style=\"color:red\"", safe);
			Assert.Contains(">link</a>", safe);
			Assert.Contains(">text</p>", safe);
		}
	}
}
