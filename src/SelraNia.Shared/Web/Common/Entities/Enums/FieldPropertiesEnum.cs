/*
 * Field property names in two casings, each a separate value, numbered 0 through 7 in the order
 * listed.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum FieldPropertiesEnum
	{
		Elaborate,
		KeepHistory,
		elaborate,
		height,
		hide,
		history,
		lstEnumValues,
		width,
	}
}
