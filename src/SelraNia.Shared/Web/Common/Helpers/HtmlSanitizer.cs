using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

using HtmlAgilityPack;

namespace SelraNia.Shared.Web.Common.Helpers
{
    /// <summary>
    /// Makes HTML from outside (mail bodies, text attachments) safe to show in the client: drops the elements that
    /// run code or load other documents (script, style, iframe, object, …), comments, event-handler attributes
    /// (on…) and script URLs (javascript:, vbscript:, non-image data:) and CSS expressions; keeps the rest as it is.
    /// </summary>
    public static class HtmlSanitizer
    {
        private static readonly HashSet<string> _droppedElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "iframe", "frame", "frameset", "object", "embed", "applet", "base", "link", "meta", "noscript"
        };

        private static readonly HashSet<string> _urlAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "href", "src", "action", "formaction", "background", "lowsrc", "dynsrc", "xlink:href", "data", "codebase", "cite", "poster", "srcset"
        };

        public static string SanitizeHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            var document = new HtmlDocument();
            document.LoadHtml(html);

            var dropped = document.DocumentNode.Descendants()
                .Where(n => n.NodeType == HtmlNodeType.Comment || (n.NodeType == HtmlNodeType.Element && _droppedElements.Contains(n.Name)))
                .ToList();
            foreach (HtmlNode node in dropped)
            {
                if (node.NodeType == HtmlNodeType.Comment && node.InnerHtml.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                node.Remove();
            }

            foreach (HtmlNode element in document.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).ToList())
            {
                foreach (HtmlAttribute attribute in element.Attributes.ToList())
                {
                    if (IsUnsafeAttribute(attribute))
                    {
                        attribute.Remove();
                    }
                }
            }

            return document.DocumentNode.OuterHtml;
        }

        private static bool IsUnsafeAttribute(HtmlAttribute attribute)
        {
            string name = attribute.Name ?? string.Empty;
            if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string value = Normalize(attribute.Value);
            if (name.Equals("style", StringComparison.OrdinalIgnoreCase))
            {
                return value.Contains("expression(") || value.Contains("javascript:") || value.Contains("vbscript:") || value.Contains("-moz-binding") || value.Contains("behavior:");
            }

            if (_urlAttributes.Contains(name))
            {
                return IsScriptUrl(value);
            }

            return false;
        }

        private static bool IsScriptUrl(string value)
        {
            if (value.StartsWith("javascript:", StringComparison.Ordinal) || value.StartsWith("vbscript:", StringComparison.Ordinal)
                || value.StartsWith("livescript:", StringComparison.Ordinal))
            {
                return true;
            }

            // inline images are kept; any other data: URL may carry a document with scripts
            return value.StartsWith("data:", StringComparison.Ordinal) && !value.StartsWith("data:image/", StringComparison.Ordinal)
                || value.StartsWith("data:image/svg", StringComparison.Ordinal);
        }

        /// <summary>
        /// The attribute value as a browser reads it: entities decoded, lower case, without the white space and
        /// control characters browsers skip inside a URL scheme ("java&#x09;script:").
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string decoded = WebUtility.HtmlDecode(WebUtility.HtmlDecode(value));
            var builder = new StringBuilder(decoded.Length);
            foreach (char c in decoded)
            {
                if (!char.IsWhiteSpace(c) && !char.IsControl(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString();
        }
    }
}
