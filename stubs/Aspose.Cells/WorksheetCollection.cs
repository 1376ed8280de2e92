// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
	public class WorksheetCollection : IEnumerable<Worksheet>
	{
		private readonly Workbook workbook;
		private readonly List<Worksheet> sheets = new List<Worksheet>();

		internal WorksheetCollection(Workbook workbook)
		{
			this.workbook = workbook;
			Names = new NameCollection(workbook);
		}

		public NameCollection Names { get; private set; }

		public Worksheet this[int index]
		{
			get { return Sync()[index]; }
		}

		// null when the workbook has no sheet of that name.
		public Worksheet this[string sheetName]
		{
			get { return Sync().FirstOrDefault(s => string.Equals(s.Name, sheetName, System.StringComparison.OrdinalIgnoreCase)); }
		}

		/// <summary>
		/// Set-only here; Aspose also lets it be read.
		/// </summary>
		public int ActiveSheetIndex
		{
			set
			{
				workbook.Book.SetActiveSheet(value);
				workbook.Book.SetSelectedTab(value);
			}
		}

		public Worksheet Add(string sheetName)
		{
			workbook.Book.CreateSheet(sheetName);
			return Sync().Last();
		}

		public void RemoveAt(string sheetName)
		{
			int index = workbook.Book.GetSheetIndex(sheetName);
			if (index >= 0)
			{
				workbook.Book.RemoveSheetAt(index);
				Sync();
			}
		}

		public int IndexOf(Worksheet sheet)
		{
			return Sync().IndexOf(sheet);
		}

		public IEnumerator<Worksheet> GetEnumerator()
		{
			return Sync().ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		// Keeps one Worksheet per NPOI sheet, in the workbook's order.
		private List<Worksheet> Sync()
		{
			List<Worksheet> current = new List<Worksheet>();
			for (int i = 0; i < workbook.Book.NumberOfSheets; i++)
			{
				ISheet sheet = workbook.Book.GetSheetAt(i);
				current.Add(sheets.FirstOrDefault(s => s.Sheet == sheet) ?? new Worksheet(workbook, sheet));
			}
			sheets.Clear();
			sheets.AddRange(current);
			return sheets;
		}
	}
}
