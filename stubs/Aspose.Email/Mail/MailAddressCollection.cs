// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
using System.Collections.ObjectModel;

namespace Aspose.Email.Mail
{
	public class MailAddressCollection : Collection<MailAddress>
	{
		public override string ToString()
		{
			return string.Join(", ", this);
		}
	}
}
