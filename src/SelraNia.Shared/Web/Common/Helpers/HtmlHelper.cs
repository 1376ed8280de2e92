/*
 * Wraps WebUtility encoding and turns HTML into plain text through a chain of regex replacements
 * whose order matters. The shorter HtmlStripTags overloads default to keeping line breaks and
 * decoding entities.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// HTML text helpers: encoding, decoding and reducing rich text to plain text.
    /// </summary>
    public static class HtmlHelper
    {
        /// <summary>
        /// Matches br and the closing p, div, li, tr and h1-h6 tags, attributes included, so each
        /// block end can become a break before the generic tag pass removes it.
        /// </summary>
        private static readonly Regex _blockEnd = new Regex(@"<\s*(br|/p|/div|/li|/tr|/h[1-6])\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _scriptOrStyle = new Regex(@"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex _comment = new Regex(@"<!--.*?-->", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex _tag = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        private static readonly Regex _spaces = new Regex(@"[ \t\u00A0]{2,}", RegexOptions.Compiled);
        private static readonly Regex _newLines = new Regex(@"(\r?\n\s*){3,}", RegexOptions.Compiled);

        public static string EncodeHtml(string text)
        {
            return text == null ? null : WebUtility.HtmlEncode(text);
        }

        public static string DecodeHtml(string html)
        {
            return html == null ? null : WebUtility.HtmlDecode(html);
        }

        public static string HtmlStripTags(string html)
        {
            return HtmlStripTags(html, true, true);
        }

        public static string HtmlStripTags(string html, bool keepLineBreaks)
        {
            return HtmlStripTags(html, keepLineBreaks, true);
        }

        /// <summary>
        /// The text of the HTML without its tags, scripts and comments. keepLineBreaks turns line breaks, paragraphs
        /// and blocks into new lines (else spaces); decode turns entities (&amp;amp; …) into their characters.
        /// </summary>
        public static string HtmlStripTags(string html, bool keepLineBreaks, bool decode)
        {
            // Null comes back as null and empty as empty.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Comments and script or style bodies go first, so their inner text cannot outlive the
            // generic tag pass as visible text.
            string text = _comment.Replace(html, string.Empty);
            text = _scriptOrStyle.Replace(text, string.Empty);
            text = _blockEnd.Replace(text, keepLineBreaks ? "\r\n" : " ");
            text = _tag.Replace(text, string.Empty);
            if (decode)
            {
                // Decoding after the tags are gone means an encoded &lt;b&gt; shows as the literal
                // text <b> and is not stripped.
                text = WebUtility.HtmlDecode(text);
            }

            text = _spaces.Replace(text, " ");
            // Example: "a<br><br><br>b" becomes "a" and "b" with three CR LF pairs between them,
            // which collapse to one blank line; without keepLineBreaks every CR and LF becomes a
            // space.
            text = keepLineBreaks ? _newLines.Replace(text, "\r\n\r\n") : text.Replace("\r", " ").Replace("\n", " ");
            return text.Trim();
        }
    }
}
