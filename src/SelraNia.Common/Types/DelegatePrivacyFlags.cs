/*
 * Combinable bits; None, zero, is the public case DelegatePrivacy names.
 */
namespace SelraNia.Common.Types
{
	[System.Flags]
	public enum DelegatePrivacyFlags
	{
		None = 0,
		ByPrincipal = 1,
		External = 2,
		Internal = 4,
		MyDelegates = 8,
		RecipientDelegates = 16,
	}
}
