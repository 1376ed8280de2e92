using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Views (GetAllViews, SaveView, SaveViewWidth, ...): a user's column widths of a view are stored in ABViewWidth in place
	// of his old ones and set on the loaded view.
	[Collection("Application")]
	public class ViewsTests
	{
		[Fact]
		public void SaveViewWidth_ReplacesTheUsersWidths_AndSetsThemOnTheView()
		{
			DashboardCall call = new DashboardCall();
			// The loaded view is cached under View_ with the principal and then the view, here 5
			// and 3, and the handler sets the widths on that entry.
			EntityBaseCache<ViewItem>.SaveItem("View_5_3", new ViewItem { ViewID = 3, Columns = new List<ColumnItem> { new ColumnItem(11, "Price") { Type = ColumnEnum.ColumnField } } });
			string widths = "[{\"FieldID\":11,\"Name\":\"Price\",\"Type\":\"ColumnField\",\"Width\":120}]";

			string answer = call.Run(DashboardCall.Handler("SaveViewWidth"), "Key=SaveViewWidth&ViewID=3&PrincipalID=5&widthJSON=" + widths);
			// Removed at once, so the cached view does not reach other tests.
			EntityBaseCache<ViewItem>.RemoveItem("View_5_3");

			// The delete comes before the insert, so the user's old widths are replaced rather
			// than added to.
			Assert.Equal("DELETE  FROM [ABViewWidth] WHERE (ViewID = 3 AND PrincipalID = 5)", call.Db.Commands[0]);
			Assert.Equal("INSERT INTO [ABViewWidth] ([PrincipalID],[ViewID],[widthJSON]) VALUES (5,3," + widths + ")", call.Db.Commands[1]);
			// The answer is the cached view with its width set, where ToOpenItem shows its default
			// and Width appears as a double.
			Assert.Contains("\"FieldID\":11,\"Name\":\"Price\",\"ToOpenItem\":false,\"Type\":\"ColumnField\",\"Width\":120.0", answer);
		}
	}
}
