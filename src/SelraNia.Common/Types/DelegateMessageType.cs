namespace SelraNia.Common.Types
{
	/// <summary>Whether a delegate was added or removed (the mail MessageHelper writes).</summary>
	public enum DelegateMessageType
	{
		add,
		remove
	}
}
