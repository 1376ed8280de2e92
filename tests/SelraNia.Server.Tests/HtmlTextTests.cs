using SelraNia.Server.Data.Dashboard;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Calculated fields and item descriptions take the text of rich HTML through HtmlHelperAspose (the document library).
	public class HtmlTextTests
	{
		[Fact]
		public void HtmlStripTags_KeepsTheTextAndItsPercentSigns()
		{
			string text = HtmlHelperAspose.HtmlStripTags("<p>Done 50% <b>of</b> it</p><div>Next</div>");
			Assert.Equal("Done 50% of it\r\nNext", text.TrimEnd());
		}
	}
}
