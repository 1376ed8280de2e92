using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class QueryItem
	{
		public string ArchiveDB { get; set; }
		public List<Views.ConditionBase> Conditions { get; set; }
		public string DateRange { get; set; }
		public int DocType { get; set; }
		public List<long> Employees { get; set; }
		public int ExportRequiredFields { get; set; }
		public List<FieldProperties> FieldsProperties { get; set; }
		public List<Views.ColumnItem> Filters { get; set; }
		public List<Views.GroupingItem> Grouping { get; set; }
		public string IgnorePermissions { get; set; }
		public string LimitComments { get; set; }
		public string LimitUpdates { get; set; }
		public string PageOrientation { get; set; }
		public string SearchStr { get; set; }
		public Enums.ArchiveEnum ShowArchived { get; set; }
		public List<string> Sort { get; set; }
		public int SortOrder { get; set; }
		public List<int> Statuses { get; set; }
		public string StringStatuses { get; set; }
		public string StringTypes { get; set; }
		public string StringUserRoles { get; set; }
		public string TOPX { get; set; }
		public List<long> Types { get; set; }
		public string UserRoles { get; set; }
		public string ViewItemsNotRead { get; set; }
	}
}
