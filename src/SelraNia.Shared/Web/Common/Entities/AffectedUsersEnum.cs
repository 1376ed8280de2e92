/*
 * Seven user-group names, numbered 0 to 6 in declared order.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum AffectedUsersEnum
	{
		CCPrincipals,
		CurrentUser,
		CurrentUserManagers,
		ToPrincipalManagers,
		ToPrincipals,
		cc_users,
		to_users,
	}
}
