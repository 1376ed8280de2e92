// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using NPOI.SS.Util;

namespace Syncfusion.XlsIO.Implementation
{
	internal class Name : IName
	{
		private readonly Workbook workbook;
		private readonly NPOI.SS.UserModel.IName name;

		public Name(Workbook workbook, NPOI.SS.UserModel.IName name)
		{
			this.workbook = workbook;
			this.name = name;
		}

		public IRange RefersToRange
		{
			get
			{
				AreaReference area = new AreaReference(name.RefersToFormula, workbook.Book.SpreadsheetVersion);
				IWorksheet sheet = workbook.Worksheets[area.FirstCell.SheetName];
				CellReference last = area.LastCell;
				return sheet == null ? null : sheet[area.FirstCell.Row + 1, area.FirstCell.Col + 1, last.Row + 1, last.Col + 1];
			}
			set { name.RefersToFormula = value.AddressGlobal; }
		}
	}
}
