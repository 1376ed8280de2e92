namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public enum FieldTypes
	{
		LookUp,
		LookUpTable,
		Lookup,
		MultiLookup,
	}
}
