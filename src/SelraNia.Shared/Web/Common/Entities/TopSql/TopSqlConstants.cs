namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public static class TopSqlConstants
	{
		// A statistic's SeriesField of the form "View_<viewID>,..." series by views (ModifySolutionLogic reads it so).
		public const string SERIES_FIELD_VIEW_PREFIX = "View_";
	}
}
