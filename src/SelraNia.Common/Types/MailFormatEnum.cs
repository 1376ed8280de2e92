namespace SelraNia.Common.Types
{
	/// <summary>The format of a user's mails (PrincipalDetails.MailFormat); None keeps the stored one.</summary>
	public enum MailFormatEnum
	{
		None = 0
	}
}
