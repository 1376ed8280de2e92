/*
 * Builds an RSS 2.0 XML string from a list of items. ToRss writes a channel whose description
 * names the selected view, or says Dashboard. It then writes one item element per non-null item,
 * with a title, link, description, optional author, a non-permalink guid holding the DocID, and an
 * RFC 1123 pubDate. Utf8StringWriter makes the XML declaration read UTF-8 although the text is
 * collected in a StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
	/// <summary>
	/// Writes the dashboard items as an RSS 2.0 feed (ServerDashboardModal.GetDataRSS): one entry per item, linking to
	/// the item in the web client (?p=Item&amp;DocID=..&amp;UserID=.., as the reports link to items).
	/// </summary>
	public static class RSSItemsHelper
	{
		public static string ToRss(string httpRoot, List<Item> items, long principalID, Selected selected)
		{
			string root = httpRoot ?? string.Empty;
			// Links carry the selected delegate when one is set, otherwise the principal: with
			// DelegateID 0 and principal 12, each link ends in UserID=12.
			long userID = (selected != null && selected.DelegateID > 0) ? selected.DelegateID : principalID;

			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = false, Indent = true, Encoding = Encoding.UTF8 };
			// A plain StringWriter reports UTF-16, which XmlWriter would write into the
			// declaration; Utf8StringWriter reports UTF-8 instead.
			using (StringWriter sw = new Utf8StringWriter(sb))
			using (XmlWriter writer = XmlWriter.Create(sw, settings))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement("rss");
				writer.WriteAttributeString("version", "2.0");
				writer.WriteStartElement("channel");
				writer.WriteElementString("title", "SelraNia");
				writer.WriteElementString("link", root);
				writer.WriteElementString("description", selected != null ? "View " + selected.ViewID : "Dashboard");

				if (items != null)
				{
					foreach (Item item in items)
					{
						if (item == null)
						{
							continue;
						}
						// The query is appended directly to root with no separator added: root
						// "/app/" gives "/app/?p=Item&DocID=5&UserID=12".
						string link = root + "?p=Item&DocID=" + item.DocID + "&UserID=" + userID;
						writer.WriteStartElement("item");
						writer.WriteElementString("title", item.Subject ?? string.Empty);
						writer.WriteElementString("link", link);
						// Uses the plain-text description first, then the raw Description, then an
						// empty string.
						writer.WriteElementString("description", item.DescriptionText ?? item.Description ?? string.Empty);
						if (item.From != null && !string.IsNullOrEmpty(item.From.Name))
						{
							writer.WriteElementString("author", item.From.Name);
						}
						writer.WriteStartElement("guid");
						writer.WriteAttributeString("isPermaLink", "false");
						writer.WriteString(item.DocID.ToString(CultureInfo.InvariantCulture));
						writer.WriteEndElement();
						// Uses the first non-null of ModifiedOn, PublishedDate and CreatedOn; when
						// all are null, no pubDate is written.
						DateTime? date = item.ModifiedOn ?? item.PublishedDate ?? item.CreatedOn;
						if (date.HasValue)
						{
							// The "r" pattern always labels the time GMT, so the value is
							// converted to UTC first.
							writer.WriteElementString("pubDate", date.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
						}
						writer.WriteEndElement();
					}
				}

				// Closes channel, then rss, in that order.
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
			return sb.ToString();
		}

		/// <summary>
		/// Used only to change the Encoding that XmlWriter reads; the text still goes into the
		/// given StringBuilder, formatted with the invariant culture.
		/// </summary>
		private class Utf8StringWriter : StringWriter
		{
			public Utf8StringWriter(StringBuilder sb) : base(sb, CultureInfo.InvariantCulture)
			{
			}

			public override Encoding Encoding
			{
				get { return Encoding.UTF8; }
			}
		}
	}
}
