// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
using System.IO;

namespace Aspose.Email
{
	// Accepts the call; it unlocks nothing (the stand-in has no evaluation limits, and SelraNia's own licence is not touched).
	public class License
	{
		public void SetLicense(Stream stream)
		{
		}
	}
}
