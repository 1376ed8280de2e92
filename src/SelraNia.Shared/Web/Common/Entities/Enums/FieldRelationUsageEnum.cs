namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// A field relation's Usage (an int); 3 is the response status field, as ExcelReportLogic compares it.
	public static class FieldRelationUsageEnum
	{
		public const int ResponseStatus = 3;
	}
}
