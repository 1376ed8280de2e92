/*
 * Renders a report DataSet as one HTML page. Generate treats the first Docs row as the item and
 * any later rows as its sub items. It lists the Activities rows newest first, labels each row with
 * the item or sub item it belongs to, and turns CreatedBy IDs into names through the Users table.
 * Text reads any cell as a string, with dates in the current culture and other values in the
 * invariant culture, and Encode HTML-escapes it. Row, Header, UserName and Date are small helpers
 * built on these.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web;
using SelraNia.Common.ClientDataSets;
using SelraNia.Server.Common.Resources;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// The quick report of an item (QuickReportHandler): an HTML page with the item, a table of its sub items
	/// (each linking to its own quick report) and the updates of the item and its sub items, newest first.
	/// Captions from the Strings resources in the caller's culture (BaseHandler sets the session's).
	/// </summary>
	public static class QuickReport
	{
		public static string Generate(CDocDataSet data, long accountID, string url)
		{
			// Returns an empty string instead of a page when data is null or Docs is missing or
			// empty.
			if (data == null || !data.Tables.Contains("Docs") || data.Tables["Docs"].Rows.Count == 0)
			{
				return "";
			}
			DataTable docs = data.Tables["Docs"];
			DataRow primary = docs.Rows[0];
			// Maps DocID text to subject for every row, the primary row included; a repeated DocID
			// keeps the last subject.
			Dictionary<string, string> subjects = new Dictionary<string, string>();
			foreach (DataRow doc in docs.Rows)
			{
				if (doc.RowState != DataRowState.Deleted)
				{
					subjects[Text(doc, "DocID")] = Text(doc, "Subject");
				}
			}

			StringBuilder html = new StringBuilder();
			html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\" /><title>").Append(Encode(Text(primary, "Subject"))).Append("</title><style>")
				.Append("body{font-family:Arial,sans-serif;font-size:10pt}table{border-collapse:collapse;width:100%;margin-bottom:10pt}")
				.Append("td,th{border:1px solid #bbb;padding:2pt 4pt;text-align:start;vertical-align:top}th{background:#eee}")
				.Append("</style></head><body>");
			html.Append("<h1>").Append(Encode(Text(primary, "Subject"))).Append("</h1>");
			html.Append("<table class=\"item\">");
			// The Reference caption is looked up by name in the resources, in Strings.Culture.
			Row(html, Strings.ResourceManager.GetString("Reference", Strings.Culture), Text(primary, "Reference"));
			Row(html, Strings.StartDate, Text(primary, "StartDate"));
			Row(html, Strings.DueDate, Text(primary, "DueDate"));
			Row(html, Strings.ModifiedOn, Text(primary, "ModifiedOn"));
			html.Append("</table>");
			string description = Text(primary, "DescriptionHTML");
			if (!string.IsNullOrEmpty(description))
			{
				// DescriptionHTML is written as it stands, without going through Encode, so its
				// markup is rendered.
				html.Append("<div class=\"description\">").Append(description).Append("</div>");
			}

			// The sub item table appears only when Docs has more than one row, and it starts from
			// index 1.
			if (docs.Rows.Count > 1)
			{
				html.Append("<h2>").Append(Encode(Strings.SubItems)).Append("</h2><table class=\"subitems\">");
				Header(html, Strings.Subject, Strings.StartDate, Strings.DueDate, Strings.ModifiedOn);
				for (int i = 1; i < docs.Rows.Count; i++)
				{
					DataRow doc = docs.Rows[i];
					if (doc.RowState == DataRowState.Deleted)
					{
						continue;
					}
					string subject = Encode(Text(doc, "Subject"));
					if (!string.IsNullOrEmpty(url))
					{
						// The whole URL, with ?documentID= and the DocID added, is
						// attribute-encoded. With no url, the subject stays plain text.
						subject = "<a href=\"" + HttpUtility.HtmlAttributeEncode(url + "?documentID=" + Text(doc, "DocID")) + "\">" + subject + "</a>";
					}
					html.Append("<tr><td>").Append(subject).Append("</td><td>").Append(Encode(Text(doc, "StartDate")))
						.Append("</td><td>").Append(Encode(Text(doc, "DueDate"))).Append("</td><td>").Append(Encode(Text(doc, "ModifiedOn"))).Append("</td></tr>");
				}
				html.Append("</table>");
			}

			if (data.Tables.Contains("Activities") && data.Tables["Activities"].Rows.Count > 0)
			{
				List<DataRow> activities = new List<DataRow>();
				foreach (DataRow activity in data.Tables["Activities"].Rows)
				{
					if (activity.RowState != DataRowState.Deleted)
					{
						activities.Add(activity);
					}
				}
				// Comparing b with a sorts newest first. Rows whose CreatedOn is missing or not a
				// DateTime get DateTime.MinValue and end up last.
				activities.Sort((a, b) => Date(b, "CreatedOn").CompareTo(Date(a, "CreatedOn")));
				html.Append("<h2>").Append(Encode(Strings.Activities)).Append("</h2><table class=\"updates\">");
				Header(html, Strings.Date, Strings.CreatedBy, Strings.Subject, Strings.Update);
				foreach (DataRow activity in activities)
				{
					// QuickReportHandler marks a sub item's update with the negated DocID in CreatedByDelegate
					string itemSubject = Text(primary, "Subject");
					long marker;
					// A value such as -42 is looked up as DocID "42". If it is found, the row
					// shows that sub item's subject; otherwise it shows the item's subject.
					if (long.TryParse(Text(activity, "CreatedByDelegate"), out marker) && marker < 0)
					{
						string subItemSubject;
						if (subjects.TryGetValue((-marker).ToString(CultureInfo.InvariantCulture), out subItemSubject))
						{
							itemSubject = subItemSubject;
						}
					}
					html.Append("<tr><td>").Append(Encode(Text(activity, "CreatedOn"))).Append("</td><td>").Append(Encode(UserName(data, Text(activity, "CreatedBy"))))
						.Append("</td><td>").Append(Encode(itemSubject)).Append("</td><td>").Append(Encode(Text(activity, "Description"))).Append("</td></tr>");
				}
				html.Append("</table>");
			}
			html.Append("</body></html>");
			return html.ToString();
		}

		/// <summary>
		/// Skips the whole row when the value is empty, so a blank date prints no line at all.
		/// </summary>
		private static void Row(StringBuilder html, string caption, string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				html.Append("<tr><th>").Append(Encode(caption)).Append("</th><td>").Append(Encode(value)).Append("</td></tr>");
			}
		}

		private static void Header(StringBuilder html, params string[] captions)
		{
			html.Append("<tr>");
			foreach (string caption in captions)
			{
				html.Append("<th>").Append(Encode(caption)).Append("</th>");
			}
			html.Append("</tr>");
		}

		/// <summary>
		/// Compares IDs as invariant text and falls back to the raw ID when there is no Users
		/// table, no PrincipalID column or no match.
		/// </summary>
		private static string UserName(DataSet data, string principalID)
		{
			if (data.Tables.Contains("Users") && data.Tables["Users"].Columns.Contains("PrincipalID"))
			{
				foreach (DataRow user in data.Tables["Users"].Rows)
				{
					if (user.RowState != DataRowState.Deleted && Text(user, "PrincipalID") == principalID)
					{
						return Text(user, "PrincipalName");
					}
				}
			}
			return principalID;
		}

		/// <summary>
		/// Gives DateTime.MinValue for a missing column, a DBNull value or a value that is not a
		/// DateTime.
		/// </summary>
		private static DateTime Date(DataRow row, string column)
		{
			if (row.Table.Columns.Contains(column) && !row.IsNull(column) && row[column] is DateTime)
			{
				return (DateTime)row[column];
			}
			return DateTime.MinValue;
		}

		/// <summary>
		/// A missing column or a DBNull value gives "". A DateTime equal to MinValue also gives "",
		/// so unset dates print blank; other dates use the current culture's short "g" pattern.
		/// </summary>
		private static string Text(DataRow row, string column)
		{
			if (!row.Table.Columns.Contains(column) || row.IsNull(column))
			{
				return "";
			}
			object value = row[column];
			if (value is DateTime)
			{
				DateTime date = (DateTime)value;
				return date == DateTime.MinValue ? "" : date.ToString("g", CultureInfo.CurrentCulture);
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Treats null as "" before HTML-encoding.
		/// </summary>
		private static string Encode(string text)
		{
			return HttpUtility.HtmlEncode(text ?? "");
		}
	}
}
