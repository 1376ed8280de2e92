// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
// Code imports Aspose.Email.Live and uses nothing of it: the namespace only has to exist.
namespace Aspose.Email.Live
{
	public static class __AsposeEmailNamespaceMarker
	{
	}
}
