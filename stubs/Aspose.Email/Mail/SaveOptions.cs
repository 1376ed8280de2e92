// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
namespace Aspose.Email.Mail
{
	public class SaveOptions
	{
		private SaveOptions(bool html)
		{
			Html = html;
		}

		public static SaveOptions DefaultHtml
		{
			get { return new SaveOptions(true); }
		}

		public static SaveOptions DefaultEml
		{
			get { return new SaveOptions(false); }
		}

		internal bool Html { get; private set; }
	}
}
