// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
// Code imports Aspose.Email.Live and uses nothing of it: the namespace only has to exist.
namespace Aspose.Email.Live
{
	public static class __AsposeEmailNamespaceMarker
	{
	}
}
