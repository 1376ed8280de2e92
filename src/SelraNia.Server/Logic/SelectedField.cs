using SelraNia.Shared.Resources.Messages.Headers;

namespace SelraNia.Server.Logic
{
	/// <summary>A column of the sub items table (WebLogic.GetDocSubItems): which item column, under which caption.</summary>
	public class SelectedField
	{
		public SelectedField()
		{
		}

		public SelectedField(ColumnTypeEnum fieldColumn, string fieldName)
		{
			FieldColumn = fieldColumn;
			FieldName = fieldName;
		}

		public ColumnTypeEnum FieldColumn { get; set; }

		public string FieldName { get; set; }
	}
}
