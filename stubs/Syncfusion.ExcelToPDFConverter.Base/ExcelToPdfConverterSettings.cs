// Stand-in for Syncfusion's ExcelToPdfConverter, which is not to be had here (paid licence): only the settings the code fills
// in (from ExcelReportLogic.InsertPDFPagesHeader/Footer, which nothing calls); no workbook is converted.
using Syncfusion.Pdf;

namespace Syncfusion.ExcelToPdfConverter
{
	public class ExcelToPdfConverterSettings
	{
		public PdfDocument TemplateDocument { get; } = new PdfDocument();
	}
}
