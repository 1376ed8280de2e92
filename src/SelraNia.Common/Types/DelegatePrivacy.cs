namespace SelraNia.Common.Types
{
	/// <summary>An item's delegate privacy (its DelegatePrivacy value, as an int): Public when no DelegatePrivacyFlags bit hides it.</summary>
	public enum DelegatePrivacy
	{
		Public = (int)DelegatePrivacyFlags.None,
	}
}
