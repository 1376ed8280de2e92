using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class ViewItem
	{
		// A new view has its columns and a query with a period: its callers write new ViewItem() and then
		// view.Query.DateRange.RecalcDates(), view.Query.ShowArchived = …, view.Columns.Count.
		public ViewItem()
		{
			Columns = new List<ColumnItem>();
			Query = new QueryItem() { DateRange = new DateRange() };
		}

		public bool Active { get; set; }
		public List<Views.ColumnItem> Columns { get; set; }
		public string ColumnsJSON { get; set; }
		public CopyItemsTypeEnum CopyItemsType { get; set; }
		public long CreatedBy { get; set; }
		public DateTime? CreatedOn { get; set; }
		public bool IsCopyItems { get; set; }
		public bool IsFavorite { get; set; }
		public bool IsPublic { get; set; }
		public bool IsSolutionsOnly { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public Views.QueryItem Query { get; set; }
		public string QueryJSON { get; set; }
		public ColumnItem.SectionEnum Section { get; set; }
		public int TStamp { get; set; }
		public List<string> TrackedFieldIDs { get; set; }
		public long ViewID { get; set; }

		// The query and the columns travel to the database as JSON (QueryJSON, ColumnsJSON).
		public void Serialize()
		{
			// A null Query or Columns is stored as null JSON, which Deserialize turns back into an
			// empty one.
			QueryJSON = Query == null ? null : Helpers.JSONHelper.ToJSON(Query);
			ColumnsJSON = Columns == null ? null : Helpers.JSONHelper.ToJSON(Columns);
		}

		/// <summary>
		/// Empty JSON gives an empty query and column list, never null. Unlike the constructor's
		/// query, that query has no DateRange.
		/// </summary>
		public void Deserialize()
		{
			Query = string.IsNullOrEmpty(QueryJSON) ? new QueryItem() : Helpers.JSONHelper.ToObject<QueryItem>(QueryJSON);
			Columns = string.IsNullOrEmpty(ColumnsJSON) ? new List<ColumnItem>() : Helpers.JSONHelper.ToObject<List<ColumnItem>>(ColumnsJSON);
		}
	}
}
