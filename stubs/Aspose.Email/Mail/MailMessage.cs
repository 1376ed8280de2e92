// Stand-in for Aspose.Email, which is not to be had here (paid licence): reads .eml messages through MimeKit and Outlook
// .msg files through MsgReader.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MimeKit;
using MsgStorage = MsgReader.Outlook.Storage;

namespace Aspose.Email.Mail
{
	public class MailMessage
	{
		private string htmlBody;

		private string body;

		/// <summary>
		/// Private in this stub, so a message can only come from Load; Aspose.Email's MailMessage
		/// has a public constructor for building new messages.
		/// </summary>
		private MailMessage()
		{
			To = new MailAddressCollection();
			CC = new MailAddressCollection();
			Attachments = new AttachmentCollection();
			From = new MailAddress("", "");
			Subject = "";
		}

		public DateTime Date { get; private set; }

		public MailAddress From { get; private set; }

		public string Subject { get; private set; }

		public MailAddressCollection To { get; private set; }

		public MailAddressCollection CC { get; private set; }

		public AttachmentCollection Attachments { get; private set; }

		// An Outlook .msg file is an OLE compound file (it starts D0 CF 11 E0); anything else is read as MIME (.eml).
		public static MailMessage Load(Stream stream)
		{
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			copy.Position = 0;
			byte[] start = copy.ToArray();
			if (start.Length >= 4 && start[0] == 0xD0 && start[1] == 0xCF && start[2] == 0x11 && start[3] == 0xE0)
			{
				return FromMsg(copy);
			}
			return FromMime(MimeMessage.Load(copy));
		}

		private static MailMessage FromMime(MimeMessage mime)
		{
			MailMessage message = new MailMessage();
			message.Subject = mime.Subject ?? "";
			if (mime.Date != DateTimeOffset.MinValue)
			{
				message.Date = mime.Date.LocalDateTime;
			}
			MailboxAddress from = mime.From.Mailboxes.FirstOrDefault();
			if (from != null)
			{
				message.From = new MailAddress(from.Address, from.Name);
			}
			foreach (MailboxAddress to in mime.To.Mailboxes)
			{
				message.To.Add(new MailAddress(to.Address, to.Name));
			}
			foreach (MailboxAddress cc in mime.Cc.Mailboxes)
			{
				message.CC.Add(new MailAddress(cc.Address, cc.Name));
			}
			foreach (MimeEntity entity in mime.Attachments)
			{
				MemoryStream content = new MemoryStream();
				MimePart part = entity as MimePart;
				if (part != null)
				{
					part.Content.DecodeTo(content);
				}
				else
				{
					((MessagePart)entity).Message.WriteTo(content);
				}
				content.Position = 0;
				message.Attachments.Add(new Attachment(content, entity.ContentDisposition?.FileName ?? entity.ContentType.Name));
			}
			message.htmlBody = mime.HtmlBody;
			message.body = mime.TextBody;
			return message;
		}

		private static MailMessage FromMsg(Stream stream)
		{
			MailMessage message = new MailMessage();
			using (MsgStorage.Message msg = new MsgStorage.Message(stream))
			{
				message.Subject = msg.Subject ?? "";
				if (msg.SentOn.HasValue)
				{
					message.Date = msg.SentOn.Value.LocalDateTime;
				}
				if (msg.Sender != null)
				{
					message.From = new MailAddress(msg.Sender.Email, msg.Sender.DisplayName);
				}
				foreach (MsgStorage.Recipient recipient in msg.Recipients)
				{
					if (recipient.Type == MsgReader.Outlook.RecipientType.To)
					{
						message.To.Add(new MailAddress(recipient.Email, recipient.DisplayName));
					}
					else if (recipient.Type == MsgReader.Outlook.RecipientType.Cc)
					{
						message.CC.Add(new MailAddress(recipient.Email, recipient.DisplayName));
					}
				}
				foreach (object item in msg.Attachments)
				{
					MsgStorage.Attachment attachment = item as MsgStorage.Attachment;
					if (attachment != null)
					{
						message.Attachments.Add(new Attachment(new MemoryStream(attachment.Data), attachment.FileName));
						continue;
					}
					MsgStorage.Message embedded = (MsgStorage.Message)item;
					MemoryStream content = new MemoryStream();
					embedded.Save(content);
					content.Position = 0;
					message.Attachments.Add(new Attachment(content, embedded.FileName));
				}
				message.htmlBody = msg.BodyHtml;
				message.body = msg.BodyText;
			}
			return message;
		}

		// The project saves only DefaultHtml: the body as an HTML page (UTF-8), the text body in <pre> when there is no HTML.
		public void Save(Stream stream, SaveOptions options)
		{
			// The options argument is ignored here and the output is always this HTML, whereas
			// Aspose.Email chooses the output format from the SaveOptions it is given.
			string html = htmlBody ?? "<pre>" + WebUtility.HtmlEncode(body ?? "") + "</pre>";
			byte[] bytes = Encoding.UTF8.GetBytes(html);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
