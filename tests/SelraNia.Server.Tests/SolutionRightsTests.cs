using Xunit;

namespace SelraNia.Server.Tests
{
	// Solutions (workspaces) and their rights (GetSolutionRights, SaveSolutionRights, ...): who has which access to the
	// asked solutions, as DASHGetSolutionRights gives it.
	[Collection("Application")]
	public class SolutionRightsTests
	{
		[Fact]
		public void GetSolutionRights_GivesTheRightsOfTheAskedSolutions()
		{
			DashboardCall call = new DashboardCall();
			call.Db.Answer(FakeDb.Rows("SolutionID,PrincipalID,AccessRight", new object[] { 3, 9, 2 }, new object[] { 4, 9, 1 }));

			string answer = call.Run(DashboardCall.Handler("GetSolutionRights"), "Key=GetSolutionRights&SolutionIds=[3,4]&AccessRight=2");

			// The SolutionIds array becomes a comma list in the procedure's first argument, and
			// AccessRight follows it.
			Assert.Equal("EXEC [dbo].[DASHGetSolutionRights] 3,4, 2", Assert.Single(call.Db.Commands).Trim());
			// The answer's keys come in alphabetical order, not in the row's column order.
			Assert.Equal("[{\"AccessRight\":2,\"PrincipalID\":9,\"SolutionID\":3},{\"AccessRight\":1,\"PrincipalID\":9,\"SolutionID\":4}]", answer);
		}
	}
}
