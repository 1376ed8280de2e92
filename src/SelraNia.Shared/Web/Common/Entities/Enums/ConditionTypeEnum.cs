/*
 * Two condition kinds with default numbering: HideField 0 and RequiredField 1.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ConditionTypeEnum
	{
		HideField,
		RequiredField,
	}
}
