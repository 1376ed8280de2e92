// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
namespace Aspose.Email.Mail
{
	// The project saves only as HTML (MailMessage.Save).
	public class SaveOptions
	{
		private SaveOptions()
		{
		}

		public static SaveOptions DefaultHtml
		{
			get { return new SaveOptions(); }
		}
	}
}
