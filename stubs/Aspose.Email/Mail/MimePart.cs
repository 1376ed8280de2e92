// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Aspose.Email.Mail
{
	// One part of a MIME message: its headers, and either its content or its sub-parts.
	internal class MimePart
	{
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly List<MimePart> parts = new List<MimePart>();
		private string body;

		public static MimePart Parse(byte[] bytes)
		{
			return Parse(Latin1.GetString(bytes));
		}

		private static MimePart Parse(string text)
		{
			MimePart part = new MimePart();
			Match split = Regex.Match(text, "\r?\n\r?\n");
			string head = split.Success ? text.Substring(0, split.Index) : text;
			part.body = split.Success ? text.Substring(split.Index + split.Length) : "";
			string unfolded = Regex.Replace(head, "\r?\n[ \t]+", " ");
			foreach (string line in unfolded.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				int colon = line.IndexOf(':');
				if (colon > 0 && !part.headers.ContainsKey(line.Substring(0, colon).Trim()))
				{
					part.headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
				}
			}
			string boundary = part.Parameter("Content-Type", "boundary");
			if (part.MediaType.StartsWith("multipart/") && boundary != null)
			{
				string[] pieces = Regex.Split(part.body, "\r?\n?--" + Regex.Escape(boundary));
				for (int i = 1; i < pieces.Length; i++)
				{
					if (pieces[i].StartsWith("--"))
					{
						break;
					}
					part.parts.Add(Parse(Regex.Replace(pieces[i], "^[ \t]*\r?\n", "")));
				}
			}
			return part;
		}

		public string Header(string name)
		{
			string value;
			return headers.TryGetValue(name, out value) ? value : null;
		}

		public string MediaType
		{
			get
			{
				string type = Header("Content-Type");
				return type == null ? "text/plain" : type.Split(';')[0].Trim().ToLowerInvariant();
			}
		}

		public string FileName
		{
			get
			{
				string name = Parameter("Content-Disposition", "filename") ?? Parameter("Content-Type", "name");
				string disposition = Header("Content-Disposition");
				if (name == null && disposition != null && disposition.Trim().StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
				{
					name = "attachment";
				}
				return name == null ? null : DecodeWords(name);
			}
		}

		public byte[] Content
		{
			get
			{
				string encoding = (Header("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant();
				if (encoding == "base64")
				{
					return Convert.FromBase64String(Regex.Replace(body, "[^A-Za-z0-9+/=]", ""));
				}
				if (encoding == "quoted-printable")
				{
					return DecodeQuotedPrintable(body, false);
				}
				return Latin1.GetBytes(body);
			}
		}

		public string Text
		{
			get { return GetEncoding(Parameter("Content-Type", "charset")).GetString(Content); }
		}

		public IEnumerable<MimePart> Leaves()
		{
			if (parts.Count == 0)
			{
				return new[] { this };
			}
			return parts.SelectMany(p => p.Leaves());
		}

		private string Parameter(string header, string name)
		{
			string value = Header(header);
			if (value == null)
			{
				return null;
			}
			Match m = Regex.Match(value, ";\\s*" + name + "\\*?=\\s*(?:\"(?<v>[^\"]*)\"|(?<v>[^;\\s]*))", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups["v"].Value : null;
		}

		// RFC 2047 encoded words: =?charset?B?...?= and =?charset?Q?...?=.
		public static string DecodeWords(string text)
		{
			if (text == null)
			{
				return null;
			}
			text = Regex.Replace(text, @"\?=\s+=\?", "?==?");
			return Regex.Replace(text, @"=\?(?<c>[^?]+)\?(?<e>[BbQq])\?(?<t>[^?]*)\?=", m =>
			{
				byte[] bytes = m.Groups["e"].Value.ToUpperInvariant() == "B"
					? Convert.FromBase64String(m.Groups["t"].Value)
					: DecodeQuotedPrintable(m.Groups["t"].Value, true);
				return GetEncoding(m.Groups["c"].Value).GetString(bytes);
			});
		}

		private static byte[] DecodeQuotedPrintable(string text, bool underscoreIsSpace)
		{
			MemoryStream result = new MemoryStream();
			text = Regex.Replace(text, "=\r?\n", "");
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '=' && i + 2 < text.Length + 0 && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
				{
					result.WriteByte(Convert.ToByte(text.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
				{
					result.WriteByte(underscoreIsSpace && c == '_' ? (byte)' ' : (byte)c);
				}
			}
			return result.ToArray();
		}

		private static Encoding GetEncoding(string charset)
		{
			try
			{
				return string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset.Trim('"'));
			}
			catch (ArgumentException)
			{
				return Encoding.UTF8;
			}
		}
	}
}
