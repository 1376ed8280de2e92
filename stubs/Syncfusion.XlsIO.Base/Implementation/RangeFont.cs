// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
namespace Syncfusion.XlsIO.Implementation
{
	// The font of a range's cells: reading gives the top left cell's, setting changes every cell's.
	internal class RangeFont : IFont
	{
		private readonly Range range;

		public RangeFont(Range range)
		{
			this.range = range;
		}

		public bool Bold
		{
			get { return range.Read().Bold; }
			set { range.Edit(f => f.Bold = value); }
		}

		public double Size
		{
			get { return range.Read().Size; }
			set { range.Edit(f => f.Size = value); }
		}

		public ExcelKnownColors Color
		{
			set { range.Edit(f => f.FontColor = KnownColors.ToColor(value)); }
		}

		public System.Drawing.Color RGBColor
		{
			get { return range.Read().FontColor ?? System.Drawing.Color.Black; }
			set { range.Edit(f => f.FontColor = value); }
		}

		public ExcelUnderline Underline
		{
			get { return range.Read().Underline; }
			set { range.Edit(f => f.Underline = value); }
		}
	}
}
