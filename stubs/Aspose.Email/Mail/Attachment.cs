// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
using System.IO;

namespace Aspose.Email.Mail
{
	public class Attachment
	{
		public Attachment(Stream contentStream, string name)
		{
			ContentStream = contentStream;
			Name = name;
		}

		public string Name { get; private set; }

		public Stream ContentStream { get; private set; }
	}
}
