// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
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
