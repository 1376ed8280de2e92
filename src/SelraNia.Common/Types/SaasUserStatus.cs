/*
 * Declares no members, so its only value is the default, 0.
 */
namespace SelraNia.Common.Types
{
	public enum SaasUserStatus
	{
	}
}
