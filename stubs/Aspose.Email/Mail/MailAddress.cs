// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
namespace Aspose.Email.Mail
{
	public class MailAddress
	{
		public MailAddress(string address, string displayName)
		{
			Address = address ?? "";
			DisplayName = string.IsNullOrEmpty(displayName) ? Address : displayName;
		}

		public string Address { get; private set; }

		public string DisplayName { get; private set; }

		public override string ToString()
		{
			return DisplayName == Address ? Address : "\"" + DisplayName + "\" <" + Address + ">";
		}
	}
}
