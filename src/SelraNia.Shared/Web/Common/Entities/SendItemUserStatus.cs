/*
 * A user's part in sending an item: Delegated is 0 and PerformingDelegate is 1.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum SendItemUserStatus
	{
		Delegated,
		PerformingDelegate,
	}
}
