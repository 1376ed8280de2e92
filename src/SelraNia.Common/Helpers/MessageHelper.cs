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
		/// The HTML header of an item's mail: a link that opens the item for the principal (LinkHelper.CreateItemHref).
		/// </summary>
		public static string CreateRegularEmailHeader(long principalID, long docID)
		{
			string url = LinkHelper.CreateItemHref(principalID, docID);
			return string.Format(CultureInfo.InvariantCulture,
				"<div class=\"ab-mail-header\"><a href=\"{0}\">{1}</a></div>",
				HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode("Open item " + docID.ToString(CultureInfo.InvariantCulture)));
		}

		public static string CreateDelegateMailSubject(string principalName, DelegateMessageType messageType, CultureInfo culture)
		{
			return messageType == DelegateMessageType.add
				? string.Format(culture ?? CultureInfo.CurrentCulture, "{0} made you a delegate", principalName)
				: string.Format(culture ?? CultureInfo.CurrentCulture, "{0} removed you as a delegate", principalName);
		}

		public static string CreateDelegateMailBody(string principalName, DelegateMessageType messageType, CultureInfo culture)
		{
			string name = HttpUtility.HtmlEncode(principalName);
			return messageType == DelegateMessageType.add
				? string.Format(culture ?? CultureInfo.CurrentCulture, "<p>{0} made you a delegate: you can now work on {0}'s items.</p>", name)
				: string.Format(culture ?? CultureInfo.CurrentCulture, "<p>{0} removed you as a delegate: you no longer work on {0}'s items.</p>", name);
		}
	}
}
