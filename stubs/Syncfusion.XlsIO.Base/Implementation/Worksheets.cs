// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	internal class Worksheets : IWorksheets
	{
		private readonly Workbook workbook;
		private readonly List<Worksheet> sheets = new List<Worksheet>();

		public Worksheets(Workbook workbook)
		{
			this.workbook = workbook;
		}

		public IWorksheet this[int index]
		{
			get { return Sync()[index]; }
		}

		// null when there is no sheet of that name.
		public IWorksheet this[string sheetName]
		{
			get { return Sync().FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase)); }
		}

		public IEnumerator<IWorksheet> GetEnumerator()
		{
			return Sync().Cast<IWorksheet>().ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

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
