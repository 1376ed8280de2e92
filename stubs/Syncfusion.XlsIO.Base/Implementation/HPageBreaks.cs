// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
namespace Syncfusion.XlsIO.Implementation
{
	internal class HPageBreaks : IHPageBreaks
	{
		private readonly Worksheet worksheet;

		public HPageBreaks(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		// A break above the location's row.
		public void Add(IRange location)
		{
			if (location.Row > 1)
			{
				worksheet.Sheet.SetRowBreak(location.Row - 2);
			}
		}
	}
}
