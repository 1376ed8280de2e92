/*
 * A sub template tied to a parent table: table names, ids, sort order, view and display date, plus
 * its auto insertion and column settings.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class SubType
	{
		public bool AllowChangeTemplateOnDuplicate { get; set; }
		/// <summary>
		/// AutoInsertionData and Columns sit beside their JSON text forms; nothing here parses one
		/// into the other.
		/// </summary>
		public Templates.AutoInsertionData AutoInsertionData { get; set; }
		public string AutoInsertionDataJSON { get; set; }
		public int AutoInsertionViewID { get; set; }
		public List<Views.ColumnItem> Columns { get; set; }
		public string ColumnsJSON { get; set; }
		public DateTime? DisplayLastUpdateDate { get; set; }
		public long ID { get; set; }
		public long? ParentFieldId { get; set; }
		public long ParentTableID { get; set; }
		public string ParentTableName { get; set; }
		public int SortOrder { get; set; }
		public long SubTemplateID { get; set; }
		public string TableName { get; set; }
		public long TemplateID { get; set; }
		public long ViewID { get; set; }
	}
}
