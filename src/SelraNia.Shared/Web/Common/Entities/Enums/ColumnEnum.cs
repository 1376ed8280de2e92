namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ColumnEnum
	{
		/// <summary>
		/// ColumnEnum_NotDefined is 0, the value of an unset column. By order, None is 12 and
		/// SYSTEM is 18.
		/// </summary>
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
		// One system column under three names; no stored number is known for it, so SYSTEM's value stays.
		SYSTEM,
		System = SYSTEM,
		SystemField = SYSTEM,
	}
}
