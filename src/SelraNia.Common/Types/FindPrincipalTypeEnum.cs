/*
 * Five principal-search choices, numbered 0 to 4 in declared order.
 */
namespace SelraNia.Common.Types
{
	public enum FindPrincipalTypeEnum
	{
		All,
		AllUsers,
		GetOnlyGroups,
		GetOnlyUsers,
		GetOnlyUsersAndGroups,
	}
}
