/*
 * Declares a base location type that has no members.
 */
namespace SelraNia.Shared.Web.Common.Entities.Base
{
	public class Location
	{
	}
}
