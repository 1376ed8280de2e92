/*
 * None is zero; the rest count up from one, not as bits.
 */
namespace SelraNia.Common.Types
{
	public enum FieldAccessRightsEnum
	{
		None = 0,
		Administer,
		Delete,
		Modify,
		Read,
		Update,
		Use,
		View,
		Write,
	}
}
