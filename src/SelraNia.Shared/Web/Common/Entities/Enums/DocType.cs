namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocType
	{
		/// <summary>
		/// Doc is 0, and Request and Timesheet follow Presentation as 4 and 5.
		/// </summary>
		Doc,
		// An item's DocType is ABDocs.DocType, as DocTypeEnum codes it: the code reads 1 as task (ExcelReportLogic, PDFReportLogic).
		Task = 1,
		// No stored code is known for the names below; numbered after the stored codes (1 task, 2 meeting).
		Presentation = 3,
		Request,
		Timesheet,
	}
}
