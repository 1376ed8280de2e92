// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads MIME messages (.eml) with a small reader of its
// own; Outlook .msg files (OLE compound files) cannot be read and give a NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Aspose.Email.Mail
{
	public class MailMessage
	{
		private byte[] raw;

		public MailMessage()
		{
			To = new MailAddressCollection();
			CC = new MailAddressCollection();
			Attachments = new AttachmentCollection();
			From = new MailAddress("", "");
			Subject = "";
		}

		public DateTime Date { get; set; }

		public MailAddress From { get; set; }

		public string Subject { get; set; }

		public MailAddressCollection To { get; private set; }

		public MailAddressCollection CC { get; private set; }

		public AttachmentCollection Attachments { get; private set; }

		public string HtmlBody { get; set; }

		public string Body { get; set; }

		public static MailMessage Load(Stream stream)
		{
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			byte[] bytes = copy.ToArray();
			if (bytes.Length >= 8 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0)
			{
				throw new NotSupportedException("Outlook .msg files cannot be read: Aspose.Email is not available.");
			}
			MailMessage message = new MailMessage();
			message.raw = bytes;
			MimePart root = MimePart.Parse(bytes);
			message.Subject = MimePart.DecodeWords(root.Header("Subject")) ?? "";
			DateTime date;
			string dateText = root.Header("Date");
			if (dateText != null && DateTime.TryParse(Regex.Replace(Regex.Replace(dateText, @"\s*\([^)]*\)\s*$", ""), @"([+-]\d\d)(\d\d)$", "$1:$2"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
			{
				message.Date = date;
			}
			List<MailAddress> from = ParseAddresses(root.Header("From"));
			if (from.Count > 0)
			{
				message.From = from[0];
			}
			ParseAddresses(root.Header("To")).ForEach(message.To.Add);
			ParseAddresses(root.Header("Cc")).ForEach(message.CC.Add);
			foreach (MimePart part in root.Leaves())
			{
				string fileName = part.FileName;
				if (fileName != null)
				{
					message.Attachments.Add(new Attachment(new MemoryStream(part.Content), fileName));
				}
				else if (part.MediaType == "text/html" && message.HtmlBody == null)
				{
					message.HtmlBody = part.Text;
				}
				else if (part.MediaType == "text/plain" && message.Body == null)
				{
					message.Body = part.Text;
				}
			}
			return message;
		}

		// DefaultHtml writes the body as an HTML page (UTF-8); any other option writes the message as it was read.
		public void Save(Stream stream, SaveOptions options)
		{
			if (options != null && !options.Html && raw != null)
			{
				stream.Write(raw, 0, raw.Length);
				return;
			}
			string body = HtmlBody ?? "<pre>" + WebUtility.HtmlEncode(Body ?? "") + "</pre>";
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			stream.Write(bytes, 0, bytes.Length);
		}

		private static List<MailAddress> ParseAddresses(string header)
		{
			List<MailAddress> result = new List<MailAddress>();
			if (string.IsNullOrWhiteSpace(header))
			{
				return result;
			}
			foreach (Match m in Regex.Matches(header, "\\s*(?:\"(?<n>[^\"]*)\"|(?<n>[^,<\"]*?))\\s*<(?<a>[^>]*)>\\s*,?|\\s*(?<a>[^,<>\\s]+@[^,<>\\s]+)\\s*,?"))
			{
				result.Add(new MailAddress(m.Groups["a"].Value.Trim(), MimePart.DecodeWords(m.Groups["n"].Value.Trim())));
			}
			return result;
		}
	}
}
