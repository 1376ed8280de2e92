// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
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
