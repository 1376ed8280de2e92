/*
 * Two parent kinds, Cause and Serial, coded 0 and 1 by default.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ParentType
	{
		Cause,
		Serial,
	}
}
