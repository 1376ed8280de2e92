namespace SelraNia.Common.Types
{
	/// <summary>The state of a pending document publish (its Status, as an int).</summary>
	public enum DocPublishState
	{
		Pending = 0,
		Completed,
	}
}
