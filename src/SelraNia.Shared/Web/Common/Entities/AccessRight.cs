/*
 * An enum with a single name, Delete, whose value is 0.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public enum AccessRight
	{
		Delete,
	}
}
