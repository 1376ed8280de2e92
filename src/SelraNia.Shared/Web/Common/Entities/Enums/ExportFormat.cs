namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ExportFormat
	{
		Data,
		EXCEL,
		Excel,
		Excel2007,
		PDF,
		Pdf,
		PortableDocumentFormat,
		XLS,
		Xlsx,
	}
}
