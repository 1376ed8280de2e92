namespace SelraNia.Shared.Web.Common.Entities
{
	// A screen's child field that takes the value of a field of the same parent.
	public class SameParentField
	{
		public string ChildFieldID { get; set; }
		public string ParentFieldID { get; set; }
	}
}
