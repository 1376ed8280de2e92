// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	// The format of a range: reading gives the top left cell's, setting changes every cell's.
	internal class RangeStyle : IStyle
	{
		public RangeStyle(Range range)
		{
			Range = range;
		}

		internal Range Range { get; private set; }

		public IFont Font
		{
			get { return new RangeFont(Range); }
		}

		public IBorders Borders
		{
			get { return new Borders(Range, true); }
		}

		public ExcelHAlign HorizontalAlignment
		{
			set { Range.Edit(f => f.Horizontal = ToNpoi(value)); }
		}

		public ExcelVAlign VerticalAlignment
		{
			set { Range.Edit(f => f.Vertical = ToNpoi(value)); }
		}

		// The fill colour.
		public System.Drawing.Color Color
		{
			set { Range.Edit(f => f.Fill = value.IsEmpty ? (System.Drawing.Color?)null : value); }
		}

		public string NumberFormat
		{
			set { Range.Edit(f => f.NumberFormat = value); }
		}

		// Kept with the format; the file is written with the sheet's direction.
		public ExcelReadingOrderType ReadingOrder
		{
			set { Range.Edit(f => f.ReadingOrder = value); }
		}

		internal static HorizontalAlignment ToNpoi(ExcelHAlign alignment)
		{
			switch (alignment)
			{
				case ExcelHAlign.HAlignLeft:
					return NPOI.SS.UserModel.HorizontalAlignment.Left;
				case ExcelHAlign.HAlignCenter:
					return NPOI.SS.UserModel.HorizontalAlignment.Center;
				case ExcelHAlign.HAlignRight:
					return NPOI.SS.UserModel.HorizontalAlignment.Right;
				default:
					return NPOI.SS.UserModel.HorizontalAlignment.General;
			}
		}

		internal static VerticalAlignment ToNpoi(ExcelVAlign alignment)
		{
			switch (alignment)
			{
				case ExcelVAlign.VAlignTop:
					return NPOI.SS.UserModel.VerticalAlignment.Top;
				default:
					return NPOI.SS.UserModel.VerticalAlignment.Bottom;
			}
		}
	}
}
