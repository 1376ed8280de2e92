/*
 * Query parameters: conditions, filters, grouping, sort keys, status and type IDs, employees,
 * roles, a date range and output options such as TOPX, page orientation and limits.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class QueryItem
	{
		/// <summary>
		/// Every list and the DateRange start empty rather than null, so callers can add to them or
		/// enumerate them without checks. Strings, enums and numbers keep their defaults of null,
		/// zero and false. No code here links StringStatuses, StringTypes and StringUserRoles to
		/// the matching lists, so setting one side leaves the other as it was.
		/// </summary>
		public QueryItem()
		{
			Conditions = new List<Views.ConditionBase>();
			DateRange = new DateRange();
			Employees = new List<long>();
			FieldsProperties = new List<FieldProperties>();
			Filters = new List<Views.ColumnItem>();
			Grouping = new List<Views.GroupingItem>();
			Sort = new List<string>();
			Statuses = new List<int>();
			Types = new List<long>();
			UserRoles = new List<string>();
		}

		public string ArchiveDB { get; set; }
		public List<Views.ConditionBase> Conditions { get; set; }
		public DateRange DateRange { get; set; }
		public Enums.DocTypes DocType { get; set; }
		public List<long> Employees { get; set; }
		public int ExportRequiredFields { get; set; }
		public List<FieldProperties> FieldsProperties { get; set; }
		public List<Views.ColumnItem> Filters { get; set; }
		public List<Views.GroupingItem> Grouping { get; set; }
		public bool IgnorePermissions { get; set; }
		public int LimitComments { get; set; }
		public int LimitUpdates { get; set; }
		public Enums.PageOrientationEnum PageOrientation { get; set; }
		public string SearchStr { get; set; }
		public Enums.ArchiveEnum ShowArchived { get; set; }
		public List<string> Sort { get; set; }
		public int SortOrder { get; set; }
		public List<int> Statuses { get; set; }
		public string StringStatuses { get; set; }
		public string StringTypes { get; set; }
		public string StringUserRoles { get; set; }
		public int TOPX { get; set; }
		public List<long> Types { get; set; }
		public List<string> UserRoles { get; set; }
		public bool ViewItemsNotRead { get; set; }
	}
}
