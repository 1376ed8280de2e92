namespace SelraNia.Common.Types
{
	/// <summary>The kind of user written to the client's principal rows (User.UserType as an int); Normal for a principal that is no user.</summary>
	public enum UserTypeEnum
	{
		Normal = 0,
	}
}
