// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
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
