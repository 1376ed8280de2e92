namespace SelraNia.Common.Types
{
	/// <summary>The client a user works with (User.UserClient as an int); Web for a principal that is no user.</summary>
	public enum UserClientEnum
	{
		Web = (int)ClientType.Web,
	}
}
