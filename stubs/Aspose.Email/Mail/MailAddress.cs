// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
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
