using System;
using System.Globalization;

using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// Addresses of the web client, from the server settings WebUrl (Windows authentication) and WebUrlCustom
    /// (forms authentication). An item is at "{web url}/{delegate}/{item}", the web form of the desktop
    /// client's "selrania://{delegate}/{item}" links.
    /// </summary>
    public static class PathHelper
    {
        private const string SettingsCategory = "SelraNia.Server";

        public static string GetWebAccessUrl()
        {
            return TrimUrl(GlobalSettings.ServerSettings[SettingsCategory].AsString("WebUrl", string.Empty));
        }

        public static string GetWebAccessUrlCustom()
        {
            string url = TrimUrl(GlobalSettings.ServerSettings[SettingsCategory].AsString("WebUrlCustom", string.Empty));
            return string.IsNullOrEmpty(url) ? GetWebAccessUrl() : url;
        }

        /// <summary>
        /// The address that opens the item for editing in the web client at url.
        /// </summary>
        public static string CreateEditItemRef(long delegateID, long docID, DocTypeEnum docType, string url)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}?DocType={3}", TrimUrl(url), delegateID, docID, docType);
        }

        /// <summary>
        /// The address that shows the item in the web client.
        /// </summary>
        public static string CreateViewItemUrl(long accountID, long docID)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", GetWebAccessUrl(), accountID, docID);
        }

        /// <summary>
        /// Where a request comes from, by the name the client sends ("ABCloud" for the web client, else SelraNia).
        /// </summary>
        public static RequestSource GetRequestSource(string source)
        {
            RequestSource result;
            if (!string.IsNullOrEmpty(source) && Enum.TryParse(source.Trim(), true, out result) && Enum.IsDefined(typeof(RequestSource), result))
            {
                return result;
            }

            return RequestSource.SelraNia;
        }

        private static string TrimUrl(string url)
        {
            return string.IsNullOrEmpty(url) ? string.Empty : url.TrimEnd('/');
        }
    }
}
