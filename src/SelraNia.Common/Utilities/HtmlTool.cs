/*
 * Turns HTML into plain text either by stripping it with regular expressions or by parsing it with
 * HtmlAgilityPack, then normalizes both results the same way: unified newlines, collapsed spaces
 * and blank lines, trimmed ends.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace SelraNia.Common.Utilities
{
	/// <summary>Plain text of HTML (an item's description text from its HTML description).</summary>
	public static class HtmlTool
	{
		/// <summary>How the text is taken out.</summary>
		public enum Method
		{
			/// <summary>Regular expressions only: cheap, for short texts.</summary>
			CPUTricks,
			/// <summary>The HTML is parsed (HtmlAgilityPack) and the text nodes are read.</summary>
			Parser
		}

		/// <summary>
		/// Drops script, style and head blocks with their content; the backreference makes the
		/// closing tag match the opening one, and Singleline lets the content span lines.
		/// </summary>
		private static readonly Regex Invisible = new Regex(@"<(script|style|head)[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
		/// <summary>
		/// br and closing block tags become newlines before the other tags are removed, so
		/// paragraphs do not run together.
		/// </summary>
		private static readonly Regex LineBreaks = new Regex(@"<\s*(br|/p|/div|/li|/tr|/h[1-6])\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);
		private static readonly Regex Spaces = new Regex(@"[ \t\f\v]+", RegexOptions.Compiled);
		private static readonly Regex BlankLines = new Regex(@"\s*\n\s*", RegexOptions.Compiled);

		public static string ConvertToText(string html)
		{
			return ConvertToText(html, Method.CPUTricks);
		}

		public static string ConvertToText(string html, Method method)
		{
			if (string.IsNullOrEmpty(html))
			{
				return string.Empty;
			}
			string text = method == Method.Parser ? ParseText(html) : StripText(html);
			// Runs after HTML decoding, so &nbsp; entities, already turned into U+00A0, are
			// collapsed like ordinary spaces.
			text = Spaces.Replace(text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' '), " ");
			// Any whitespace run that contains a newline shrinks to a single newline, so "a \n\n
			// b" becomes "a\nb".
			return BlankLines.Replace(text, "\n").Trim();
		}

		private static string StripText(string html)
		{
			string text = Invisible.Replace(html, string.Empty);
			text = LineBreaks.Replace(text, "\n");
			text = Tags.Replace(text, string.Empty);
			return WebUtility.HtmlDecode(text);
		}

		private static string ParseText(string html)
		{
			HtmlDocument doc = new HtmlDocument();
			doc.LoadHtml(html);
			StringBuilder sb = new StringBuilder();
			Append(doc.DocumentNode, sb);
			return sb.ToString();
		}

		private static void Append(HtmlNode node, StringBuilder sb)
		{
			switch (node.NodeType)
			{
				case HtmlNodeType.Text:
					sb.Append(WebUtility.HtmlDecode(((HtmlTextNode)node).Text));
					return;
				case HtmlNodeType.Comment:
					return;
			}
			string name = node.Name.ToLowerInvariant();
			if (name == "script" || name == "style" || name == "head")
			{
				return;
			}
			foreach (HtmlNode child in node.ChildNodes)
			{
				Append(child, sb);
			}
			// The newline goes after the element's children, so the break follows its text, as the
			// closing-tag rule does on the regex path.
			if (name == "br" || name == "p" || name == "div" || name == "li" || name == "tr" || (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1])))
			{
				sb.Append('\n');
			}
		}
	}
}
