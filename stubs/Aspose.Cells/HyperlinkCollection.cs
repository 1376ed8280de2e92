// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System;
using System.Collections.Generic;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Aspose.Cells
{
	public class HyperlinkCollection
	{
		private readonly Worksheet worksheet;
		private readonly List<CellReference> cells = new List<CellReference>();

		internal HyperlinkCollection(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		public int Count
		{
			get { return cells.Count; }
		}

		// A link on the start cell, showing textToDisplay. An address that starts with '#' (or names a sheet and cell) links
		// inside the workbook.
		public int Add(string startCellName, string endCellName, string address, string textToDisplay, string screenTip)
		{
			CellReference reference = new CellReference(startCellName);
			ICell cell = worksheet.Cells.GetOrCreateCell(reference.Row, reference.Col);
			if (textToDisplay != null)
			{
				cell.SetCellValue(textToDisplay);
			}
			string target = address ?? "";
			bool inside = target.StartsWith("#") || (target.Contains("!") && !target.Contains("://"));
			IHyperlink link = worksheet.Workbook.Book.GetCreationHelper().CreateHyperlink(inside ? HyperlinkType.Document : HyperlinkType.Url);
			try
			{
				link.Address = inside ? target.TrimStart('#') : target;
				if (!string.IsNullOrEmpty(screenTip))
				{
					link.Label = screenTip;
				}
				cell.Hyperlink = link;
			}
			catch (ArgumentException)
			{
				// Not a valid URI for the file format: the text stays, without a link.
			}
			cells.Add(reference);
			return cells.Count - 1;
		}

		public void RemoveAt(int index)
		{
			CellReference reference = cells[index];
			cells.RemoveAt(index);
			IRow row = worksheet.Sheet.GetRow(reference.Row);
			ICell cell = row != null ? row.GetCell(reference.Col) : null;
			if (cell != null)
			{
				cell.RemoveHyperlink();
			}
		}
	}
}
