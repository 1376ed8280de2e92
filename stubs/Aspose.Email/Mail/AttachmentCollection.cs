// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
using System.Collections.ObjectModel;
using System.Linq;

namespace Aspose.Email.Mail
{
	public class AttachmentCollection : Collection<Attachment>
	{
		public override string ToString()
		{
			return string.Join(", ", this.Select(a => a.Name));
		}
	}
}
