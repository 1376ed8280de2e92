/*
 * Maps an ABTemplateSubTypes row keyed by a generated ID, linking TemplateID to a SubTemplateID
 * together with its view, parent table and columns.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplateSubTypes")]
	[PrimaryKey("ID")]
	public class ABTemplateSubType
	{
		public bool AllowChangeTemplateOnDuplicate { get; set; }
		public string AutoInsertionDataJSON { get; set; }
		public long? AutoInsertionViewID { get; set; }
		public string Columns { get; set; }
		public DateTime? DisplayLastUpdateDate { get; set; }
		public long ID { get; set; }
		public long? ParentFieldID { get; set; }
		public long ParentTableID { get; set; }
		public int SortOrder { get; set; }
		public long SubTemplateID { get; set; }
		/// <summary>
		/// This is a column of the row, separate from NPoco's TableName attribute on the class.
		/// </summary>
		public string TableName { get; set; }
		public long TemplateID { get; set; }
		public long ViewID { get; set; }
	}
}
