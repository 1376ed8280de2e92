/*
 * Maps ABTemplateFields rows, one per TemplateID and FieldID pair, holding that field's settings
 * within the template.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplateFields")]
	[PrimaryKey("TemplateID,FieldID", AutoIncrement = false)]
	public class ABTemplateField
	{
		public bool Enabled { get; set; }
		public string Extra { get; set; }
		public long FieldID { get; set; }
		public string Formula { get; set; }
		public bool IsCalculator { get; set; }
		public bool IsInfluencing { get; set; }
		/// <summary>
		/// IsKey is an int, unlike the bool flags beside it, so it can carry more than two values.
		/// </summary>
		public int IsKey { get; set; }
		public bool IsTracked { get; set; }
		public bool Required { get; set; }
		public int SortIndex { get; set; }
		public long TemplateID { get; set; }
		public int Usage { get; set; }
	}
}
