using System;
using System.Globalization;
using System.Web;
using SelraNia.Common.Types;

namespace SelraNia.Common.Helpers
{
	/// <summary>Texts of the mails the server sends.</summary>
	public static class MessageHelper
	{
		/// <summary>
		/// The HTML header of an item's mail: ServerStrings.RegularMailHeader with the link that opens the item for the principal (LinkHelper.CreateItemHref).
		/// </summary>
		public static string CreateRegularEmailHeader(long principalID, long docID)
		{
			string url = LinkHelper.CreateItemHref(principalID, docID);
			return string.Format(SelraNia.Shared.Resources.ServerStrings.RegularMailHeader, HttpUtility.HtmlAttributeEncode(url));
		}

		// The subject and body of the delegate's mail, from the Strings resources in the delegate's culture.
		public static string CreateDelegateMailSubject(string principalName, DelegateMessageType messageType, CultureInfo culture)
		{
			return string.Format(culture ?? CultureInfo.CurrentCulture, Text(messageType, "MailSubject", culture), principalName);
		}

		public static string CreateDelegateMailBody(string principalName, DelegateMessageType messageType, CultureInfo culture)
		{
			return string.Format(culture ?? CultureInfo.CurrentCulture, Text(messageType, "MailBody", culture), HttpUtility.HtmlEncode(principalName));
		}

		private static string Text(DelegateMessageType messageType, string suffix, CultureInfo culture)
		{
			string name = (messageType == DelegateMessageType.add ? "DelegateAdded" : "DelegateRemoved") + suffix;
			return SelraNia.Server.Common.Resources.Strings.ResourceManager.GetString(name, culture);
		}
	}
}
