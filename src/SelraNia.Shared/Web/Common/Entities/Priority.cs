namespace SelraNia.Shared.Web.Common.Entities
{
	public enum Priority
	{
		// The stored code of the normal priority (2), as PriorityEnum.Normal.
		Medium = 2,
	}
}
