using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class ColumnItem
	{
		// Where a view or statistic shows on the dashboard; the numbers are those the queries compute as Section.
		public enum SectionEnum
		{
			Undefined = 1,
			MyOwn = 2,
			Solutions = 3,
		}

		public ColumnItem()
		{
		}

		public ColumnItem(long fieldID, string name, int dataType = 0, int width = 0)
		{
			FieldID = fieldID;
			Name = name;
			DataType = dataType;
			Width = width;
		}

		public int DataType { get; set; }
		public long FieldID { get; set; }
		public string Name { get; set; }
		public bool ToOpenItem { get; set; }
		public Enums.ColumnEnum Type { get; set; }
		public double Width { get; set; }
	}
}
