namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ColumnEnum
	{
		ColumnEnum_NotDefined,
		ColumnEnum_ParentItemActivityCached,
		ColumnEnum_ParentUserStatusCached,
		ColumnExport,
		ColumnField,
		CompareColumn,
		Custom,
		DataField,
		DocumentField,
		Field,
		HasUpdates,
		Internal,
		None,
		Parent,
		ParentField,
		ParentItem,
		ParentItemColumn,
		RegularColumn,
		SYSTEM,
		System,
		SystemField,
	}
}
