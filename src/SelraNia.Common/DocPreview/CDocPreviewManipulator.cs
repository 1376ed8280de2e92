using System;
using System.Text.RegularExpressions;

namespace SelraNia.Common.DocPreview
{
    /// <summary>Rewrites the links of a preview made for the desktop client so that they work in a browser.</summary>
    public static class CDocPreviewManipulator
    {
        private static readonly Regex s_relativeLink = new Regex(
            "(?<attr>\\b(?:href|src)\\s*=\\s*)(?<quote>[\"'])(?<link>(?![a-zA-Z][a-zA-Z0-9+.-]*:|//|#)[^\"']*)\\k<quote>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex s_clientLink = new Regex(
            "(?<attr>\\b(?:href|src)\\s*=\\s*)(?<quote>[\"'])(?:selrania|ab|actionboard):/*(?<link>[^\"']*)\\k<quote>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Makes the relative links of <paramref name="html"/> absolute under <paramref name="webUrl"/>
        /// and turns the desktop client's own links (selrania:, ab:, actionboard:) into web links.
        /// </summary>
        public static string ConvertToWebPreview(string html, string webUrl)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(webUrl))
            {
                return html;
            }

            string baseUrl = webUrl.TrimEnd('/') + "/";

            html = s_clientLink.Replace(html, m => m.Groups["attr"].Value + m.Groups["quote"].Value
                + baseUrl + m.Groups["link"].Value.TrimStart('/') + m.Groups["quote"].Value);

            html = s_relativeLink.Replace(html, m => m.Groups["attr"].Value + m.Groups["quote"].Value
                + Combine(baseUrl, m.Groups["link"].Value) + m.Groups["quote"].Value);

            return html;
        }

        private static string Combine(string baseUrl, string link)
        {
            if (link.Length == 0)
            {
                return baseUrl;
            }

            Uri result;
            return Uri.TryCreate(new Uri(baseUrl), link, out result) ? result.ToString() : baseUrl + link.TrimStart('/');
        }
    }
}
