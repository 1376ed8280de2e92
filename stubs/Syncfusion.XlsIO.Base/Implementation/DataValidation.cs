// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	// The validation of one range; written into the sheet when the workbook is saved.
	internal class DataValidation : IDataValidation
	{
		private string[] listOfValues;

		public DataValidation(int row, int column, int lastRow, int lastColumn)
		{
			Row = row;
			Column = column;
			LastRow = lastRow;
			LastColumn = lastColumn;
			ShowErrorBox = true;
		}

		internal int Row { get; private set; }

		internal int Column { get; private set; }

		internal int LastRow { get; private set; }

		internal int LastColumn { get; private set; }

		internal bool Applied { get; set; }

		public ExcelDataType AllowType { get; set; }

		// Setting it makes the validation a list.
		public string[] ListOfValues
		{
			set
			{
				listOfValues = value;
				AllowType = ExcelDataType.User;
			}
		}

		public string FirstFormula { get; set; }

		public bool IsListInFormula { set { } }

		public bool IsPromptBoxVisible { get; set; }

		public bool ShowPromptBox { get; set; }

		public bool ShowErrorBox { get; set; }

		internal static void Apply(Worksheet worksheet)
		{
			IDataValidationHelper helper = worksheet.Sheet.GetDataValidationHelper();
			foreach (DataValidation validation in worksheet.Validations.Where(v => !v.Applied).ToList())
			{
				validation.Applied = true;
				IDataValidationConstraint constraint = validation.Constraint(helper);
				if (constraint == null)
				{
					continue;
				}
				CellRangeAddressList cells = new CellRangeAddressList(validation.Row - 1, validation.LastRow - 1, validation.Column - 1, validation.LastColumn - 1);
				NPOI.SS.UserModel.IDataValidation npoi = helper.CreateValidation(constraint, cells);
				if (validation.AllowType == ExcelDataType.User)
				{
					// XSSF and HSSF read this flag the opposite way round: here it shows the drop-down arrow.
					npoi.SuppressDropDownArrow = worksheet.Sheet is XSSFSheet;
				}
				npoi.ShowErrorBox = validation.ShowErrorBox;
				npoi.ShowPromptBox = validation.ShowPromptBox || validation.IsPromptBoxVisible;
				worksheet.Sheet.AddValidationData(npoi);
			}
		}

		private IDataValidationConstraint Constraint(IDataValidationHelper helper)
		{
			string formula = string.IsNullOrEmpty(FirstFormula) ? null : FirstFormula.TrimStart('=');
			switch (AllowType)
			{
				case ExcelDataType.User:
					if (formula != null)
					{
						return helper.CreateFormulaListConstraint(formula);
					}
					string[] values = (listOfValues ?? new string[0]).Where(v => !string.IsNullOrEmpty(v)).ToArray();
					return values.Length == 0 ? null : helper.CreateExplicitListConstraint(values);
				case ExcelDataType.Formula:
					return formula == null ? null : helper.CreateCustomConstraint(formula);
				case ExcelDataType.Date:
					// Any date from 1/1/1900 to 31/12/9999 (from the first formula on, if there is one).
					return helper.CreateDateConstraint(NPOI.SS.UserModel.OperatorType.BETWEEN, "=" + (formula ?? "1"), "=2958465", null);
				case ExcelDataType.Decimal:
					return helper.CreateDecimalConstraint(NPOI.SS.UserModel.OperatorType.BETWEEN, formula ?? "-1E+307", "1E+307");
				default:
					return null;
			}
		}
	}
}
