namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ExportFormat
	{
		// One value for each format's spellings: each writer saves for one spelling, and its callers pass another.
		// The PDF value must print "PDF" (ScheduledReportJob stores Format.ToString() and reloads it by == "PDF").
		Data = 0,
		EXCEL = 0,
		Excel = 0,
		Excel2007 = 0,
		PDF = 1,
		Pdf = 1,
		PortableDocumentFormat = 1,
		XLS = 0,
		Xlsx = 0,
	}
}
