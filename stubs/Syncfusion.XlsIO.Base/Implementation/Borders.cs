// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	// The borders of a range: an edge of the range (EdgeTop is the top of the first row, InsideHorizontal the lines between its
	// rows), or, for a style's borders, the same edge of every cell.
	internal class Borders : IBorders
	{
		private static readonly ExcelBordersIndex[] Edges = { ExcelBordersIndex.EdgeTop, ExcelBordersIndex.EdgeBottom, ExcelBordersIndex.EdgeLeft, ExcelBordersIndex.EdgeRight };

		private readonly Range range;
		private readonly bool perCell;

		public Borders(Range range, bool perCell)
		{
			this.range = range;
			this.perCell = perCell;
		}

		public IBorder this[ExcelBordersIndex index]
		{
			get { return new Border(this, index); }
		}

		public ExcelKnownColors Color
		{
			set { SetColor(Edges, KnownColors.ToColor(value)); }
		}

		// color null keeps each edge's colour (black for a new one).
		internal void SetEdges(IEnumerable<ExcelBordersIndex> indexes, ExcelLineStyle style, System.Drawing.Color? color)
		{
			foreach (ExcelBordersIndex index in indexes)
			{
				Apply(index, (format, edge) =>
				{
					KeyValuePair<ExcelLineStyle, System.Drawing.Color> old;
					System.Drawing.Color keep = format.Borders.TryGetValue(edge, out old) ? old.Value : System.Drawing.Color.Black;
					format.Borders[edge] = new KeyValuePair<ExcelLineStyle, System.Drawing.Color>(style, color ?? keep);
				});
			}
		}

		internal void SetColor(IEnumerable<ExcelBordersIndex> indexes, System.Drawing.Color color)
		{
			foreach (ExcelBordersIndex index in indexes)
			{
				Apply(index, (format, edge) =>
				{
					KeyValuePair<ExcelLineStyle, System.Drawing.Color> old;
					ExcelLineStyle keep = format.Borders.TryGetValue(edge, out old) ? old.Key : ExcelLineStyle.None;
					format.Borders[edge] = new KeyValuePair<ExcelLineStyle, System.Drawing.Color>(keep, color);
				});
			}
		}

		// Changes, for the cells that the index concerns, the cell edge it means.
		private void Apply(ExcelBordersIndex index, System.Action<CellFormat, ExcelBordersIndex> change)
		{
			if (perCell)
			{
				range.Edit(f => change(f, index));
				return;
			}
			switch (index)
			{
				case ExcelBordersIndex.EdgeTop:
					Sub(range.Row, range.Column, range.Row, range.LastColumn).Edit(f => change(f, ExcelBordersIndex.EdgeTop));
					break;
				case ExcelBordersIndex.EdgeBottom:
					Sub(range.LastRow, range.Column, range.LastRow, range.LastColumn).Edit(f => change(f, ExcelBordersIndex.EdgeBottom));
					break;
				case ExcelBordersIndex.EdgeLeft:
					Sub(range.Row, range.Column, range.LastRow, range.Column).Edit(f => change(f, ExcelBordersIndex.EdgeLeft));
					break;
				case ExcelBordersIndex.EdgeRight:
					Sub(range.Row, range.LastColumn, range.LastRow, range.LastColumn).Edit(f => change(f, ExcelBordersIndex.EdgeRight));
					break;
				case ExcelBordersIndex.InsideHorizontal:
					if (range.LastRow > range.Row)
					{
						Sub(range.Row + 1, range.Column, range.LastRow, range.LastColumn).Edit(f => change(f, ExcelBordersIndex.EdgeTop));
					}
					break;
				case ExcelBordersIndex.InsideVertical:
					if (range.LastColumn > range.Column)
					{
						Sub(range.Row, range.Column + 1, range.LastRow, range.LastColumn).Edit(f => change(f, ExcelBordersIndex.EdgeLeft));
					}
					break;
			}
		}

		private Range Sub(int row, int column, int lastRow, int lastColumn)
		{
			return new Range(range.Sheet, row, column, lastRow, lastColumn);
		}
	}
}
