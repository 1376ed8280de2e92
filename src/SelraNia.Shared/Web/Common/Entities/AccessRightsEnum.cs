/*
 * An enum with a single name, Modify, whose value is 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum AccessRightsEnum
	{
		Modify,
	}
}
