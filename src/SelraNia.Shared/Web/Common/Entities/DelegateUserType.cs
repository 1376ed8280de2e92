/*
 * Two user kinds with default numbering: Delegator 0 and User 1.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DelegateUserType
	{
		Delegator,
		User,
	}
}
