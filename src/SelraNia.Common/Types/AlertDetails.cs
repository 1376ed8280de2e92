/*
 * Carries one alert mail's sender, recipients, reply address, subject, body and attached files;
 * both constructors begin with an empty, non-null attachment list.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Common.Types
{
	/// <summary>A system alert mail: addresses, subject, body and files.</summary>
	[Serializable]
	public class AlertDetails
	{
		public AlertDetails()
		{
			Attachments = new List<AttachmentDetails>();
		}

		/// <summary>
		/// Chaining to this() creates Attachments before the four main fields are set.
		/// </summary>
		public AlertDetails(string from, string to, string subject, string body)
			: this()
		{
			From = from;
			To = to;
			Subject = subject;
			Body = body;
		}

		public string From { get; set; }
		public string To { get; set; }
		public string CC { get; set; }
		public string ReplyTo { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public List<AttachmentDetails> Attachments { get; set; }
	}
}
