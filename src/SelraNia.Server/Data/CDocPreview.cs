/*
 * Renders the tables of a CDocDataSet as HTML. The public entry points decide whether sub items
 * and updates appear and whether the result is wrapped in a full page. Body walks the live Docs
 * rows: the first is the primary item under an h1, and later rows become h2 sub items only when
 * sub items are wanted. AppendDoc fills a details table, custom fields, the description,
 * attachments (primary only) and updates, matching rows to the item through DocID. Text is
 * HTML-encoded except the DescriptionHTML and RichDescription columns, and missing tables, columns
 * or nulls leave parts out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DocPreview;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// The HTML preview of an item held in a client data set (CDocDataSet): its subject, details, recipients,
	/// custom fields, attachments, sub items and updates. Used by DocumentHandler, WebLogic and the e-mail alerts.
	/// Captions from the Strings resources in the caller's culture.
	/// </summary>
	public class CDocPreview
	{
		/// <summary>
		/// A table missing from the data set just leaves its part of the preview out.
		/// </summary>
		private const string DocsTable = "Docs";
		private const string UsersTable = "Users";
		private const string RightsTable = "Rights";
		private const string ActivitiesTable = "Activities";
		private const string AttachmentsTable = "Attachments";
		private const string CustomFieldsTable = "CustomFields";

		private readonly bool webPreview;
		/// <summary>
		/// Used by GetHtml to include sub items, and by AppendDoc to lift the ten-update limit.
		/// </summary>
		private readonly bool fullPreview;

		/// <summary>
		/// With no arguments the preview is not for the web and is full.
		/// </summary>
		public CDocPreview() : this(false, true)
		{
		}

		/// <param name="webPreview">the preview is shown in a browser: a whole page with its own style</param>
		/// <param name="fullPreview">the preview also shows the sub items and every update</param>
		public CDocPreview(bool webPreview, bool fullPreview)
		{
			this.webPreview = webPreview;
			this.fullPreview = fullPreview;
		}

		/// <summary>The user the preview is made for.</summary>
		public long UserID { get; set; }

		/// <summary>A whole HTML page with the preview.</summary>
		public string GetHtml(CDocDataSet data)
		{
			return Page(Body(data, fullPreview, true));
		}

		/// <summary>The preview as a fragment for the web client: the item itself, without sub items.</summary>
		public string GetWebUIViewHtml(CDocDataSet data)
		{
			return "<div class=\"doc-preview\">" + Body(data, false, true) + "</div>";
		}

		/// <summary>The preview as a fragment for the web client, with the sub items and every update.</summary>
		public string GetFullWebUIViewHtml(CDocDataSet data)
		{
			return "<div class=\"doc-preview\">" + Body(data, true, true) + "</div>";
		}

		/// <summary>The preview as a host shows it: a whole page for e-mail, web and print, a fragment for the client.</summary>
		public static string HostPreview(CDocDataSet data, PreviewHost host)
		{
			// Client gets a fragment with updates and no sub items; Email a page without updates;
			// Print a page with sub items and every update; any other host a page with at most ten
			// updates per item.
			CDocPreview preview = new CDocPreview(host != PreviewHost.Client, host == PreviewHost.Print);
			string body = preview.Body(data, host == PreviewHost.Print, host != PreviewHost.Email);
			return host == PreviewHost.Client ? body : Page(body);
		}

		private static string Page(string body)
		{
			return "<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><style>"
				+ "body{font-family:Arial,sans-serif;font-size:10pt}table{border-collapse:collapse;margin-bottom:8pt}"
				+ "td,th{border:1px solid #bbb;padding:2pt 4pt;text-align:start;vertical-align:top}h1{font-size:14pt}h2{font-size:12pt}"
				+ "</style></head><body>" + body + "</body></html>";
		}

		private string Body(CDocDataSet data, bool withSubItems, bool withUpdates)
		{
			StringBuilder html = new StringBuilder();
			// Null data or no Docs table gives "" rather than an empty page body.
			if (data == null || !data.Tables.Contains(DocsTable))
			{
				return "";
			}
			DataTable docs = data.Tables[DocsTable];
			bool first = true;
			foreach (DataRow doc in docs.Rows)
			{
				if (doc.RowState == DataRowState.Deleted)
				{
					continue;
				}
				// Without sub items the loop stops at the second live row, so only the primary
				// item is shown.
				if (!first && !withSubItems)
				{
					break;
				}
				AppendDoc(html, data, doc, first, withUpdates);
				first = false;
			}
			return html.ToString();
		}

		private void AppendDoc(StringBuilder html, DataSet data, DataRow doc, bool primary, bool withUpdates)
		{
			// Null when there is no DocID column or it is null; BelongsTo then treats every row of
			// the other tables as this item's.
			object docID = Value(doc, "DocID");
			html.Append(primary ? "<h1>" : "<h2>").Append(Encode(Text(doc, "Subject"))).Append(primary ? "</h1>" : "</h2>");

			html.Append("<table class=\"details\">");
			AppendRow(html, Strings.From, UserName(data, Value(doc, "FromUser")));
			// Only the primary item may fall back to the Rights table for its recipients.
			AppendRow(html, Strings.Recipients, Recipients(data, doc, "Recipients", DocRightsEnum.To, primary));
			AppendRow(html, Strings.CC, Recipients(data, doc, "CCList", DocRightsEnum.CC, primary));
			// Looked up by name in Strings.Culture; if the resource is missing the caption is
			// encoded as "".
			AppendRow(html, Strings.ResourceManager.GetString("Reference", Strings.Culture), Text(doc, "Reference"));
			AppendRow(html, Strings.StartDate, Text(doc, "StartDate"));
			AppendRow(html, Strings.DueDate, Text(doc, "DueDate"));
			AppendRow(html, Strings.CreatedOn, Text(doc, "CreatedOn"));
			AppendRow(html, Strings.ModifiedOn, Text(doc, "ModifiedOn"));
			foreach (KeyValuePair<string, string> field in CustomFields(data, docID))
			{
				AppendRow(html, field.Key, field.Value);
			}
			html.Append("</table>");

			string description = Text(doc, "DescriptionHTML");
			if (string.IsNullOrEmpty(description))
			{
				// The text is encoded first, so the <br /> tags added afterwards stay markup.
				description = Encode(Text(doc, "DescriptionText")).Replace("\n", "<br />");
			}
			if (!string.IsNullOrEmpty(description))
			{
				html.Append("<div class=\"description\">").Append(description).Append("</div>");
			}

			if (primary && data.Tables.Contains(AttachmentsTable) && data.Tables[AttachmentsTable].Rows.Count > 0)
			{
				html.Append("<h3>").Append(Encode(Strings.Attachments)).Append("</h3><ul class=\"attachments\">");
				foreach (DataRow attachment in data.Tables[AttachmentsTable].Rows)
				{
					if (attachment.RowState == DataRowState.Deleted || !BelongsTo(attachment, docID))
					{
						continue;
					}
					string name = Text(attachment, "DisplayText");
					// DisplayText is preferred; Name is used when it is empty.
					html.Append("<li>").Append(Encode(string.IsNullOrEmpty(name) ? Text(attachment, "Name") : name)).Append("</li>");
				}
				html.Append("</ul>");
			}

			if (withUpdates && data.Tables.Contains(ActivitiesTable))
			{
				List<DataRow> activities = new List<DataRow>();
				foreach (DataRow activity in data.Tables[ActivitiesTable].Rows)
				{
					if (activity.RowState != DataRowState.Deleted && BelongsTo(activity, docID))
					{
						activities.Add(activity);
					}
				}
				// Without fullPreview an item with 25 updates shows its first 10, in table order.
				int max = fullPreview ? activities.Count : Math.Min(activities.Count, 10);
				if (max > 0)
				{
					html.Append("<h3>").Append(Encode(Strings.Activities)).Append("</h3><table class=\"updates\">");
					for (int i = 0; i < max; i++)
					{
						DataRow activity = activities[i];
						// RichDescription is appended as it is; the plain Description is encoded.
						string text = Text(activity, "RichDescription");
						if (string.IsNullOrEmpty(text))
						{
							text = Encode(Text(activity, "Description"));
						}
						html.Append("<tr><td>").Append(Encode(Text(activity, "CreatedOn"))).Append("</td><td>")
							.Append(Encode(UserName(data, Value(activity, "CreatedBy")))).Append("</td><td>").Append(text).Append("</td></tr>");
					}
					html.Append("</table>");
				}
			}
		}

		private static void AppendRow(StringBuilder html, string caption, string value)
		{
			// An empty value drops the whole row, caption included.
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			html.Append("<tr><th>").Append(Encode(caption)).Append("</th><td>").Append(Encode(value)).Append("</td></tr>");
		}

		private static IEnumerable<KeyValuePair<string, string>> CustomFields(DataSet data, object docID)
		{
			if (!data.Tables.Contains(CustomFieldsTable))
			{
				yield break;
			}
			foreach (DataRow field in data.Tables[CustomFieldsTable].Rows)
			{
				if (field.RowState == DataRowState.Deleted || !BelongsTo(field, docID))
				{
					continue;
				}
				string name = Text(field, "FieldName");
				// FieldDisplayString wins; otherwise the first non-empty of the string, float, int
				// and date columns, in that order. A field with no name or no value is not listed.
				string value = Text(field, "FieldDisplayString");
				if (string.IsNullOrEmpty(value))
				{
					foreach (string column in new[] { "StringValue", "FloatValue", "IntValue", "DateValue" })
					{
						value = Text(field, column);
						if (!string.IsNullOrEmpty(value))
						{
							break;
						}
					}
				}
				if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
				{
					yield return new KeyValuePair<string, string>(name, value);
				}
			}
		}

		private static string Recipients(DataSet data, DataRow doc, string column, DocRightsEnum right, bool primary)
		{
			string ids = Text(doc, column);
			// The list is split on commas or semicolons; numeric parts become user names and other
			// parts stay as written, so "12;x" gives the name of user 12, then "x".
			if (string.IsNullOrEmpty(ids) && primary && data.Tables.Contains(RightsTable))
			{
				// the Docs columns are filled for meetings only (DataUtil); a task's TO and CC are its Rights rows, as CDocDataSetConverter reads them
				ids = string.Join(",", data.Tables[RightsTable].Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && Convert.ToInt32(Value(r, "Right")) == (int)right)
					.Select(r => Convert.ToString(Value(r, "PrincipalID"), CultureInfo.InvariantCulture)));
			}
			if (string.IsNullOrEmpty(ids))
			{
				return "";
			}
			List<string> names = new List<string>();
			foreach (string part in ids.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long id;
				names.Add(long.TryParse(part.Trim(), out id) ? UserName(data, id) : part.Trim());
			}
			return string.Join(", ", names);
		}

		private static string UserName(DataSet data, object principalID)
		{
			if (principalID == null || principalID == DBNull.Value)
			{
				return "";
			}
			if (data.Tables.Contains(UsersTable) && data.Tables[UsersTable].Columns.Contains("PrincipalID"))
			{
				foreach (DataRow user in data.Tables[UsersTable].Rows)
				{
					// IDs are compared as invariant strings, so an int ID and a long ID with the
					// same digits match.
					if (user.RowState != DataRowState.Deleted && Equals(Convert.ToString(user["PrincipalID"], CultureInfo.InvariantCulture), Convert.ToString(principalID, CultureInfo.InvariantCulture)))
					{
						string name = Text(user, "PrincipalName");
						// PrincipalName is preferred, then Email; an ID with no user row is shown
						// as the ID itself.
						return string.IsNullOrEmpty(name) ? Text(user, "Email") : name;
					}
				}
			}
			return Convert.ToString(principalID, CultureInfo.InvariantCulture);
		}

		private static bool BelongsTo(DataRow row, object docID)
		{
			if (docID == null || !row.Table.Columns.Contains("DocID") || row.IsNull("DocID"))
			{
				// Rows of a table with no DocID column, or with a null DocID, count as belonging
				// to every item.
				return true;
			}
			return Equals(Convert.ToString(row["DocID"], CultureInfo.InvariantCulture), Convert.ToString(docID, CultureInfo.InvariantCulture));
		}

		private static object Value(DataRow row, string column)
		{
			// Null both for a missing column and for a database null.
			return row.Table.Columns.Contains(column) && !row.IsNull(column) ? row[column] : null;
		}

		private static string Text(DataRow row, string column)
		{
			object value = Value(row, column);
			if (value == null)
			{
				return "";
			}
			if (value is DateTime)
			{
				DateTime date = (DateTime)value;
				// Dates use the current culture's short "g" format; DateTime.MinValue reads as
				// empty.
				return date == DateTime.MinValue ? "" : date.ToString("g", CultureInfo.CurrentCulture);
			}
			return Convert.ToString(value, CultureInfo.CurrentCulture);
		}

		private static string Encode(string text)
		{
			// Null encodes to "".
			return HttpUtility.HtmlEncode(text ?? "");
		}
	}
}
