namespace SelraNia.Common.Types
{
	public enum SendMailEnum
	{
		AsSettings = 0,
		Always,
		DontSend,
		No,
		NoMail,
		None,
	}
}
