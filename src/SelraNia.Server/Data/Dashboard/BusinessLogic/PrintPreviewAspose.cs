/*
 * Fills a Word-format template with an item's data and exports it as page images, PDF, DOCX or
 * HTML, using Aspose.Words. OpenPrintPreviewFile has to run first: it loads PreviewDocument from
 * the attachment bytes, then calls TablesToDic. TablesToDic reads "[AB_SubItems...]" markers in
 * table header cells and fills three dictionaries that ReplaceSubItems and AddSubItemToRow read
 * later. Those dictionaries map a template ID to its table, a table index to the template IDs it
 * accepts, and that index to the field names in its header row. Placeholders are replaced as plain
 * text, or as HTML through AsposeReplaceHelper when the value looks like markup. The export
 * methods save whatever state the document has reached when they are called.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Aspose.Words;
using Aspose.Words.Saving;
using Aspose.Words.Tables;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public class PrintPreviewAspose : PrintPreview
    {

        #region Members

        /// <summary>
        /// The loaded document that every replacement changes and every export saves; it stays null
        /// until OpenPrintPreviewFile runs.
        /// </summary>
        protected Document PreviewDocument { get; set; }

        /// <summary>
        /// Maps a template ID to the table that lists its sub items. Key -1 is the table marked
        /// "[AB_SubItems]", which takes every child. Several IDs can point to the same table, and a
        /// later table replaces an earlier one for the same ID.
        /// </summary>
        private Dictionary<long, Table> TablesDic { get; set; } = new Dictionary<long, Table>();
        /// <summary>
        /// Keyed by table index: 0 is the all-children table and 1, 2, … are the policy tables in
        /// document order. Each list holds the placeholder names from the header row in cell order,
        /// so entry j names column j.
        /// </summary>
        private Dictionary<long, List<string>> TablesFieldsDic { get; set; } = new Dictionary<long, List<string>>();
        /// <summary>
        /// Maps a table index to the template IDs listed in its marker. Index 0 holds only -1.
        /// </summary>
        private Dictionary<long, List<long>> SubItemsTemplatesTablesDic { get; set; } = new Dictionary<long, List<long>>();
        #endregion

        #region Constructor

        public PrintPreviewAspose(long delegateID, long docID, AttachmentTypeEnum type = AttachmentTypeEnum.Pdf, Selected selected = null, string header = "") :
            base(delegateID, docID, type, selected, header) { }

        public PrintPreviewAspose(long delegateID, Item doc, AttachmentTypeEnum type = AttachmentTypeEnum.Pdf, Selected selected = null, string header = "") :
            base(delegateID, doc, type, selected, header)
        { }

        /// <summary>
        /// Collects every "[str_N]" token in the whole document text, where N is one or more
        /// digits, once per occurrence. For example, str "AB_Field" finds "[AB_Field_12]". The str
        /// value is inserted into the pattern as-is, so any regex syntax in it takes effect.
        /// </summary>
        public override List<string> GetDocContainsFromString(string str)
        {
            Regex regex = new Regex(@"\[" + str + @"_\d+\]");
            MatchCollection matchCollection = regex.Matches(PreviewDocument.Range.Text);

            List<string> outList = new List<string>();
            foreach (Match m in matchCollection)
            {
                outList.Add(m.Value);
            }
            return outList;
        }

        public PrintPreviewAspose(long delegateID, long docID, Attachment attachment, AttachmentTypeEnum type = AttachmentTypeEnum.Pdf, Selected selected = null, string header = "") :
            base(delegateID, docID, attachment, type, selected, header) { }


        public PrintPreviewAspose(long delegateID, long docID, string externalLinkFormat, string externalReplyEmail, AttachmentTypeEnum type = AttachmentTypeEnum.Pdf, Selected selected = null, string header = "", bool thinClient = false) :
            base(delegateID, docID, externalLinkFormat, externalReplyEmail, type, selected, header, thinClient)
        { }
        public PrintPreviewAspose(long delegateID, Item doc, Attachment attachment, AttachmentTypeEnum type = AttachmentTypeEnum.SQLAttachment, Selected selected = null, string header = "") :
            base(delegateID, doc, attachment, type, selected, header) { }

        #endregion
        #region Methods
        public override void OpenPrintPreviewFile(AttachmentTypeEnum type = AttachmentTypeEnum.Pdf)
        {
            Log.ServerLog.Debug("Enter OpenPrintPreviewFile");

            FilesModal filesModal = FilesModal.Modal;

            Log.ServerLog.Debug("OpenPrintPreviewFile: Load PrintPreview for TemplateID: " + PreviewItem.Template.ID);
            // An attachment passed to the constructor is used as-is. Otherwise the template
            // attachment is looked up for the principal's language and doc type.
            if (PreviewAttachment == null)
            {
                PreviewAttachment = TemplateModal.Modal.GetAttachment(PreviewPrincipal.PrincipalID, PreviewItem.Template.ID, PreviewPrincipal.Lang, PreviewItem.DocType, type);
                if (PreviewAttachment == null)
                {
                    Log.ServerLog.Debug("PrintPreview for TemplateID: " + PreviewItem.Template.ID + " is null");
                    Log.ServerLog.Debug($"PrintPreview Load Default PrintPreview TemplateID: 0");
                    // Fallback to template ID 0, which always asks for the Pdf attachment type
                    // whatever type was requested.
                    PreviewAttachment = TemplateModal.Modal.GetAttachment(PreviewPrincipal.PrincipalID, 0, PreviewPrincipal.Lang, PreviewItem.DocType, AttachmentTypeEnum.Pdf);
                }
            }

            MemoryStream mem = new MemoryStream(PreviewAttachment.BinaryData);
            Log.ServerLog.Debug("OpenPrintPreviewFile - Openning aspose doc");
            PreviewDocument = new Document(mem);
            Log.ServerLog.Debug("OpenPrintPreviewFile - Finished openning aspose doc");
            // This has to follow the load, because it rewrites the marker and header cells before
            // any placeholder replacement runs.
            TablesToDic();
            Log.ServerLog.Debug("Exit OpenPrintPreviewFile");

        }

        public override void ReplaceBookmark(string name, string value, bool isMatchCase = false, bool useBuilderFormatting = true)
        {
            // A null value becomes empty, so the marker is removed.
            value = value == null ? "" : value;

            // A value containing both '<' and '>' is treated as HTML and inserted through the
            // helper, which honours useBuilderFormatting. Any other value goes through a plain
            // range replace with whole-word matching off.
            if (value.Contains("<") && value.Contains(">"))
            {
                AsposeReplaceHelper replacer = new AsposeReplaceHelper(PreviewDocument);
                replacer.Replace(name, value, useBuilderFormatting);

            }
            else
            {
                // Line breaks and tabs are dropped, so the plain replacement stays on the marker's
                // own line.
                value = value.Replace("\r", "").Replace("\n", "").Replace("\t", "");
                PreviewDocument.Range.Replace(name, value, isMatchCase, false);
            }
        }
        /// <summary>
        /// Only the first cell of the first row of each body table is checked for a marker. A cell
        /// containing "[AB_SubItems]" marks the all-children table. Otherwise the whole cell must
        /// match "[AB_SubItems_&lt;ids&gt;]", ignoring case.
        /// </summary>
        private void TablesToDic()
        {
            Log.ServerLog.Debug("Enter TablesToDic");
            Regex regex = new Regex(@"^\[AB_SubItems_.+\]$", RegexOptions.IgnoreCase);
            DocumentBuilder db = new DocumentBuilder(PreviewDocument);
            long index = 1;

            foreach (Section section in PreviewDocument.Sections)
            {
                foreach (Table table in section.Body.Tables)
                {
                    if (table.Rows.Count > 0 && table.Rows[0].Cells.Count > 0)
                    {
                        Log.ServerLog.Debug("TablesToDic: ");
                        Cell cell = table.Rows[0].Cells[0];
                        string cellText = cell.GetText().Replace("\u0007", "").Trim();
                        bool change = false;
                        if (cellText.IndexOf("[AB_SubItems]", System.StringComparison.OrdinalIgnoreCase) != -1)//Table of all Children
                        {
                            // A second all-children table resets this entry and takes over key -1.
                            SubItemsTemplatesTablesDic[0] = new List<long>();
                            SubItemsTemplatesTablesDic[0].Add(-1);
                            TablesDic[-1] = table;
                            TableFieldsToDic(table, -1, 0);
                            change = true;
                        }
                        else if (cellText.IndexOf("[AB_SubItems", System.StringComparison.OrdinalIgnoreCase) != -1)
                        {

                            Match match = regex.Match(cellText); //check if it's a list of policies
                            if (match.Success)
                            {
                                // Worked example: "[AB_SubItems_12,15]" becomes "SubItems_12,15"
                                // and splits into ["SubItems", "12,15"]. Entry index gets [12,
                                // 15], and both IDs point to this table.
                                cellText = cellText.Replace("[AB_", "").Replace("]", "");
                                string[] ArrCellText = cellText.Split(new string[] { "_" }, StringSplitOptions.None);
                                if (ArrCellText.Length > 1)
                                {
                                    SubItemsTemplatesTablesDic[index] = new List<long>();
                                    string[] ArrPolicies = ArrCellText[1].Split(',');
                                    foreach (string policyID in ArrPolicies)
                                    {
                                        long templateID = -1;
                                        // Only IDs that parse and are not negative are kept, so -1
                                        // stays reserved for the all-children table.
                                        if (long.TryParse(policyID, out templateID) && templateID > -1)
                                        {
                                            SubItemsTemplatesTablesDic[index].Add(templateID);
                                            TablesDic[templateID] = table;
                                            // Header names are read once per table, using the
                                            // first valid template ID of its list for the labels.
                                            if (!TablesFieldsDic.ContainsKey(index))
                                            {
                                                TableFieldsToDic(table, templateID, index);
                                            }

                                            change = true;
                                        }
                                    }
                                    // The index advances for each marker with an underscore part,
                                    // even when none of its IDs parse.
                                    index++;
                                }
                            }
                        }
                        if (change)
                        {
                            // Also removes the title TableFieldsToDic just wrote into this first
                            // header cell. Column 0 of the header therefore ends up empty, while
                            // column 0 of each data row gets the document link.
                            cell.FirstParagraph.ChildNodes.Clear();
                            db.MoveTo(cell.FirstParagraph);
                            db.Write(""); //clearing cell
                        }
                    }
                }
            }
            Log.ServerLog.Debug("Exit TablesToDic");
        }

        /// <summary>
        /// Replaces each header placeholder with a display title and stores the raw placeholder
        /// names for AddSubItemToRow. For the all-children table, templateID is -1, and no labels
        /// are used if the template lookup returns null.
        /// </summary>
        private void TableFieldsToDic(Table table, long templateID, long index)
        {
            DocumentBuilder db = new DocumentBuilder(PreviewDocument);
            Log.ServerLog.Debug($"Enter TablesToDic TemplateID: {templateID}");
            TablesFieldsDic[index] = new List<string>();


            var template = TemplateModal.Modal.GetTemplate(DelegateID, templateID, false);
            Dictionary<string, ABFieldsLabel> fieldsLabelDic = new Dictionary<string, ABFieldsLabel>();
            if (template != null)
            {
                if (template.FieldsLabels != null)
                {
                    foreach (var fieldLabel in template.FieldsLabels)
                    {
                        // Labels without a field ID are keyed by lower-cased name, and the rest by
                        // their numeric field ID as text.
                        var key = fieldLabel.FieldID == -1 ? fieldLabel.Name.ToLower() : fieldLabel.FieldID.ToString();
                        Dictionary<string, string> englishFieldLabelMapping = new Dictionary<string, string>()
                        {
                            ["To"] = "TO",
                            ["Cc"] = "CC",
                            ["CreationDate"] = "CreatedOn",
                            ["CreationDate"] = "CreatedOn",
                            ["Creator"] = "CreatedBy",
                            ["AttachmentList"] = "Attachments"
                        };
                        if (englishFieldLabelMapping.ContainsKey(key))
                        {
                            key = englishFieldLabelMapping[key];
                        }
                        // For duplicate keys the first label is kept and the rest are only logged.
                        if (fieldsLabelDic.ContainsKey(key))
                        {
                            Log.GetLog().Error("Exists duplicate field in label fields. fieldID: " + key);
                        }
                        else
                        {
                            fieldsLabelDic.Add(key, fieldLabel);
                        }
                    }
                }
            }

            foreach (Cell cell in table.Rows[0].Cells)
            {
                // Worked example: "[Subject]" followed by the cell-end character becomes
                // "Subject". The first cell yields its marker text without brackets, and the name
                // list keeps it so positions stay aligned with columns.
                var cellText = cell.GetText().Replace("[", "").Replace("]", "").Replace("\u0007", "").Trim();

                ABFieldsLabel fieldLabel = null;
                if (fieldsLabelDic.ContainsKey(cellText.ToLower()))
                {
                    fieldLabel = fieldsLabelDic[cellText.ToLower()];
                }

                var fieldTitle = this.GetFieldTitleByName(cellText, fieldLabel);
                cell.FirstParagraph.ChildNodes.Clear();
                db.MoveTo(cell.FirstParagraph);
                db.Write(fieldTitle);


                TablesFieldsDic[index].Add(cellText);
            }
            Log.ServerLog.Debug("Exit TablesToDic");

        }
        /// <summary>
        /// Appends one cloned row per sub item to the table for its template ID, or to the
        /// all-children table when that ID has none. Sub items matching neither are skipped.
        /// </summary>
        public override void ReplaceSubItems()
        {
            DocumentBuilder builder = new DocumentBuilder(PreviewDocument);

            Dictionary<long, long> dicRowsByTable = new Dictionary<long, long>();
            PreviewItem.SubItems.ForEach(subItem =>
            {
                long templateID = subItem.Template.ID;
                if (!TablesDic.ContainsKey(templateID))
                    templateID = -1;//we didn't find a table with the policy, we'll check this subitems with the table with all children
                if (TablesDic.ContainsKey(templateID))
                {
                    Table tables = TablesDic[templateID];

                    if (tables != null)
                    {
                        long rowAmount = 1;
                        // Returns the first table index whose list contains the ID. When none
                        // does, the default pair gives index 0.
                        var templatesTable = SubItemsTemplatesTablesDic.FirstOrDefault(d => d.Value.Contains(templateID)).Key; //Match template to table

                        // Keeps the table's original row count from its first use. Later sub items
                        // keep cloning the same template row, even though appended rows have
                        // raised Rows.Count.
                        if (!dicRowsByTable.ContainsKey(templatesTable))
                        {
                            rowAmount = tables.Rows.Count;
                            dicRowsByTable[templatesTable] = rowAmount;
                        }
                        else
                        {
                            rowAmount = dicRowsByTable[templatesTable]; //we already found rows by this table (before we replace the links)
                        }
                        // With a header plus at least one row, row 1 is the formatting template.
                        // With only a header, the header itself is cloned.
                        Row row = rowAmount > 1 ? tables.Rows[1] : tables.Rows[0]; //clone the second row if we alredy have rows. first to view the already tables data
                        Row newRow = row.Clone(true) as Row;

                        tables.AppendChild(newRow);  //add the cloned row at the end of the table

                        AddSubItemToRow(templateID, subItem, newRow, builder);
                    }
                }
            });

            // Worked example: header H, template row T, and three sub items give H, T, C1, C2, C3.
            // Removing rowAmount-1 = 1 row at index 1 leaves H, C1, C2, C3. A header-only table
            // removes nothing.
            dicRowsByTable.Keys.ToList().ForEach(i =>
            {
                // Finds the table through the first template ID of that index, which is -1 for
                // index 0.
                Table tables = TablesDic[SubItemsTemplatesTablesDic[i][0]];
                var rowAmount = dicRowsByTable[i];
                if (rowAmount > 1)
                {
                    for (int j = 1; j < rowAmount; j++)
                    {
                        tables.Rows.RemoveAt(1); //removing the template rows (kept until now because we needed the formating)
                    }
                }

            });


        }
        public override void ReplaceSubItemsFull()
        {
            DocumentBuilder builder = new DocumentBuilder(PreviewDocument);
            // The check and search are case-sensitive and use only the first marker, cut at the
            // first ']' after it.
            if (PreviewDocument.Range.Text.Contains("[AB_DocSubItemsFull"))
            {
                string subItemsFullSubstring = PreviewDocument.Range.Text.Substring(PreviewDocument.Range.Text.IndexOf("[AB_DocSubItemsFull"));
                subItemsFullSubstring = subItemsFullSubstring.Substring(0, subItemsFullSubstring.IndexOf("]") + 1);
                List<long> templateIDsList = new List<long>();
                string cellText = subItemsFullSubstring.Replace("[AB_", "").Replace("]", "");
                // Worked example: "[AB_DocSubItemsFull_3, 7]" becomes "DocSubItemsFull_3, 7". Its
                // ID part "3, 7" loses its spaces and yields IDs 3 and 7.
                string[] ArrCellText = cellText.Split(new string[] { "_" }, StringSplitOptions.None);
                if (ArrCellText.Length > 1 && ArrCellText[1].Length > 0)
                {
                    string[] ArrPolicies = ArrCellText[1].Replace(" ", "").Split(',');
                    foreach (string policyID in ArrPolicies)
                    {
                        long templateID = -1;
                        if (long.TryParse(policyID, out templateID) && templateID > -1)
                        {
                            templateIDsList.Add(templateID);
                        }
                    }
                }
                string html = "";
                PreviewItem.SubItems.ForEach(subItem =>
                {
                    // An empty ID list selects every sub item.
                    if (templateIDsList.Count == 0 || templateIDsList.Contains(subItem.Template.ID))
                    {
                        PrintPreview printPreview;
                        if (subItem.DocID > 0)
                        {
                            // A sub item with a positive DocID is rendered by ID. Otherwise the
                            // item object itself is used. Each rendered HTML document is appended
                            // in sub-item order.
                            printPreview = new PrintPreviewAspose(DelegateID, subItem.DocID);
                        }
                        else
                        {
                            printPreview = new PrintPreviewAspose(DelegateID, subItem);
                        }
                        html += printPreview.GetOutputHtml();
                    }
                });
                // Passes false for useBuilderFormatting. Empty html has no '<', so it takes the
                // plain path and just removes the marker.
                this.ReplaceBookmark(subItemsFullSubstring, html, false, false);
            }
            else
            {
                // The replace ignores case, so it removes a bare marker in other casing that the
                // case-sensitive check above missed.
                ReplaceBookmark("[AB_DocSubItemsFull]", "");
            }
        }

        /// <summary>
        /// "[ABP_Attachments]" is filled from the parent item in both branches. "[AB_Attachments]"
        /// is filled only when the item has attachments, and cleared otherwise.
        /// </summary>
        public override void ReplaceAttachments()
        {
            DocumentBuilder builder = new DocumentBuilder(PreviewDocument);
            if (PreviewItem.Attachments.Count > 0)
            {
                var addedImgList = GetAttachments(PreviewItem);

                AsposeReplaceHelper replacer = new AsposeReplaceHelper(PreviewDocument);
                replacer.Replace("[AB_Attachments]", addedImgList);

                var parentImgList = GetAttachments(PreviewParentItem);

                replacer.Replace("[ABP_Attachments]", parentImgList);
            }
            else
            {
                //Remove the item attachments bookmark if there are no attachments.
                ReplaceBookmark("[AB_Attachments]", "");
                AsposeReplaceHelper replacer = new AsposeReplaceHelper(PreviewDocument);
                replacer.Replace("[ABP_Attachments]", GetAttachments(PreviewParentItem));
            }
        }
        /// <summary>
        /// Removes every leftover "[AB…]", "[ab…]" or "[Ab…]" token in any paragraph, including
        /// paragraphs inside tables. Other casings such as "[aB" are left in place.
        /// </summary>
        public override void ReplaceRedundantBookmarks()
        {

            NodeCollection lstBookMarks = PreviewDocument.GetChildNodes(NodeType.Paragraph, true);
            List<KeyValuePair<Paragraph, string>> lstParagraphText = new List<KeyValuePair<Paragraph, string>>();

            foreach (Paragraph p in lstBookMarks)
            {
                string paragraphText = p.Range.Text;
                // Paragraphs are collected first and edited in a second pass, so the node
                // collection isn't walked while paragraph text changes.
                if (paragraphText.Contains("[AB") || paragraphText.Contains("[ab") || paragraphText.Contains("[Ab"))
                {
                    if (paragraphText.Contains("]"))
                    {
                        var newText = Regex.Replace(paragraphText, @"\[AB(.+?)\]|\[ab(.+?)\]|\[Ab(.+?)\]", "");
                        lstParagraphText.Add(new KeyValuePair<Paragraph, string>(p, newText));
                    }
                }
            }

            lstParagraphText.ForEach(item =>
            {
                var parent = item.Key as Paragraph;
                // The lazy match stops at the first ']', so "[AB_X] text [AB_Y]" loses both tokens
                // but keeps " text ". A token needs at least one character after "AB", so "[AB]"
                // stays.
                parent.Range.Replace(new Regex(@"\[AB(.+?)\]|\[ab(.+?)\]|\[Ab(.+?)\]"), "");
            });

        }
        /// <summary>
        /// Fills a cloned row cell by cell, taking column j's field name from the header list of
        /// the table that holds templateID. The row must not have more cells than that header had.
        /// </summary>
        private void AddSubItemToRow(long templateID, Item item, Row row, DocumentBuilder builder)
        {
            int j = 0;
            foreach (Cell toBeCell in row)
            {
                // The original first child is kept before clearing, so its style font can be
                // reused. EnsureMinimum leaves an empty paragraph for the builder to move into.
                Node cellData = toBeCell.FirstChild;
                toBeCell.RemoveAllChildren();
                toBeCell.EnsureMinimum();
                toBeCell.CellFormat.Shading.ClearFormatting();
                builder.MoveTo(toBeCell.FirstChild);
                long templatesTable = SubItemsTemplatesTablesDic.FirstOrDefault(d => d.Value.Contains(templateID)).Key;
                var cellName = TablesFieldsDic[templatesTable][j];
                // Column 0 always shows the DocID as a blue, underlined hyperlink to
                // GetLink(DocID), whatever its header name.
                if (j == 0)
                {
                    builder.Font.Color = Color.Blue;
                    builder.Font.Underline = Underline.Single;
                    builder.InsertHyperlink(item.DocID.ToString(), GetLink(item.DocID), false);
                }
                else
                {
                    if (cellData != null && cellData is Paragraph)
                    {
                        // The font is taken from the paragraph's style, not from the formatting
                        // applied directly to its runs.
                        Aspose.Words.Font fontStyle = (cellData as Paragraph).ParagraphFormat.Style.Font;
                        builder.Font.Color = fontStyle.Color;
                        builder.Font.Name = fontStyle.Name;
                        builder.Font.NameBi = fontStyle.NameBi;
                        builder.Font.Size = fontStyle.Size;
                        builder.Font.SizeBi = fontStyle.SizeBi;
                        builder.Font.Bold = fontStyle.Bold;
                        builder.Font.BoldBi = fontStyle.BoldBi;
                        builder.Font.Italic = fontStyle.Italic;
                        builder.Font.ItalicBi = fontStyle.ItalicBi;
                        builder.Font.Underline = fontStyle.Underline;
                        builder.Font.UnderlineColor = fontStyle.UnderlineColor;

                    }

                    var value = GetFieldTextByName(item, cellName) ?? "";

                    if (value.Contains("<") && value.Contains(">"))
                    {

                        // HTML values are wrapped in a div with dir set to ltr only for "en-US"
                        // and rtl for every other language, and their px font sizes are converted
                        // to pt.
                        value = "<div  dir='" + (PreviewPrincipal.Lang == "en-US" ? "ltr" : "rtl") + "' >" + value + "</div>";
                        value = this.ConvertFontSizePXToPT(value);
                    }

                    builder.InsertHtml(value, true);

                }
                j++;
            }
        }
        /// <summary>
        /// Sets every section to A4 before reading PageCount, so pages are counted and rendered on
        /// A4 layout. Each page is saved on its own as a JPEG at quality 100 and base64-encoded in
        /// page order.
        /// </summary>
        public override AttachmentImageView GetOutput()
        {
            List<string> images = new List<string>();

            MemoryStream ms = new MemoryStream();

            DocumentBuilder builder = new DocumentBuilder(PreviewDocument);
            // The language comparison ignores case, so "he" and "HE" both set bidi on the
            // builder's paragraph format.
            if (PreviewPrincipal.Lang.ToLower() == "he")
            {
                builder.ParagraphFormat.Bidi = true;
            }

            foreach (Section sect in builder.Document)
            {
                sect.PageSetup.PaperSize = PaperSize.A4;
            }
            var pages = PreviewDocument.PageCount;
            for (int i = 0; i < pages; i++)
            {
                ImageSaveOptions imgO = new ImageSaveOptions(SaveFormat.Jpeg);
                imgO.JpegQuality = 100;
                imgO.PageIndex = i;
                imgO.PageCount = 1;
                using (MemoryStream imageMemoryStream = new MemoryStream())
                {
                    PreviewDocument.Save(imageMemoryStream, imgO);
                    images.Add(Convert.ToBase64String(imageMemoryStream.ToArray()));
                }
            }

            AttachmentImageView docImage = new AttachmentImageView
            {
                FileType = AttachmentImageViewFileTypeEnum.Image,
                Base64List = images,
                DocID = PreviewItem.DocID,
                Title = PreviewItem.Subject
            };

            return docImage;
        }

        /// <summary>
        /// Overwrites the name and bytes of PreviewAttachment itself and returns that same object.
        /// After this, a later OpenPrintPreviewFile on this instance would load the PDF bytes
        /// instead of the template.
        /// </summary>
        public override Attachment GetOutputPDF(bool nameFromSubject = false)
        {
            List<string> images = new List<string>();

            MemoryStream ms = new MemoryStream();
            DocumentBuilder builder = new DocumentBuilder(PreviewDocument);
            if (PreviewPrincipal.Lang.ToLower() == "he")
            {
                builder.ParagraphFormat.Bidi = true;
            }
            PreviewDocument = builder.Document;
            PreviewDocument.Save(ms, SaveFormat.Pdf);
            PreviewAttachment.Name = GetNewName("pdf", nameFromSubject);
            PreviewAttachment.BinaryData = ms.ToArray();
            return PreviewAttachment;
        }

        /// <summary>
        /// Images are embedded as base64 data, so the HTML stands alone. ReplaceSubItemsFull
        /// concatenates these strings. The bytes are decoded as UTF-8, matching HtmlSaveOptions'
        /// default encoding.
        /// </summary>
        public override string GetOutputHtml()
        {
            MemoryStream ms = new MemoryStream();
            DocumentBuilder builder = new DocumentBuilder(PreviewDocument);
            if (PreviewPrincipal.Lang.ToLower() == "he")
            {
                builder.ParagraphFormat.Bidi = true;
            }
            PreviewDocument = builder.Document;
            HtmlSaveOptions htmlSaveOptions = new HtmlSaveOptions(SaveFormat.Html);
            htmlSaveOptions.ExportImagesAsBase64 = true;
            PreviewDocument.Save(ms, htmlSaveOptions);
            string output = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            return output;
        }
        /// <summary>
        /// Any export type other than Pdf or Word falls back to PDF and ignores nameFromSubject. On
        /// an exception the failure is logged and null is returned, and the exit log line is
        /// reached only on that path.
        /// </summary>
        public Attachment GetAttachmentByType(ExportType exportType, bool nameFromSubject = false)
        {
            Log.ServerLog.Debug("Enter GetAttachmentByType - downloadFileType: " + exportType.ToString());

            try
            {
                switch (exportType)
                {
                    case ExportType.Pdf:
                        return GetOutputPDF(nameFromSubject);

                    case ExportType.Word:
                        return GetOutputWord(nameFromSubject);

                    default:
                        return GetOutputPDF();
                }

            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Failed download File - downloadFileType: " + exportType.ToString(), ex);
            }
            Log.ServerLog.Debug("Exit GetAttachmentByType");

            return null;
        }
        /// <summary>
        /// Works like GetOutputPDF but saves DOCX, and likewise replaces PreviewAttachment's name
        /// and bytes in place.
        /// </summary>
        public Attachment GetOutputWord(bool nameFromSubject = false)
        {
            List<string> images = new List<string>();

            MemoryStream ms = new MemoryStream();
            DocumentBuilder builder = new DocumentBuilder(PreviewDocument);
            if (PreviewPrincipal.Lang.ToLower() == "he")
            {
                builder.ParagraphFormat.Bidi = true;
            }
            PreviewDocument = builder.Document;
            PreviewDocument.Save(ms, SaveFormat.Docx);
            PreviewAttachment.Name = GetNewName("docx", nameFromSubject);
            PreviewAttachment.BinaryData = ms.ToArray();
            return PreviewAttachment;
        }

        #endregion
        /// <summary>
        /// By default this swaps the extension of the current attachment name, so "Template.pdf"
        /// with ext "docx" becomes "Template.docx". With fromSubject, the item subject is used
        /// after every invalid file-name character is removed, so "Q1/Q2" becomes "Q1Q2.docx".
        /// </summary>
        private string GetNewName(string ext = "jpg", bool fromSubject = false)
        {
            string newName = string.Empty;

            try
            {
                string nameToChange = PreviewAttachment.Name;
                if (fromSubject)
                {
                    nameToChange = PreviewItem.Subject;
                    char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                    foreach (char invalidFileNameChar in invalidFileNameChars)
                    {
                        nameToChange = nameToChange.Replace(invalidFileNameChar.ToString(), "");
                    }
                }
                newName = Path.ChangeExtension(nameToChange, ext);
            }
            catch (Exception)
            {
                Log.ServerLog.Error("Failed changing the print preview name " + PreviewAttachment.Name);
                // Fallback when the steps above throw: the attachment name is cut at its last '.'
                // and the new extension is appended.
                newName = PreviewAttachment.Name.Substring(0, PreviewAttachment.Name.LastIndexOf('.')) + "." + ext;
                Log.ServerLog.Debug("print preview name changed to: " + newName);
            }

            return newName;
        }
    }
}
