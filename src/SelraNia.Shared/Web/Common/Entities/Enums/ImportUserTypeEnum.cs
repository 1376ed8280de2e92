/*
 * Kinds of import, numbered 0 to 7 in the order listed, from Active_Directory to Vacations.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ImportUserTypeEnum
	{
		Active_Directory,
		Delegation,
		ExternalUsers,
		LookupValues,
		ManagerEmployee,
		Permissions,
		Users,
		Vacations,
	}
}
