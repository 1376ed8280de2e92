/*
 * Template access levels, where None is zero and the rest count upward from one.
 */
namespace SelraNia.Common.Types
{
	public enum TemplateAccessRightsEnum
	{
		None = 0,
		Admin,
		CreateNew,
		Read,
		Regular,
		View,
		WriteData,
	}
}
