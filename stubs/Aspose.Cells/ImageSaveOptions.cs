// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using Aspose.Cells.Rendering;

namespace Aspose.Cells
{
	public class ImageSaveOptions : SaveOptions
	{
		public ImageSaveOptions(SaveFormat saveFormat)
			: base(saveFormat)
		{
			ImageOrPrintOptions = new ImageOrPrintOptions();
		}

		public ImageOrPrintOptions ImageOrPrintOptions { get; private set; }
	}
}
