/*
 * Renders a client document data set as an HTML page, which can also be written to a temporary
 * file. CreatePreviewHtml first calls the abstract EnsurePrintData, which a subclass can implement
 * through the static helper of the same name. That helper copies the data, fills in Docs rows that
 * hold nothing but a DocID from cache or server, and merges in activities when the options ask for
 * updates. The first Docs row is printed as the primary item and later rows as sub items. Each
 * item gets a heading, an attributes table and tables of its attachments and updates matched by
 * DocID, while subclass hooks supply fit-to-page tags, the logo link and final page fitting.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using SelraNia.Common.ClientDataSets;

namespace SelraNia.Common.DocPreview
{
    /// <summary>
    /// Prints a client document data set (an item with its sub items, attachments and updates) as an HTML page.
    /// The subclass supplies the data the print needs, the logo link and the page fitting.
    /// </summary>
    public abstract class BaseCDocPrinter
    {
        /// <summary>
        /// The table and column names below are looked up by name. When a data set lacks one of
        /// them, that part of the print is skipped rather than failing.
        /// </summary>
        private const string DocsTable = "Docs";
        private const string ActivitiesTable = "Activities";
        private const string AttachmentsTable = "Attachments";
        private const string DocIDColumn = "DocID";

        protected BaseCDocPrinter(long userID, PrintOptions options)
        {
            UserID = userID;
            // A null argument becomes default options, and the setter is private, so Options is
            // never null.
            Options = options ?? new PrintOptions();
        }

        public long UserID { get; private set; }

        public PrintOptions Options { get; private set; }

        /// <summary>Extra HTML (style or meta tags) that makes the page fit the printed page.</summary>
        protected abstract string GetCustomFitToPageHtmlTags();

        /// <summary>The data to print: <paramref name="data"/> completed with what the options ask for.</summary>
        protected abstract CDocDataSet EnsurePrintData(long userId, CDocDataSet data, PrintOptions options);

        /// <summary>The absolute link of the logo printed at the top of the page.</summary>
        protected abstract string CreatePrintLogoLink();

        /// <summary>Fits the finished HTML to the printed page (called when the options ask for it).</summary>
        protected virtual string FitHtmlToPage(string html)
        {
            return html;
        }

        /// <summary>
        /// Completes print data: an item that comes without its rows is read (from the cache, or from the server
        /// when the cache does not have it), and the updates (activities) the options ask for are added.
        /// </summary>
        protected static CDocDataSet EnsurePrintData(
            long userId,
            CDocDataSet data,
            PrintOptions options,
            Func<ItemRef, CDocDataSet> getItemActivities,
            Func<ItemRef, CDocDataSet> getItemFromCache,
            Func<ItemRef, CDocDataSet> getItemFromServer)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            options = options ?? new PrintOptions();
            // All merges go into this copy, so the caller's data set is left unchanged.
            CDocDataSet result = (CDocDataSet)data.Copy();

            // Without a Docs table or a DocID column there is nothing to complete, so the copy is
            // returned as it is.
            if (!result.Tables.Contains(DocsTable) || !result.Tables[DocsTable].Columns.Contains(DocIDColumn))
            {
                return result;
            }

            DataTable docs = result.Tables[DocsTable];
            // This is computed once, before the loop. If the data already carries any activity
            // rows, no item's updates are fetched. Activities merged for one item do not stop the
            // fetch for the next item.
            bool hasActivities = result.Tables.Contains(ActivitiesTable) && result.Tables[ActivitiesTable].Rows.Count > 0;

            // Rows.Count is read on every pass, so any Docs rows that a merge appends are visited
            // as well.
            for (int i = 0; i < docs.Rows.Count; i++)
            {
                DataRow docRow = docs.Rows[i];
                if (docRow.RowState == DataRowState.Deleted || docRow.IsNull(DocIDColumn))
                {
                    continue;
                }

                var itemRef = new ItemRef(Convert.ToInt64(docRow[DocIDColumn], CultureInfo.InvariantCulture));
                // Primary is decided by position alone. If row 0 is deleted or has no DocID, no
                // row in this pass is treated as primary.
                bool isPrimary = i == 0;

                if (IsOnlyReference(docRow))
                {
                    // The cache is asked first. The server is asked only when the cache gives null
                    // or no cache function is passed. When both give null, the row stays a bare
                    // reference.
                    CDocDataSet full = (getItemFromCache != null ? getItemFromCache(itemRef) : null)
                        ?? (getItemFromServer != null ? getItemFromServer(itemRef) : null);
                    if (full != null)
                    {
                        MergeInto(result, full);
                    }
                }

                // The primary item follows ItemDisplayUpdates and every later row follows
                // SubItemDisplayUpdates.
                bool wantUpdates = isPrimary ? options.ItemDisplayUpdates : options.SubItemDisplayUpdates;
                if (wantUpdates && !hasActivities && getItemActivities != null)
                {
                    CDocDataSet activities = getItemActivities(itemRef);
                    if (activities != null)
                    {
                        MergeInto(result, activities);
                    }
                }
            }

            return result;
        }

        /// <summary>Writes the HTML print of <paramref name="doc"/> into a new file and returns the file's path.</summary>
        public string CreatePreviewFile(CDocDataSet doc)
        {
            string html = CreatePreviewHtml(doc);
            string folder = Path.Combine(Path.GetTempPath(), "SelraNiaPreview");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".html");
            // Each call writes a new file, named by a fresh GUID, in the SelraNiaPreview folder
            // under the temp path. CreateDirectory does nothing when that folder already exists.
            File.WriteAllText(path, html, Encoding.UTF8);
            return path;
        }

        /// <summary>The HTML print of <paramref name="doc"/>.</summary>
        public string CreatePreviewHtml(CDocDataSet doc)
        {
            // The print always works on the data returned by the subclass's EnsurePrintData, never
            // on doc directly.
            CDocDataSet data = EnsurePrintData(UserID, doc, Options);
            var html = new StringBuilder();

            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\" />");
            if (Options.FitToPage)
            {
                // The subclass's tags go into the head ahead of the built-in style block.
                html.Append(GetCustomFitToPageHtmlTags());
            }
            html.Append("<style>body{font-family:Arial,sans-serif;font-size:10pt}table{border-collapse:collapse;margin-bottom:8pt}")
                .Append("td,th{border:1px solid #999;padding:2pt 4pt;text-align:start;vertical-align:top}h1{font-size:14pt}h2{font-size:12pt}</style>");
            html.Append("</head><body>");

            string logo = CreatePrintLogoLink();
            if (!string.IsNullOrEmpty(logo))
            {
                // The logo link is attribute-encoded so that quotes or ampersands in it cannot
                // break the src attribute.
                html.Append("<img class=\"print-logo\" src=\"").Append(HttpUtility.HtmlAttributeEncode(logo)).Append("\" alt=\"\" />");
            }

            DataTable docs = data.Tables.Contains(DocsTable) ? data.Tables[DocsTable] : null;
            if (docs != null)
            {
                for (int i = 0; i < docs.Rows.Count; i++)
                {
                    DataRow docRow = docs.Rows[i];
                    // A deleted row is skipped but keeps its index, so if row 0 is deleted, the
                    // next row is printed as a sub item.
                    if (docRow.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    bool isPrimary = i == 0;
                    // When sub items are off, the first non-primary row ends the loop, so only row
                    // 0 is printed.
                    if (!isPrimary && !Options.SubItemDisplaySubItems)
                    {
                        break;
                    }

                    AppendItem(html, data, docRow, isPrimary);
                }
            }

            html.Append("</body></html>");
            string result = html.ToString();
            return Options.FitToPage ? FitHtmlToPage(result) : result;
        }

        private void AppendItem(StringBuilder html, CDocDataSet data, DataRow docRow, bool isPrimary)
        {
            DataTable docs = docRow.Table;
            // A missing Subject column or a null subject gives an empty heading.
            string subject = docs.Columns.Contains("Subject") && !docRow.IsNull("Subject") ? docRow["Subject"].ToString() : string.Empty;
            html.Append(isPrimary ? "<h1>" : "<h2>").Append(HttpUtility.HtmlEncode(subject)).Append(isPrimary ? "</h1>" : "</h2>");

            bool attributes = isPrimary ? Options.ItemDisplayAttributes : Options.SubItemDisplayAttributes;
            if (attributes)
            {
                html.Append("<table class=\"attributes\">");
                foreach (DataColumn column in docs.Columns)
                {
                    // Null values and binary columns are left out. Each label is the column's
                    // Caption, which DataColumn sets to the column name unless it is given another
                    // value.
                    if (docRow.IsNull(column) || column.DataType == typeof(byte[]))
                    {
                        continue;
                    }

                    html.Append("<tr><th>").Append(HttpUtility.HtmlEncode(column.Caption)).Append("</th><td>")
                        .Append(HttpUtility.HtmlEncode(FormatValue(docRow[column]))).Append("</td></tr>");
                }
                html.Append("</table>");
            }

            // With no DocID column, docID stays null and AppendChildRows then does not filter, so
            // every row of the child table is listed under this item.
            object docID = docs.Columns.Contains(DocIDColumn) ? docRow[DocIDColumn] : null;

            if (isPrimary && Options.ItemDisplayAttachments)
            {
                // Attachments are printed only for the primary item, with no limit on their
                // number.
                AppendChildRows(html, data, AttachmentsTable, docID, int.MaxValue, "attachments");
            }

            bool updates = isPrimary ? Options.ItemDisplayUpdates : Options.SubItemDisplayUpdates;
            int numUpdates = isPrimary ? Options.ItemNumUpdates : Options.SubItemNumUpdates;
            if (updates && numUpdates != 0)
            {
                // A negative count, such as the default -1, means all rows, and 0 skips the table.
                // For example, 3 prints the first three matching rows.
                AppendChildRows(html, data, ActivitiesTable, docID, numUpdates < 0 ? int.MaxValue : numUpdates, "updates");
            }
        }

        private static void AppendChildRows(StringBuilder html, DataSet data, string tableName, object docID, int max, string cssClass)
        {
            // When the table is present, an HTML table element is written even if no row matches.
            if (!data.Tables.Contains(tableName))
            {
                return;
            }

            DataTable table = data.Tables[tableName];
            // The match uses Equals on boxed values, so the types must agree as well as the
            // values. For example, a long DocID of 5 does not match an int 5.
            bool filterByDoc = docID != null && table.Columns.Contains(DocIDColumn);
            int count = 0;

            html.Append("<table class=\"").Append(cssClass).Append("\">");
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted || (filterByDoc && !Equals(row[DocIDColumn], docID)))
                {
                    continue;
                }

                // With max 3, the counts 0, 1 and 2 pass and the fourth matching row sees 3 >= 3
                // and stops the loop.
                if (count++ >= max)
                {
                    break;
                }

                html.Append("<tr>");
                foreach (DataColumn column in table.Columns)
                {
                    if (column.DataType == typeof(byte[]))
                    {
                        continue;
                    }

                    html.Append("<td>").Append(row.IsNull(column) ? string.Empty : HttpUtility.HtmlEncode(FormatValue(row[column]))).Append("</td>");
                }
                html.Append("</tr>");
            }
            html.Append("</table>");
        }

        /// <summary>
        /// Returns true when every column other than DocID is null. A table whose only column is
        /// DocID therefore always counts as a reference.
        /// </summary>
        private static bool IsOnlyReference(DataRow docRow)
        {
            foreach (DataColumn column in docRow.Table.Columns)
            {
                if (column.ColumnName != DocIDColumn && !docRow.IsNull(column))
                {
                    return false;
                }
            }

            return true;
        }

        private static void MergeInto(CDocDataSet target, DataSet source)
        {
            // Constraints are turned off during the merge. Merge is called with preserveChanges
            // false and MissingSchemaAction.Ignore, so tables and columns the target lacks are
            // dropped. If turning constraints back on throws ConstraintException, they stay off so
            // the print can still go on.
            bool enforce = target.EnforceConstraints;
            target.EnforceConstraints = false;
            target.Merge(source, false, MissingSchemaAction.Ignore);
            try
            {
                target.EnforceConstraints = enforce;
            }
            catch (ConstraintException)
            {
                target.EnforceConstraints = false;
            }
        }

        /// <summary>
        /// Dates use the "g" pattern, which gives the short date and short time of the current
        /// culture. Every other value goes through Convert.ToString with that same culture.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("g", CultureInfo.CurrentCulture);
            }

            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }
}
