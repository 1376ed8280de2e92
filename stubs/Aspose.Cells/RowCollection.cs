// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
namespace Aspose.Cells
{
	public class RowCollection
	{
		private readonly Worksheet worksheet;
		private readonly System.Collections.Generic.Dictionary<int, Row> rows = new System.Collections.Generic.Dictionary<int, Row>();

		internal RowCollection(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		public Row this[int index]
		{
			get
			{
				Row row;
				if (!rows.TryGetValue(index, out row))
				{
					row = new Row(worksheet, index);
					rows[index] = row;
				}
				return row;
			}
		}
	}
}
