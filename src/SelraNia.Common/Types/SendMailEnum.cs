/*
 * Seven mail-sending choices numbered 0 to 6; AsSettings is 0, the default.
 */
namespace SelraNia.Common.Types
{
	public enum SendMailEnum
	{
		AsSettings = 0,
		Keys,
		Always,
		DontSend,
		No,
		NoMail,
		None,
	}
}
