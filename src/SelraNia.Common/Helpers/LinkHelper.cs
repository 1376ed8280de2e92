/*
 * Builds the address that opens an item for an account from two server settings.
 */
using System.Globalization;
using SelraNia.Common.Config;

namespace SelraNia.Common.Helpers
{
	/// <summary>Links that open an item, made of the settings SelraNia.Server/WebUrl and SelraNia.Server/DocumentHandler.</summary>
	public static class LinkHelper
	{
		public static string CreateItemHref(long accountID, long docID)
		{
			// Trimming the slash from WebUrl's end and from the handler's start keeps exactly one
			// slash between them, whichever of the two settings carries it.
			string webUrl = GlobalSettings.ServerSettings[GlobalSettings.ServerCategory].AsString("WebUrl", string.Empty).TrimEnd('/');
			string handler = GlobalSettings.ServerSettings[GlobalSettings.ServerCategory].AsString("DocumentHandler", "DocumentHandler.ashx").TrimStart('/');
			return string.Format(CultureInfo.InvariantCulture, "{0}/{1}?docID={2}&accountID={3}", webUrl, handler, docID, accountID);
		}
	}
}
