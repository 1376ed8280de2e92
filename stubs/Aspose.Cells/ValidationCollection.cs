// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.Collections.Generic;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
	public class ValidationCollection
	{
		private readonly Worksheet worksheet;
		private readonly List<Validation> validations = new List<Validation>();
		private int applied;

		internal ValidationCollection(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		public Validation this[int index]
		{
			get { return validations[index]; }
		}

		public int Add(CellArea ca)
		{
			validations.Add(new Validation(ca));
			return validations.Count - 1;
		}

		// Writes the validations added since the last save into the NPOI sheet.
		internal void Apply()
		{
			IDataValidationHelper helper = worksheet.Sheet.GetDataValidationHelper();
			for (; applied < validations.Count; applied++)
			{
				Validation validation = validations[applied];
				IDataValidationConstraint constraint = Constraint(helper, validation);
				if (constraint == null)
				{
					continue;
				}
				CellArea area = validation.Area;
				CellRangeAddressList cells = new CellRangeAddressList(area.StartRow, area.EndRow, area.StartColumn, area.EndColumn);
				IDataValidation dataValidation = helper.CreateValidation(constraint, cells);
				if (validation.Type == ValidationType.List)
				{
					// XSSF and HSSF read this flag the opposite way round.
					dataValidation.SuppressDropDownArrow = worksheet.Sheet is XSSFSheet ? validation.InCellDropDown : !validation.InCellDropDown;
				}
				dataValidation.ShowErrorBox = true;
				worksheet.Sheet.AddValidationData(dataValidation);
			}
		}

		private static IDataValidationConstraint Constraint(IDataValidationHelper helper, Validation validation)
		{
			string formula1 = Formula(validation.Formula1);
			int op = Operator(validation.Operator);
			switch (validation.Type)
			{
				case ValidationType.List:
					return formula1 == null ? null : helper.CreateFormulaListConstraint(formula1);
				case ValidationType.Date:
					return helper.CreateDateConstraint(op, formula1 ?? "0", null, null);
				case ValidationType.Decimal:
					return helper.CreateDecimalConstraint(op, formula1 ?? "0", null);
				default:
					return null;
			}
		}

		private static string Formula(string formula)
		{
			return string.IsNullOrEmpty(formula) ? null : formula.TrimStart('=');
		}

		private static int Operator(OperatorType type)
		{
			switch (type)
			{
				case OperatorType.NotEqual:
					return NPOI.SS.UserModel.OperatorType.NOT_EQUAL;
				default:
					return NPOI.SS.UserModel.OperatorType.IGNORED;
			}
		}
	}
}
