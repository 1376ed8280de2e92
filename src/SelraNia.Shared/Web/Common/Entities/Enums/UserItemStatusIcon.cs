/*
 * Two status icons, Suspended and Taken, coded 0 and 1.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum UserItemStatusIcon
	{
		Suspended,
		Taken,
	}
}
