namespace SelraNia.Common.Types
{
	/// <summary>What ActivityBatchUpdate does with one ActivityBatchItem.</summary>
	public enum ActivityBatchAction
	{
		Add = 0,
		Update = 1,
		Delete = 2,
		Create = Add,
		ADD = Add,
		UPD = Update,
		DEL = Delete
	}
}
