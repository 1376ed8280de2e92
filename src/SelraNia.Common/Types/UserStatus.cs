namespace SelraNia.Common.Types
{
	/// <summary>A principal's part in a document (ABDocPrincipals.UserStatus).</summary>
	public enum UserStatus
	{
		None = 0,
		Performer,
		ActingAsPerformer,
		Closed
	}
}
