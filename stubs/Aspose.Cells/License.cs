// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.IO;

namespace Aspose.Cells
{
	// Accepts the call; it unlocks nothing (the stand-in has no evaluation limits, and SelraNia's own licence is not touched).
	public class License
	{
		public void SetLicense(Stream stream)
		{
		}
	}
}
