// Stand-in for Syncfusion's ExcelToPdfConverter, which is not to be had here (paid licence): only the settings the code fills
// in are kept; no workbook is converted.
using Syncfusion.Pdf;

namespace Syncfusion.ExcelToPdfConverter
{
	public class ExcelToPdfConverterSettings
	{
		public ExcelToPdfConverterSettings()
		{
			TemplateDocument = new PdfDocument();
		}

		// Its Template's Top and Bottom are drawn on every page.
		public PdfDocument TemplateDocument { get; set; }
	}
}
