/*
 * Portrait is the only member and zero, the default value.
 */
namespace SelraNia.Common.Types
{
	public enum AttachmentPageOrientationEnum
	{
		Portrait,
	}
}
