/*
 * Fills a document template with the values of one item, its first parent and its sub-items by
 * replacing bracketed bookmarks such as [AB_Subject] and [ABP_Subject]. A derived class supplies
 * the document format: it opens the file, performs each replacement and renders the output. Every
 * constructor stores its inputs and calls GeneratePrintPreview. That method resolves the principal
 * and the templates, loads the item and its parent, and then runs the replacement steps in a fixed
 * order: date tokens, system and custom fields, sub-item tables, attachments, the header block and
 * leftover bookmarks. The helper methods read state that this run sets first (PreviewPrincipal,
 * PreviewTemplates, PreviewItem, UseDateTime), so they give correct results only after it has
 * started. Dates, lookup titles and labels follow the principal's language and date format, and
 * links point to the principal's web address.
 */
using SelraNia.Common;
using SelraNia.Common.DocPreview;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using Activity = SelraNia.Common.Entities.Activity;

namespace SelraNia.Server.Data.Dashboard
{
    /// <summary>
    /// The base class decides which bookmark receives which value. Derived classes implement the
    /// abstract members: they open the template for the chosen AttachmentTypeEnum, perform each
    /// bookmark replacement and produce image, PDF or HTML output.
    /// </summary>
    public abstract class PrintPreview
    {
        /// <summary>
        /// Only the constructors that take an Attachment set this; otherwise it stays null, so any
        /// code that reads it must allow for null.
        /// </summary>
        public Attachment PreviewAttachment { get; set; }
        protected long DelegateID { get; set; }
        /// <summary>
        /// Read from the server setting ItemLinkUserNumber, with 0 when the setting is absent.
        /// Property initializers run before the constructor body, so the value is already set when
        /// GeneratePrintPreview runs.
        /// </summary>
        public int UserIDLink { get; set; } = SettingsModal.Modal.GetServerSettings("ItemLinkUserNumber", 0);

        protected Item PreviewItem { get; set; }
        /// <summary>
        /// Starts as an empty Item, so the DocID &gt; 0 checks skip all parent work when there is
        /// no parent. GetParentItem replaces it only when the item lists a parent with a positive
        /// DocID.
        /// </summary>
        protected Item PreviewParentItem { get; set; } = new Item();
        protected PrincipalItem PreviewPrincipal { get; set; }
        protected TemplatesFields PreviewTemplates { get; set; }
        /// <summary>
        /// Chooses between GetDateTimeFormat and GetDateFormat for every date written by this
        /// class. It is also passed to ItemFormatHelper for the sub-item table cells.
        /// </summary>
        protected bool UseDateTime { get; set; }
        /// <summary>
        /// CreateExternalLink fills the placeholders [email], [session] and [title] in this format.
        /// Only the constructor that takes externalLinkFormat replaces the default.
        /// </summary>
        private string ExternalLinkFormat { get; set; } = "<a href='mailto:[email]?subject=[session] (Please do not change the subject when replying)'>[title]</a>";
        private string ExternalReplyEmail { get; set; } = "";
        public bool hasNotification = false;

        #region PrintPreview

        /// <summary>
        /// PreviewItem is still null here, so GeneratePrintPreview always fetches the item by docID
        /// and sets UseDateTime from that item's template. The base constructor calls abstract
        /// members, so derived overrides run before the derived constructor body does; derived
        /// field initializers have already run by then.
        /// </summary>
        public PrintPreview(long delegateID, long docID, AttachmentTypeEnum type = AttachmentTypeEnum.Object, Selected selected = null, string header = "")
        {
            GeneratePrintPreview(delegateID, docID, type, selected, header);
        }

        /// <summary>
        /// UseDateTime is first taken from the given item's template. If doc.DocID is positive,
        /// GeneratePrintPreview fetches the item again, which replaces doc and recomputes
        /// UseDateTime. The passed object is kept only when its DocID is zero or negative.
        /// </summary>
        public PrintPreview(long delegateID, Item doc, AttachmentTypeEnum type = AttachmentTypeEnum.Object, Selected selected = null, string header = "")
        {
            PreviewItem = doc;
            UseDateTime = DashboardModal.Modal.UseDateTime(doc.Template.ID);
            GeneratePrintPreview(delegateID, doc.DocID, type, selected, header);
        }

        public PrintPreview(long delegateID, long docID, Attachment attachment, AttachmentTypeEnum type = AttachmentTypeEnum.Object, Selected selected = null, string header = "")
        {
            PreviewAttachment = attachment;
            GeneratePrintPreview(delegateID, docID, type, selected, header);
        }

        /// <summary>
        /// Supplies the mail link format and reply address used for the [AB_Comment], [AB_Reject]
        /// and [AB_Complete] links. This is the only constructor that can request thin-client mode.
        /// </summary>
        public PrintPreview(long delegateID, long docID, string externalLinkFormat, string externalReplyEmail, AttachmentTypeEnum type = AttachmentTypeEnum.Object, Selected selected = null, string header = "", bool thinClient = false)
        {
            ExternalLinkFormat = externalLinkFormat;
            ExternalReplyEmail = externalReplyEmail;
            GeneratePrintPreview(delegateID, docID, type, selected, header, thinClient);
        }

        //preview attachment
        public PrintPreview(long delegateID, Item doc, Attachment attachment, AttachmentTypeEnum type = AttachmentTypeEnum.ObjectWithAttachment, Selected selected = null, string header = "")
        {
            // Passing -1 as docID with a non-null doc makes GeneratePrintPreview skip the fetch,
            // so the supplied item is used as given. UseDateTime comes from the UseDateTime
            // overload that takes no template ID, not from the item's template.
            PreviewItem = doc;
            PreviewAttachment = attachment;
            UseDateTime = DashboardModal.Modal.UseDateTime();
            GeneratePrintPreview(delegateID, -1, type, selected, header);
        }

        /// <summary>
        /// Runs the whole fill, and the order of steps matters. The item and its parent must be
        /// loaded before any field step reads them, and OpenPrintPreviewFile is called before any
        /// replacement. ReplaceRedundantBookmarks comes last, so it sees only the bookmarks that no
        /// earlier step filled. Throws LogicException with NO_PERMISSIONS when the item cannot be
        /// fetched.
        /// </summary>
        public void GeneratePrintPreview(long delegateID, long docID, AttachmentTypeEnum type = AttachmentTypeEnum.Object, Selected selected = null, string header = "", bool thinClient = false)
        {

            DelegateID = delegateID;
            PreviewPrincipal = PrincipalInfo.GetPrincipal();
            // A principal ID of 1 or less from the current context counts as unresolved, so the
            // principal is loaded for the delegate instead. The chosen principal supplies the
            // language, date format, signature and link base URL for the whole preview.
            if (PreviewPrincipal.PrincipalID <= 1)
            {
                PreviewPrincipal = DashboardModal.Modal.GetPrincipal(delegateID, false);
            }
            PreviewTemplates = TemplateModal.Modal.GetTemplates(delegateID);
            // Fetches when a real docID is given or when no item was handed in. With docID -1 and
            // a supplied item, as from the attachment constructor, this block is skipped. A null
            // result is treated as the delegate having no right to read the item.
            if (docID > 0 || PreviewItem == null)
            {
                Log.ServerLog.Debug($"GeneratePrintPreview - Fetching preview item for doc {docID}");
                PreviewItem = WebModal.Modal.GetItem(delegateID, docID, true, -1, false, selected);
                if (PreviewItem == null)
                {
                    throw new LogicException("No Permission to item", ServerErrorCodes.NO_PERMISSIONS);
                }
                UseDateTime = DashboardModal.Modal.UseDateTime(PreviewItem.Template.ID, null);
            }
            GetParentItem(delegateID);
            // Thin-client mode strips attachments, sub-items, file contents, the description and
            // custom field values from the item, and from the parent when one was loaded, before
            // any bookmark is filled. As a result, the description, attachment list, sub-item
            // table and CustomFields bookmarks come out empty, while subject, dates, people and
            // status are still written.
            if (thinClient)
            {
                Log.ServerLog.Info("Generating print preview in thin client mode for doc " + PreviewItem.DocID);
                PreviewItem.Attachments.Clear();
                PreviewItem.SubItems.Clear();
                string fileContents = PreviewItem.GetProperty(ItemPropertiesEnum.FileContents);
                if (!string.IsNullOrEmpty(fileContents))
                {
                    PreviewItem.SetProperty(ItemPropertiesEnum.FileContents, string.Empty);
                }
                PreviewItem.Description = String.Empty;
                PreviewItem.FieldsValues.Clear();
                if (PreviewParentItem.DocID > 0)
                {
                    PreviewParentItem.Attachments.Clear();
                    PreviewParentItem.SubItems.Clear();
                    string parentItemfileContents = PreviewParentItem.GetProperty(ItemPropertiesEnum.FileContents);
                    if (!string.IsNullOrEmpty(parentItemfileContents))
                    {
                        PreviewParentItem.SetProperty(ItemPropertiesEnum.FileContents, string.Empty);
                    }
                    PreviewParentItem.Description = String.Empty;
                    PreviewParentItem.FieldsValues.Clear();
                }
            }

            // Called before every replacement step below. It receives the attachment type chosen
            // by the constructor.
            OpenPrintPreviewFile(type);

            ReplaceSpecialFields();

            // Hidden fields come from the View rules of the item's cached template. With no
            // template (ID 0 or less, or not in the cache) the list stays empty and nothing is
            // hidden. ReplaceSystemFields checks the list for names such as Subject, TO, CC,
            // DueDate, StartDate, CreatedOn and Description; ReplaceCustomFields checks it for
            // field IDs written as text.
            FullTemplate template = null;
            if (PreviewItem.Template.ID > 0)
            {
                template = TemplateModal.Modal.GetCachedTemplate(DelegateID, PreviewItem.Template.ID);
            }
            List<string> hideFields = new List<string>();
            if (template != null) { hideFields = RulesHelper.Instance.GetHiddenFields(DelegateID, "View", PreviewItem, template); }
            // The prefix AB marks bookmarks of the previewed item and ABP those of its parent, so
            // one template can show both, for example [AB_Subject] and [ABP_Subject].
            ReplaceSystemFields(PreviewItem, "AB", hideFields);
            ReplaceCustomFields(PreviewItem, "AB", hideFields);

            // The parent is handled the same way, using hidden fields from its own template. With
            // no loaded parent, DocID stays 0 from the empty Item, and these steps leave its ABP
            // bookmarks untouched.
            if (PreviewParentItem.DocID > 0)
            {
                FullTemplate templateParent = null;
                List<string> hideFieldsParent = new List<string>();
                if (PreviewParentItem.Template.ID > 0)
                {
                    templateParent = TemplateModal.Modal.GetCachedTemplate(DelegateID, PreviewParentItem.Template.ID);
                }
                if (templateParent != null) { hideFieldsParent = RulesHelper.Instance.GetHiddenFields(DelegateID, "View", PreviewParentItem, templateParent); }
                ReplaceSystemFields(PreviewParentItem, "ABP", hideFieldsParent);
                ReplaceCustomFields(PreviewParentItem, "ABP", hideFieldsParent);
            }

            ReplaceSubItems();
            ReplaceSubItemsFull();
            ReplaceAttachments();
            ReplaceHeader(header);
            ReplaceRedundantBookmarks();
        }

        /// <summary>
        /// Only the first entry of ParentItems is loaded; any further parents are ignored. If the
        /// fetch returns null, an empty Item is put back, so the later DocID &gt; 0 checks skip the
        /// parent instead of dereferencing null.
        /// </summary>
        private void GetParentItem(long delegateID)
        {
            if (PreviewItem.ParentItems.Count > 0)
            {
                long parentItemDocID = PreviewItem.ParentItems[0].DocID;
                if (parentItemDocID > 0)
                {
                    PreviewParentItem = WebModal.Modal.GetItem(delegateID, parentItemDocID, false, -1, false, null);
                    if (PreviewParentItem == null)
                    {
                        PreviewParentItem = new Item();
                    }
                }
            }
        }

        public void ReplaceBookmark(string name, DateTime? value)
        {
            // A null date becomes DateTime.MinValue, which GetDateOrDateTimeFormat turns into an
            // empty string. A missing or hidden date therefore clears its bookmark.
            DateTime dateValue = value != null ? (DateTime)value : DateTime.MinValue;
            ReplaceBookmark(name, dateValue);
        }

        public void ReplaceBookmark(string name, DateTime value)
        {
            // Formats with the principal's date or date-time pattern, depending on UseDateTime. It
            // then calls the abstract string overload with isMatchCase false and
            // useBuilderFormatting true.
            ReplaceBookmark(name, GetDateOrDateTimeFormat(value));
        }

        public abstract void OpenPrintPreviewFile(AttachmentTypeEnum type = AttachmentTypeEnum.Object);
        /// <summary>
        /// Every value reaches the document through this method. Callers pass isMatchCase true for
        /// the date tokens, whose names differ only by letter case. They pass useBuilderFormatting
        /// false for the description, the header, the reply, reject and complete links, and the
        /// item link.
        /// </summary>
        public abstract void ReplaceBookmark(string name, string value, bool isMatchCase = false, bool useBuilderFormatting = true);
        /// <summary>
        /// ReplaceFieldLimited calls this with text such as AB_Activities and parses each returned
        /// entry as prefix_name_count]. Entries must therefore carry the count as their third
        /// underscore-separated part.
        /// </summary>
        public abstract List<string> GetDocContainsFromString(string str);
        public abstract void ReplaceSubItems();
        //overload this function to Replace all sub items in second table instead of parent table
        public abstract void ReplaceSubItemsFull();
        public abstract void ReplaceAttachments();
        public abstract void ReplaceRedundantBookmarks();
        public abstract AttachmentImageView GetOutput();
        public abstract Attachment GetOutputPDF(bool nameFromSubject = false);
        public abstract string GetOutputHtml();

        public void ReplaceSpecialFields()
        {
            // The tokens take the server clock at the time of the call and the current culture for
            // names such as [MMM] and [dddd]. Matching is case-sensitive so that [MM] (month) and
            // [mm] (minutes), and [HH] (24-hour) and [hh] (12-hour), stay distinct. At 14:05 on 3
            // March this gives [MM] 03, [mm] 05, [HH] 14 and [hh] 02.
            DateTime now = DateTime.Now;
            ReplaceBookmark("[dd]", now.ToString("dd"), true);
            ReplaceBookmark("[ddd]", now.ToString("ddd"), true);
            ReplaceBookmark("[dddd]", now.ToString("dddd"), true);
            ReplaceBookmark("[yy]", now.ToString("yy"), true);
            ReplaceBookmark("[yyyy]", now.ToString("yyyy"), true);
            ReplaceBookmark("[MM]", now.ToString("MM"), true);
            ReplaceBookmark("[MMM]", now.ToString("MMM"), true);
            ReplaceBookmark("[MMMM]", now.ToString("MMMM"), true);
            ReplaceBookmark("[HH]", now.ToString("HH"), true);
            ReplaceBookmark("[hh]", now.ToString("hh"), true);
            ReplaceBookmark("[mm]", now.ToString("mm"), true);
            ReplaceBookmark("[tt]", now.ToString("tt"), true);

            // The signature belongs to the principal resolved at the start of
            // GeneratePrintPreview, not to the item's creator.
            ReplaceBookmark("[AB_Signature]", PreviewPrincipal.Signature);
        }

        /// <summary>
        /// Fills the built-in bookmarks for one item under the given prefix. Hidden fields yield
        /// empty text, or null for dates, which prints as empty. From, Creator, DocID, the template
        /// name, doc type, status and the lists are never hidden here. Recipient names are joined
        /// with ", ".
        /// </summary>
        public void ReplaceSystemFields(Item item, string prefix, List<string> hideFields)
        {
            ReplaceBookmark($"[{prefix}_Subject]", hideFields.Contains("Subject") ? "" : item.Subject);
            ReplaceBookmark($"[{prefix}_From]", item.From != null ? item.From.Name : "");
            ReplaceBookmark($"[{prefix}_To]", hideFields.Contains("TO") ? "" : (item.TO != null ? String.Join(", ", item.TO.Select(x => x.Name)) : ""));
            ReplaceBookmark($"[{prefix}_Cc]", hideFields.Contains("CC") ? "" : (item.CC != null ? String.Join(", ", item.CC.Select(x => x.Name)) : ""));
            // The DocID bookmark is always an anchor to the item page built by GetLink. For a
            // DocID of 0 or less the anchor text is empty, so nothing visible is printed.
            string itemLink = GetLink(item.DocID);
            string docIDTitle = "<a href=\"" + itemLink + "\" style=\"color:#0000FF;text-decoration: underline;\">" + (item.DocID > 0 ? item.DocID.ToString() : "") + "</a>";
            ReplaceBookmark($"[{prefix}_DocID]", docIDTitle);
            ReplaceBookmark($"[{prefix}_DueDate]", hideFields.Contains("DueDate") ? null : item.DueDate);
            ReplaceBookmark($"[{prefix}_StartDate]", hideFields.Contains("StartDate") ? null : item.StartDate);
            ReplaceBookmark($"[{prefix}_CreationDate]", hideFields.Contains("CreatedOn") ? null : item.CreatedOn);
            ReplaceBookmark($"[{prefix}_Creator]", item.CreatedByDelegate != null ? item.CreatedByDelegate.Name : "");

            // The description is HTML. Before it is inserted with useBuilderFormatting false, its
            // px font sizes are converted to pt and some font families are changed to Arial. A
            // null description skips this processing and is passed on as null.
            string description = item.Description;
            Log.ServerLog.DebugFormat("Description {0}", description);
            if (description != null)
            {
                description = ConvertFontSizePXToPT(description);
                // These two exact font-family declarations are rewritten to Arial first; FixFonts
                // then applies the configurable font list.
                description = description.Replace("\"Fb Tipograf\",serif;", "Arial;");
                description = description.Replace("\"Fb\" Tipograf\",serif;", "Arial;");
                description = FixFonts(description);
                Log.ServerLog.DebugFormat("Description: {0}", description);
            }

            ReplaceBookmark($"[{prefix}_Description]", hideFields.Contains("Description") ? "" : description, false, false);
            ReplaceBookmark($"[{prefix}_TemplateName]", GetTemplateName(item));
            ReplaceBookmark($"[{prefix}_DocType]", GeDocType(item));
            ReplaceBookmark($"[{prefix}_Status]", GetStatus(item));
            ReplaceBookmark($"[{prefix}_AppearsIn]", GetAppearsIn(item));

            List<Activity> activitiesList = item.Activities;
            // Activities of type Save count as responses, and every other type counts as a system
            // update. The full list goes to [prefix_Activities]. The loop below reuses the same
            // three lists for count-limited variants.
            List<Activity> responses = item.Activities.Where(a => a.ActivityType == ActivityTypeEnum.Save).ToList();
            List<Activity> systemUpdates = item.Activities.Where(a => a.ActivityType != ActivityTypeEnum.Save).ToList();

            ReplaceBookmark($"[{prefix}_Activities]", GetActivities(activitiesList));
            ReplaceBookmark($"[{prefix}_Responses]", GetActivities(responses));
            ReplaceBookmark($"[{prefix}_SystemUpdates]", GetActivities(systemUpdates));

            Dictionary<string, List<Activity>> activitiesProperties = new Dictionary<string, List<Activity>>() {
                { "_Activities", activitiesList } , { "_Responses", responses } , { "_SystemUpdates", systemUpdates }
            };

            // For each list, bookmarks with a trailing count, such as [AB_Responses_3], are filled
            // with at most that many entries taken from the start of the list.
            foreach (KeyValuePair<string, List<Activity>> kp in activitiesProperties)
                ReplaceFieldLimited(prefix + kp.Key, kp.Value);

            // The attachment list and the sub-item tables are HTML built by GetAttachmentList and
            // GetSubItemsTables from the same item.
            ReplaceBookmark($"[{prefix}_AttachmentList]", GetAttachmentList(item));
            ReplaceBookmark($"[{prefix}_SubItems]", GetSubItemsTables(item));
        }

        /// <summary>
        /// Reads a ';'-separated font list from the SelraNia.Server settings, defaulting to
        /// Calibri;Tahoma;Verdana. Each exact and all-lower-case occurrence of a listed name is
        /// replaced with Arial. Replace is case-sensitive, so TAHOMA stays unchanged, and the
        /// change applies anywhere in the text, not only inside style attributes.
        /// </summary>
        private string FixFonts(string description)
        {
            //we change special fonts to Arial because the converter doesn't support all fonts!
            var special_font_list = SelraNia.Common.Config.GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SpecialFontList", "Calibri;Tahoma;Verdana");
            Log.ServerLog.DebugFormat("FixFonts - SERVER_SPECIAL_FONT_LIST: {0}", special_font_list);
            if (!string.IsNullOrEmpty(special_font_list))
            {
                string[] fonts = special_font_list.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in fonts)
                {
                    description = description.Replace(item, "Arial").Replace(item.ToLower(), "Arial");
                }
            }
            return description;
        }

        /// <summary>
        /// Finds each font-size: and the next px after it. When the text in between parses as a
        /// decimal, it is multiplied by 0.75, written with the current culture, and every identical
        /// declaration is replaced. For example, font-size:16px becomes font-size:12.00pt, because
        /// the decimal keeps the two-place scale of 0.75m. When the text does not parse, nothing
        /// changes for that match.
        /// </summary>
        protected string ConvertFontSizePXToPT(string text)
        {
            //1px = 0.75pt
            //Convert font-size:Xpx to font-size:Ypt
            var htmlText = text;
            int htmlPos = 0, htmlPosTmp = 0;
            do
            {
                htmlPos = htmlText.IndexOf("font-size:", htmlPos);
                if (htmlPos > -1)
                {
                    htmlPosTmp = htmlText.IndexOf("px", htmlPos);
                    if (htmlPosTmp > htmlPos)
                    {
                        // sizeText covers the whole declaration including "px" (hence the +2),
                        // while sizeValue is only the number between the colon and px. For
                        // font-size:16px these are "font-size:16px" and "16".
                        var sizeText = htmlText.Substring(htmlPos, (htmlPosTmp - htmlPos) + 2);
                        int lenOfFS = "font-size:".Length;
                        var sizeValue = htmlText.Substring(htmlPos + lenOfFS, htmlPosTmp - (htmlPos + lenOfFS));
                        decimal decimalTmp = 0;
                        if (Decimal.TryParse(sizeValue, out decimalTmp))
                        {
                            decimalTmp = (decimalTmp * 0.75m);
                            var newSizeText = "font-size:" + decimalTmp + "pt";
                            // String.Replace changes all identical declarations at once. Later
                            // matches of the same text no longer contain px and are skipped.
                            htmlText = htmlText.Replace(sizeText, newSizeText);
                        }
                    }
                    // The search resumes at the px just found. Each pass therefore moves forward,
                    // and the loop ends once IndexOf returns -1 for either search.
                    htmlPos = htmlPosTmp;
                }
            } while (htmlPos != -1);
            return htmlText;
        }

        /// <summary>
        /// Fills count-limited activity bookmarks. For findStr AB_Responses and an entry
        /// [AB_Responses_3], splitting on '_' gives "3]" as the third part, which is cut at ']' to
        /// 3, so the first three responses are rendered. A count larger than the list yields the
        /// whole list. A non-numeric count makes int.Parse throw FormatException, and an entry with
        /// fewer than three parts throws IndexOutOfRangeException.
        /// </summary>
        public void ReplaceFieldLimited(string findStr, List<Activity> activities)
        {
            List<string> customFields = GetDocContainsFromString(findStr);
            if (customFields.Count > 0)
            {
                foreach (var item in customFields)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        List<Activity> limitedActivities = new List<Activity>();
                        string cutStr = item.Split('_')[2].Split(']')[0];
                        int num = int.Parse(cutStr);
                        for (int i = 0; i < num && i < activities.Count; i++)
                        {
                            limitedActivities.Add(activities[i]);
                        }
                        ReplaceBookmark(item, GetActivities(limitedActivities));
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for an empty header. The AB_Comment, AB_Reject, AB_Complete, AB_Edit and
        /// AB_ItemLink bookmarks are therefore filled here only when a header is given. The header
        /// is wrapped in a div that is rtl for he-IL and ltr for every other language.
        /// </summary>
        public void ReplaceHeader(string header)
        {
            if (!string.IsNullOrEmpty(header))
            {
                string htmlBody = "";

                if (PreviewPrincipal.Lang == "he-IL")
                {
                    htmlBody += "<div style=\"direction: rtl;\">";
                }
                else
                {
                    htmlBody += "<div style=\"direction: ltr;\">";
                }

                htmlBody += header;
                htmlBody += "</div>";

                ReplaceBookmark("[HEADER]", htmlBody, false, false);

                // Each link carries a GatewaySession built from DelegateID, the item's DocID and
                // one action. The session's text goes into the [session] placeholder of
                // ExternalLinkFormat.
                ReplaceBookmark("[AB_Comment]", CreateExternalLink(new GatewaySession(DelegateID, PreviewItem.DocID, GatewayAction.Reply), DistributionStrings.ExternalRespondLinkTitle), false, false);

                ReplaceBookmark("[AB_Reject]", CreateExternalLink(new GatewaySession(DelegateID, PreviewItem.DocID, GatewayAction.Reject), DistributionStrings.ExternalRejectlLinkTitle), false, false);

                ReplaceBookmark("[AB_Complete]", CreateExternalLink(new GatewaySession(DelegateID, PreviewItem.DocID, GatewayAction.Complete), DistributionStrings.ExternalCompleteLinkTitle), false, false);

                // The edit link is produced only for web principals: NT principals get the
                // standard web-access address and others the custom one. Principals that are not
                // web get an empty [AB_Edit].
                if (PreviewPrincipal.IsWeb)
                {
                    string url = "";
                    if (PreviewPrincipal.IsNT)
                    {
                        url = PathHelper.GetWebAccessUrl();
                    }
                    else
                    {
                        url = PathHelper.GetWebAccessUrlCustom();
                    }
                    string editLink = string.Format(ServerStrings.EditLinkTitle, "'" + PathHelper.CreateEditItemRef(DelegateID, PreviewItem.DocID, (DocTypeEnum)PreviewItem.DocType, url) + "'");
                    ReplaceBookmark("[AB_Edit]", editLink);
                }
                else
                {
                    ReplaceBookmark("[AB_Edit]", "");
                }

                ReplaceBookmark("[AB_ItemLink]", CreateItemLink(DelegateID, PreviewItem.DocID), false, false);
            }
        }

        /// <summary>
        /// Fills the three placeholders in ExternalLinkFormat in turn: email, session, then title.
        /// With the default format, the result is a mailto anchor whose subject line contains the
        /// session text.
        /// </summary>
        private string CreateExternalLink(GatewaySession session, string title)
        {
            string linkText = ExternalLinkFormat;
            linkText = linkText.Replace("[email]", ExternalReplyEmail);
            linkText = linkText.Replace("[session]", session.ToString());
            linkText = linkText.Replace("[title]", title);
            return linkText;
        }

        /// <summary>
        /// Starts from the regular email header that MessageHelper builds for the delegate and
        /// document. For web principals, that header is converted to its web preview form using the
        /// same NT or custom URL choice as the edit link.
        /// </summary>
        private string CreateItemLink(long principalID, long docID)
        {
            string header = MessageHelper.CreateRegularEmailHeader(principalID, docID);
            if (PreviewPrincipal.IsWeb)
            {
                string url = "";
                if (PreviewPrincipal.IsNT)
                {
                    url = PathHelper.GetWebAccessUrl();
                }
                else
                {
                    url = PathHelper.GetWebAccessUrlCustom();
                }
                header = CDocPreviewManipulator.ConvertToWebPreview(header, url);
            }
            return header;
        }

        /// <summary>
        /// Looks up a resource string named after the DocTypeEnum member. Unknown yields an empty
        /// string. ResourceManager.GetString returns null for a missing name, and that null is
        /// passed to ReplaceBookmark as it is.
        /// </summary>
        private string GeDocType(Item item)
        {
            string docType = "";
            if (item.DocType != (int)DocTypeEnum.Unknown)
            {
                string sDocType = ((DocTypeEnum)item.DocType).ToString();
                docType = Common.Resources.Strings.ResourceManager.GetString(sDocType);
            }
            return docType;
        }

        /// <summary>
        /// Works in two passes. The first walks the item's stored values and builds, per field ID,
        /// the display text (dic) and the elaborate text (elaborateDic). The second walks the
        /// template's field relations, fills the [prefix_ID] and [prefix_ID_P] bookmarks, and
        /// builds the "Name: value&lt;br /&gt;" list. [prefix_CustomFields] is always replaced,
        /// with empty text when the item has no template or no values.
        /// </summary>
        public void ReplaceCustomFields(Item item, string prefix, List<string> hideFields)
        {
            string customfields = "";
            if (item.Template.ID > 0 && item.FieldsValues != null && item.FieldsValues.Count > 0)
            {
                // Only relations of the item's own template count. A stored value whose field has
                // no relation here gets no bookmark.
                List<FieldsRelation> fieldsRelations = PreviewTemplates.FieldRelations.FindAll(f => f.TemplateID == item.Template.ID);
                Dictionary<long, string> dic = new Dictionary<long, string>();
                Dictionary<long, string> elaborateDic = new Dictionary<long, string>();

                item.FieldsValues.ForEach((i) =>
                {
                    string str = i.Value;
                    Field field = GetCustomFieldByID(i.FieldID);
                    // The value is first converted by data type (Yes/No text, date format or
                    // lookup titles). The branches below can overwrite that converted text.
                    str = GetFieldValueByType(str, field.DataType, item, i.FieldID);
                    // A label field whose Extra is "1" shows the value's Key, not its Value, in a
                    // div. The div is ltr only for en-US and rtl for every other language, and its
                    // px font sizes are converted to pt.
                    if (field.DataType == (int)FieldDataTypeEnum.LABEL && field.Extra == "1")
                    {
                        str = "<div  dir='";
                        str += PreviewPrincipal.Lang == "en-US" ? "ltr" : "rtl";
                        str += "' >" + i.Key + "</div>";
                        str = ConvertFontSizePXToPT(str);
                    }

                    //Handle DateTime field
                    if (field.DataType == (int)FieldDataTypeEnum.DATE && !string.IsNullOrEmpty(field.Format))
                    {
                        // With a custom date format, the raw stored Value is wrapped, not the text
                        // produced by GetFieldValueByType.
                        str = "<span  dir='";
                        str += PreviewPrincipal.Lang == "en-US" ? "ltr" : "rtl";
                        str += "' >" + i.Value + "</span>";
                    }
                    // Appends a unit to formatted numbers: a value of 12 prints as 12% for format
                    // % and as "12 ₪" for ₪, with a space. Any other format adds nothing.
                    if (field.DataType == (int)FieldDataTypeEnum.NUMERIC && !string.IsNullOrEmpty(field.Format))
                    {
                        //Handle number with format
                        switch (field.Format)
                        {
                            case "%":
                                str = str + "%";
                                break;
                            case "$":
                                str = str + "$";
                                break;
                            case "₪":
                                str = str + " ₪";
                                break;
                        }
                    }

                    // Values of these fields are '||'-separated pairs, each "name|docID", and
                    // every pair becomes a link to that document, joined with " , ". For example,
                    // "Plan|12||Budget|15" yields two anchors. Sections that do not split into
                    // exactly two parts are skipped, a null value leaves an empty entry, and a
                    // non-numeric docID makes int.Parse throw.
                    if (field.Extra.StartsWith("publicView: "))
                    {
                        string delimiter = "";
                        dic[i.FieldID] = "";
                        if (str != null)
                        {
                            string[] sections = str.Split(new string[] { "||" }, StringSplitOptions.None);
                            foreach (string section in sections)
                            {
                                string[] strs = section.Split('|');
                                if (strs.Length == 2)
                                {
                                    string docName = strs[0];
                                    string docIDStr = strs[1];

                                    dic[i.FieldID] = dic[i.FieldID] + delimiter + "<a href='" + GetLink(int.Parse(docIDStr)) + "' \" style=\"color:#0000FF;\">" + docName + "</a>";
                                    delimiter = " , ";
                                }
                            }
                        }
                    }
                    else
                    {
                        bool hasElaborate = false;
                        // A field counts as elaborate only when its Elaborate property parses as
                        // an ElaborateItem with Active set. A parse error is logged, and the field
                        // is then treated as not elaborate.
                        string elaborateJson = field.GetProperty(FieldPropertiesEnum.Elaborate);
                        if (!string.IsNullOrEmpty(elaborateJson))
                        {
                            try
                            {
                                ElaborateItem elaborateItem = JSONHelper.ToObject<ElaborateItem>(elaborateJson);
                                if (elaborateItem.Active)
                                {
                                    hasElaborate = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.GetLog().Error("Error parsing elaborate for field: " + field.FieldID + " in item: " + item.DocID, ex);
                            }
                        }
                        // A value with PrincipalID 0 is shared and overwrites anything gathered so
                        // far for the field. Per-principal values are appended as "Name: value"
                        // with commas between them, so two users give "User A: 3,User B: 5".
                        // Elaborate texts are gathered the same way.
                        if (i.PrincipalID == 0)
                        {
                            dic[i.FieldID] = str;
                            if (hasElaborate)
                            {
                                elaborateDic[i.FieldID] = i.GetProperty(FieldPropertiesEnum.Elaborate);
                            }
                        }
                        else
                        {
                            string delimiter = "";
                            if (dic.ContainsKey(i.FieldID) && !String.IsNullOrEmpty(dic[i.FieldID]))
                            {
                                delimiter = ",";
                            }
                            else
                            {
                                dic[i.FieldID] = "";
                            }
                            dic[i.FieldID] = dic[i.FieldID] + delimiter + i.PrincipalName + ": " + str;

                            if (hasElaborate)
                            {
                                delimiter = "";
                                if (elaborateDic.ContainsKey(i.FieldID) && !String.IsNullOrEmpty(elaborateDic[i.FieldID]))
                                {
                                    delimiter = ",";
                                }
                                else
                                {
                                    elaborateDic[i.FieldID] = "";
                                }
                                elaborateDic[i.FieldID] = elaborateDic[i.FieldID] + delimiter + i.PrincipalName + ": " + i.GetProperty(FieldPropertiesEnum.Elaborate);
                            }
                        }
                    }
                });
                // Set at a hidden separator field and kept until the next separator. Every field
                // in a hidden section is left out of [prefix_CustomFields], although its own
                // [prefix_ID] bookmark is still filled.
                bool hasHiddenABSeperator = false;
                fieldsRelations.ForEach((i) =>
                {
                    if (dic.ContainsKey(i.FieldID))
                    {
                        string str = dic[i.FieldID];
                        ReplaceBookmark("[" + prefix + "_" + i.FieldID + "]", str);
                        customfields += hideFields.Contains(i.FieldID.ToString()) || hasHiddenABSeperator ? "" : (GetCustomFieldNameByID(i.FieldID, item.Template.ID) + ": " + str + "<br />");
                    }
                    else
                    {
                        // A field without a stored value is rendered only when it is a separator;
                        // other fields without a value produce nothing.
                        Field field = GetCustomFieldByID(i.FieldID);
                        //handle ab_seperators
                        if (field.Extra.StartsWith("ABSeperator"))
                        {
                            hasHiddenABSeperator = false;
                            if (hideFields.Contains(i.FieldID.ToString()))
                            {
                                hasHiddenABSeperator = true;
                            }
                            else
                            {
                                List<FieldDefaults> fieldDefaultsData = PreviewTemplates.FieldDefaults.FindAll(f => f.CustomFieldID == field.FieldID);
                                string abSeperatorDiv = "<div ";

                                // The last character of Extra picks the border: 1 bottom, 2 top, 3
                                // both, anything else bottom. For example, ABSeperator3 draws
                                // lines above and below.
                                string lastChar = field.Extra.Substring(field.Extra.Length - 1);

                                switch (lastChar)
                                {
                                    case "1":
                                        abSeperatorDiv += " style=' border-bottom: solid; border-width: 2px;'";
                                        break;
                                    case "2":
                                        abSeperatorDiv += " style=' border-top: solid; border-width: 2px;'";
                                        break;
                                    case "3":
                                        abSeperatorDiv += " style=' border-top: solid; border-bottom: solid; border-width: 2px;'";
                                        break;
                                    default:
                                        abSeperatorDiv += " style=' border-bottom: solid; border-width: 2px;'";
                                        break;
                                }

                                abSeperatorDiv += " dir ='";

                                // The separator's caption is the first default value configured
                                // for the field, or empty when there is none.
                                string value = fieldDefaultsData != null && fieldDefaultsData.Count > 0 ? fieldDefaultsData[0].Value : "";

                                abSeperatorDiv += (PreviewPrincipal.Lang == "en-US" ? "ltr" : "rtl") + "' >" + value + "</div>";
                                //we change special fonts to Arial because the converter doesn't support all fonts!
                                abSeperatorDiv = abSeperatorDiv.Replace("georgia,serif;", "Arial;");
                                abSeperatorDiv = abSeperatorDiv.Replace("comic sans ms,cursive;", "Arial;");
                                abSeperatorDiv = abSeperatorDiv.Replace("verdana,geneva,sans-serif;", "Arial;");
                                abSeperatorDiv = abSeperatorDiv.Replace("trebuchet ms,helvetica,sans-serif;", "Arial;");
                                dic[i.FieldID] = abSeperatorDiv;
                                ReplaceBookmark("[" + prefix + "_" + i.FieldID + "]", abSeperatorDiv);
                                customfields += abSeperatorDiv + "<br />";
                            }
                        }
                    }

                    // [prefix_ID_P] carries the elaborate text collected in the first pass, which
                    // exists only for fields whose Elaborate setting is active.
                    if (elaborateDic.ContainsKey(i.FieldID))
                    {
                        string str = elaborateDic[i.FieldID];
                        ReplaceBookmark("[" + prefix + "_" + i.FieldID + "_P]", str);
                    }
                });
            }
            ReplaceBookmark("[" + prefix + "_CustomFields]", customfields);
        }

        /// <summary>
        /// BOOLEAN values map to the resource named YesNo followed by the value, such as YesNoTrue,
        /// and keep the raw value when no resource exists. DATE strings are parsed in the JSON date
        /// format and reformatted. USER and LIST values go through the label lookup, and all other
        /// types pass through unchanged.
        /// </summary>
        public string GetFieldValueByType(string value, int fieldType, Item item, long fieldID)
        {
            //replace true false to Yes No
            FieldDataTypeEnum type = (FieldDataTypeEnum)fieldType;
            if (type == FieldDataTypeEnum.BOOLEAN)
            {
                string key = "YesNo" + value;
                string sVal = Common.Resources.Strings.ResourceManager.GetString(key);
                if (!string.IsNullOrEmpty(sVal))
                {
                    value = sVal;
                }
            }
            else if (type == FieldDataTypeEnum.DATE)
            {
                value = GetDateOrDateTimeFormat(value);
            }
            else if (type == FieldDataTypeEnum.USER || type == FieldDataTypeEnum.LIST)
            {
                value = GetFieldValueTitleByID(value, fieldID, item);
            }
            return value;
        }

        /// <summary>
        /// ValuesLabels is JSON that maps each option key to a further JSON object keyed by
        /// language with '_' in place of '-', so he-IL is looked up as he_IL. The keys come from
        /// the last stored value for the field, split on commas: "3, 7" looks up 3 and 7 and joins
        /// their translations with ", ". If nothing translates, or on any JSON error, the value
        /// passed in is returned.
        /// </summary>
        public string GetFieldValueTitleByID(string value, long fieldID, Item item)
        {
            ABFieldsLabel fieldLabel = PreviewTemplates.FieldsLabels.Find(f => f.FieldID == fieldID);
            string strLookups = string.Empty;
            if (fieldLabel != null && !string.IsNullOrEmpty(fieldLabel.ValuesLabels))
            {
                try
                {
                    Log.GetLog().DebugFormat("Get Title lookup Fields from FieldsLabel , FieldID: {0} , TemplateID : {1}", fieldLabel.FieldID, fieldLabel.TemplateID);
                    Dictionary<string, string> labels = JSONHelper.ToObject<Dictionary<string, string>>(fieldLabel.ValuesLabels);
                    FieldValue fieldValue = item.FieldsValues.FindLast(f => f.FieldID == fieldID);
                    if (fieldValue != null && !string.IsNullOrEmpty(fieldValue.Key))
                    {
                        string[] valueTree = fieldValue.Key.Split(',');
                        foreach (string v in valueTree)
                        {
                            if (labels.ContainsKey(v.Trim()))
                            {
                                Dictionary<string, string> transalte = JSONHelper.ToObject<Dictionary<string, string>>(labels[v.Trim()]);
                                string lang = this.PreviewPrincipal.Lang.Replace("-", "_");

                                if (transalte.ContainsKey(lang) && !string.IsNullOrEmpty(transalte[lang]))
                                {
                                    strLookups += (string.IsNullOrEmpty(strLookups) ? transalte[lang] : ", " + transalte[lang]);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Log.GetLog().Error("Get Title Fields values failed for field " + fieldID);
                    strLookups = value;
                }
            }

            if (!string.IsNullOrEmpty(strLookups))
            {
                return strLookups;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// First tries the label JSON, keyed by the principal's language as it is, with '-' (unlike
        /// the option lookup). Otherwise a numeric name is taken as a custom field ID, and the
        /// field's template name is returned, or empty when unknown. Any other name has its P_
        /// markers removed, is mapped through a few aliases and is looked up in resources; if no
        /// resource matches, the original name is returned.
        /// </summary>
        public string GetFieldTitleByName(string name, ABFieldsLabel fieldLabel = null)
        {
            string columnName = name;
            if (fieldLabel != null && !string.IsNullOrEmpty(fieldLabel.Labels))
            {
                try
                {
                    Log.GetLog().DebugFormat("Get Titel Fileds from FieldsLabel , FieldID: {0} , TemplateID : {1}", fieldLabel.FieldID == -1 ? fieldLabel.Name : fieldLabel.FieldID.ToString(), fieldLabel.TemplateID);
                    Dictionary<string, string> labels = JSONHelper.ToObject<Dictionary<string, string>>(fieldLabel.Labels);
                    if (labels.ContainsKey(this.PreviewPrincipal.Lang) && !string.IsNullOrEmpty(labels[this.PreviewPrincipal.Lang]))
                    {
                        return labels[this.PreviewPrincipal.Lang];
                    }
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("Get Titel Fileds from FieldsLabel failed", ex);
                }
            }

            if (IsNumeric(name))
            {
                long fieldID = GetCustemFieldIDByName(name);
                if (fieldID != -1)
                {
                    columnName = PreviewTemplates.FieldsDic.ContainsKey(fieldID) ? PreviewTemplates.FieldsDic[fieldID].Name : "";
                }
            }
            else
            {
                Dictionary<string, string> columnDic = new Dictionary<string, string>(){
                    {"To", "TO"}, {"Cc", "CC"}, {"CreationDate", "CreatedOn"}, {"Creator", "CreatedBy"}, { "AttachmentList", "Attachments"} };
                // Removes every occurrence of "P_", so P_DueDate becomes DueDate before the alias
                // mapping and resource lookup.
                name = name.Replace("P_", "");
                if (columnDic.ContainsKey(name)) name = columnDic[name];

                string str = Common.Resources.Strings.ResourceManager.GetString(name);
                if (!string.IsNullOrWhiteSpace(str))
                {
                    columnName = str;
                }
            }
            return columnName;
        }

        /// <summary>
        /// TryParse overwrites i, so a name that is not a number yields 0, and -1 comes back only
        /// for the text "-1". Callers in this class check IsNumeric before relying on the result.
        /// </summary>
        public long GetCustemFieldIDByName(string name)
        {
            long i = -1;
            Int64.TryParse(name, out i);
            return i;
        }

        /// <summary>
        /// Reads the delegate's view of the custom field value, then applies the same type
        /// conversion as the custom-field bookmarks.
        /// </summary>
        public string GetCustemFieldTextByName(Item item, string name)
        {
            string value = "";
            long i = GetCustemFieldIDByName(name);
            if (i != -1)
            {
                value = item.GetCustomFieldValue(i, DelegateID);
                Field field = this.GetCustomFieldByID(i);
                value = this.GetFieldValueByType(value, field.DataType, item, i);
            }
            return value;
        }

        /// <summary>
        /// Resolves a column name to display text for an item, matching names without regard to
        /// case. Every P_ is removed before the recursion, so P_Subject reads Subject from
        /// PreviewItem rather than from item. Numeric names are custom field IDs. The ab_ names
        /// fill their bookmark as a side effect and return an empty string, and an unknown name
        /// also returns empty.
        /// </summary>
        public string GetFieldTextByName(Item item, string name)
        {
            string value = "";
            //In order to print parentItem under WF print options
            if (name.StartsWith("P_"))
            {
                name = name.Replace("P_", "");
                return GetFieldTextByName(PreviewItem, name); //parent is one item above
            }

            if (IsNumeric(name))
            {
                return GetCustemFieldTextByName(item, name);
            }
            else
            {
                switch (name.ToLower())
                {
                    case "subject":
                        value = item.Subject;
                        break;
                    case "to":
                        if (item.TO != null)
                            value = String.Join(", ", item.TO.Select(x => x.Name));
                        break;
                    case "cc":
                        if (item.CC != null)
                            value = String.Join(", ", item.CC.Select(x => x.Name));
                        break;
                    case "docid":
                        // Plain number, unlike the anchor written for [prefix_DocID] in
                        // ReplaceSystemFields.
                        value = item.DocID.ToString();
                        break;
                    case "startdate":
                        value = item.StartDate.HasValue ? GetDateOrDateTimeFormat(item.StartDate.Value) : "";
                        break;
                    case "duedate":
                        value = item.DueDate.HasValue ? GetDateOrDateTimeFormat(item.DueDate.Value) : "";
                        break;
                    case "creationdate":
                        value = item.CreatedOn.HasValue ? GetDateOrDateTimeFormat(item.CreatedOn.Value) : "";
                        break;
                    case "creator":
                        if (item.CreatedByDelegate != null)
                            value = item.CreatedByDelegate.Name;
                        break;
                    case "from":
                        if (item.From != null)
                            value = item.From.Name;
                        break;
                    case "description":
                        value = item.Description != null ? item.Description : "";
                        break;
                    case "doctype":
                        // Unlike GeDocType, Unknown is not special-cased here. A missing resource
                        // gives null, which the final line turns into an empty string.
                        value = Common.Resources.Strings.ResourceManager.GetString(((DocTypeEnum)item.DocType).ToString());
                        break;
                    case "status":
                        value = GetStatus(item);
                        break;
                    case "activities":
                        value = GetActivities(item.Activities);
                        break;
                    case "templatename":
                        value = GetTemplateName(item);
                        break;
                    case "appearsin":
                        value = GetAppearsIn(item);
                        break;
                    case "attachmentlist":
                        value = GetAttachmentList(item);
                        break;
                    case "ab_comment":
                        ReplaceBookmark("[AB_Comment]", CreateExternalLink(new GatewaySession(DelegateID, item.DocID, GatewayAction.Reply), DistributionStrings.ExternalRespondLinkTitle), false, false);
                        break;
                    case "ab_reject":
                        ReplaceBookmark("[AB_Reject]", CreateExternalLink(new GatewaySession(DelegateID, item.DocID, GatewayAction.Reject), DistributionStrings.ExternalRejectlLinkTitle), false, false);
                        break;
                    case "ab_complete":
                        ReplaceBookmark("[AB_Complete]", CreateExternalLink(new GatewaySession(DelegateID, item.DocID, GatewayAction.Complete), DistributionStrings.ExternalCompleteLinkTitle), false, false);
                        break;
                    case "ab_edit":
                        if (PreviewPrincipal.IsWeb)
                        {
                            string url = "";
                            if (PreviewPrincipal.IsNT)
                            {
                                url = PathHelper.GetWebAccessUrl();
                            }
                            else
                            {
                                url = PathHelper.GetWebAccessUrlCustom();
                            }
                            // This case uses PreviewItem, not item, for the DocID and type in the
                            // edit link, whereas the comment, reject and complete cases use item.
                            string editLink = string.Format(ServerStrings.EditLinkTitle, "'" + PathHelper.CreateEditItemRef(DelegateID, PreviewItem.DocID, (DocTypeEnum)PreviewItem.DocType, url) + "'");
                            ReplaceBookmark("[AB_Edit]", editLink);
                        }
                        else
                        {
                            ReplaceBookmark("[AB_Edit]", "");
                        }
                        break;
                }
                value = value == null ? "" : value;
                return value;
            }
        }

        /// <summary>
        /// Loads the image view for page 0 of each attachment. An attachment whose load throws is
        /// logged and left out, so the result can be shorter than item.Attachments.
        /// </summary>
        public List<AttachmentImageView> GetAttachments(Item item)
        {
            List<AttachmentImageView> attachmentImages = new List<AttachmentImageView>();
            item.Attachments.ForEach((i) =>
            {
                try
                {
                    int totalPages, fileType;
                    AttachmentImageView attachmentImage = FilesModal.Modal.GetAttachmentImages(DelegateID, item.DocID, i.AttachID, 0,
                        out totalPages, out fileType, out string mimeType);
                    attachmentImages.Add(attachmentImage);
                }
                catch (Exception ex)
                {
                    Log.ServerLog.Error(ex.Message, ex);
                }
            });
            return attachmentImages;
        }

        /// <summary>
        /// Turns the StatusEnum member name into a resource key through fixed text swaps. For
        /// example, a name TaskCompleted becomes StatusCompleted and then StatusClose. SAVED yields
        /// an empty string, and a missing resource leaves the rewritten name.
        /// </summary>
        public string GetStatus(Item item)
        {
            string status = "";
            if (item.Status != (int)StatusEnum.SAVED)
            {
                status = ((StatusEnum)item.Status).ToString();
                status = status.Replace("ItemSent", "StatusSent").Replace("Task", "Status").Replace("Meeting", "Status");
                status = status.Replace("StatusCompleted", "StatusClose").Replace("Cancelled", "Canceled").Replace("StatusPublished", "StatusNew");
                string strStatus = Common.Resources.Strings.ResourceManager.GetString(status);
                if (!string.IsNullOrWhiteSpace(strStatus))
                {
                    status = strStatus;
                }
            }
            return status;
        }

        /// <summary>
        /// Items without a template (ID 0 or less) show the generic Meeting or Task text, depending
        /// on DocType; all others show the template name.
        /// </summary>
        public string GetTemplateName(Item item)
        {
            string templateName = (item.Template.ID <= 0 ? ((item.DocType == (int)DocTypeEnum.Meeting) ? Common.Resources.Strings.Meeting : Common.Resources.Strings.Task) : item.Template.Name);
            return templateName;
        }

        /// <summary>
        /// Link attachments become anchors whose href is the attachment Name and whose text is
        /// DisplayText; all others print their Name. Entries are separated by &lt;br /&gt;, with no
        /// separator before the first.
        /// </summary>
        public string GetAttachmentList(Item item)
        {
            string html = "";
            string delimiter = "";
            if (item.Attachments != null && item.Attachments.Count > 0)
                item.Attachments.ForEach((i) =>
                {
                    string str = i.AttachType == AttachmentTypeEnum.Link ? "<a href='" + i.Name + "' style=\"color:#0000FF;text-decoration: underline;\">" + i.DisplayText + "</a>" : i.Name;
                    html = html + delimiter + str;
                    delimiter = "<br />";
                });
            return html;
        }

        /// <summary>
        /// AppearsIn is a '|'-separated list of "docID=title" entries, each turned into a link;
        /// "12=Plan|15=Budget" gives two anchors placed next to each other. Entries whose ID does
        /// not parse are skipped, and an entry with no title gives an anchor with empty text.
        /// </summary>
        public string GetAppearsIn(Item item)
        {
            string html = "";
            if (!string.IsNullOrEmpty(item.AppearsIn))
            {
                List<string> list = item.AppearsIn.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                list.ForEach(i =>
                {
                    List<string> strs = i.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    long docID = 0;
                    if (long.TryParse(strs[0], out docID))
                    {
                        html += "<a href='" + GetLink(docID) + "'>" + (strs.Count > 1 ? strs[1] : "") + "</a>";
                    }
                });
            }
            return html;
        }

        /// <summary>
        /// Each activity becomes a three-cell row: the time in the full date-time format whatever
        /// UseDateTime says, the user and the text. The table is marked rtl when the language
        /// contains "he". A null or empty list gives an empty string, not an empty table.
        /// </summary>
        public string GetActivities(List<Activity> activitiesList)
        {
            string body = "";
            string html = "";
            if (activitiesList != null && activitiesList.Count > 0)
            {
                activitiesList.ForEach((i) =>
                {
                    body +=
                    "\r\n\t\t\t\t\t" +
                    "<tr>\r\n\t\t\t\t\t\t" +
                    "<td style='width: 140px;vertical-align: top;' >" + GetDateTimeFormat(i.CreatedOn) + "</td>\r\n\t\t\t\t\t\t" +
                    "<td style='min-width: 140px;vertical-align: top;'>" + i.SysUser + "</td>\r\n\t\t\t\t\t\t" +
                    "<td style='vertical-align: top;'>" + i.SysText + "</td>\r\n\t\t\t\t\t" +
                    "</tr>";

                });
                string systemLocale = PreviewPrincipal.Lang.ToLower().Contains("he") ? "direction:rtl" : "";
                html = "\r\n\t\t\t    " +
                "<table style='width:100%;" + systemLocale + "'>\r\n\t\t\t\t    " +
                "<tbody>\r\n\t\t\t\t    " +
                "" + body + "\r\n\t\t\t\t    " +
                "</tbody>\r\n\t\t\t    " +
                "</table>";
            }

            return html;
        }

        /// <summary>
        /// Keeps only the part before the first '|' of each comma-separated entry, so "A|4,B|9"
        /// gives "A,B". Empty entries between commas are dropped by the split.
        /// </summary>
        public string GetUsersNames(string usersStr)
        {
            string value = "";
            string delimiter = "";
            if (!string.IsNullOrEmpty(usersStr))
            {
                List<string> list = usersStr.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                list.ForEach(i =>
                {
                    string[] strs = i.Split(new string[] { "|" }, StringSplitOptions.None);
                    if (strs.Length > 0)
                    {
                        value += delimiter + strs[0];
                    }
                    delimiter = ",";
                });
            }
            return value;
        }

        /// <summary>
        /// Returns null for an ID that is not in the template field dictionary; callers here use
        /// the result without checking it.
        /// </summary>
        public Field GetCustomFieldByID(long id)
        {
            Field field = PreviewTemplates.FieldsDic.ContainsKey(id) ? PreviewTemplates.FieldsDic[id] : null;
            return field;
        }

        /// <summary>
        /// Falls back to the ID as text when the field is unknown. When the field has a label for
        /// this template, the label's title for the principal's language is used instead.
        /// </summary>
        public string GetCustomFieldNameByID(long fieldID, long templateID)
        {
            string name = fieldID.ToString();
            if (PreviewTemplates.FieldsDic.ContainsKey(fieldID))
            {
                name = PreviewTemplates.FieldsDic[fieldID].Name;
                ABFieldsLabel fieldLabel = PreviewTemplates.FieldsLabels.Find(fl => fl.TemplateID == templateID && fl.FieldID == fieldID);
                if (fieldLabel != null)
                {
                    name = GetFieldTitleByName(name, fieldLabel);
                }
            }
            return name;
        }

        /// <summary>
        /// Parses the text exactly in the Config.JSONDate pattern. On failure TryParseExact leaves
        /// DateTime.MinValue, which formats as empty, and an empty input also yields empty.
        /// </summary>
        private string GetDateOrDateTimeFormat(string dateTimeStr)
        {
            string result = "";
            if (!String.IsNullOrEmpty(dateTimeStr))
            {
                DateTime dateTime = DateTime.MinValue;
                DateTime.TryParseExact(dateTimeStr, Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out dateTime);
                result = GetDateOrDateTimeFormat(dateTime);
            }
            return result;
        }

        /// <summary>
        /// DateTime.MinValue marks "no date" throughout this class, so it always prints as an empty
        /// string, whichever format is chosen.
        /// </summary>
        private string GetDateOrDateTimeFormat(DateTime dateTime)
        {
            string result = UseDateTime ? GetDateTimeFormat(dateTime) : GetDateFormat(dateTime);
            if (dateTime == DateTime.MinValue)
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// The principal's DateFormat is expected as a date pattern and a time pattern separated by
        /// a space, so "MM/dd/yyyy HH:mm" gives "MM/dd/yyyy". Any other number of parts keeps
        /// dd/MM/yyyy. The '/' in a .NET custom format prints the current culture's date separator.
        /// </summary>
        private string GetDateFormat(DateTime dateTime)
        {
            string format = "dd/MM/yyyy";

            if (PreviewPrincipal != null && PreviewPrincipal != null && PreviewPrincipal.DateFormat != null)
            {
                string[] strs = PreviewPrincipal.DateFormat.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (strs.Length == 2)
                {
                    format = strs[0];
                }
            }

            string str = dateTime.ToString(format);
            return str;
        }

        /// <summary>
        /// Uses the whole DateFormat of the principal, time part included, or dd/MM/yyyy HH:mm when
        /// none is set.
        /// </summary>
        private string GetDateTimeFormat(DateTime dateTime)
        {
            string format = "dd/MM/yyyy HH:mm";

            if (PreviewPrincipal != null && PreviewPrincipal != null && PreviewPrincipal.DateFormat != null)
            {
                format = PreviewPrincipal.DateFormat;
            }

            string str = dateTime.ToString(format);
            return str;
        }

        /// <summary>
        /// True only for text that parses as a signed integer within long's range, so "-5" counts
        /// as numeric, while "5.0" and empty text do not.
        /// </summary>
        private bool IsNumeric(string str)
        {
            bool result = false;
            if (!String.IsNullOrEmpty(str))
            {
                long val = 0;
                result = long.TryParse(str, out val);
            }
            return result;
        }

        /// <summary>
        /// Builds the item page address for the preview principal: its base URL followed by
        /// ExtraParams, holding URL-encoded JSON with the DocID and Page set to Item. For document
        /// 12, the object holds DocID 12 and Page "Item".
        /// </summary>
        protected string GetLink(long docID)
        {
            string link = "";
            String url = DashboardModal.Modal.GetUrlByPrincipalID(PreviewPrincipal.PrincipalID);
            var obj = new { DocID = docID, Page = "Item" };
            link = url + "?ExtraParams=" + HttpUtility.UrlEncode(JSONHelper.ToJSONReadOnly(obj));
            return link;
        }

        #region sub items
        /// <summary>
        /// Documents get one HTML table per top-level sub-table of their template, with nested
        /// sub-items shown under their parent rows. Other item types get a single table with fixed
        /// columns. A document whose template is not cached yields an empty string.
        /// </summary>
        private string GetSubItemsTables(Item item)
        {
            string subItemTables = "";

            if (item.SubItems != null && item.SubItems.Count > 0)
            {
                bool isDocument = item.DocType == (int)DocTypeEnum.Document;
                if (isDocument)
                {
                    FullTemplate template = TemplateModal.Modal.GetCachedTemplate(PreviewPrincipal.PrincipalID, item.Template.ID);
                    if (template != null)
                    {
                        // Only tables with ParentTableID 0 are top level; child tables are reached
                        // later through SubTypesByParentTableDic.
                        List<SubType> subTypes = template.SubTypes.Where(st => st.ParentTableID == 0).ToList();
                        List<ExistingSubType> existingSubTypes = template.ExistingSubTypes;

                        Dictionary<long, List<SubType>> SubTypesByParentTableDic = new Dictionary<long, List<SubType>>();
                        Dictionary<long, List<ExistingSubType>> ExistingSubTypesByTableIDDic = new Dictionary<long, List<ExistingSubType>>();

                        // Existing sub-types grouped by table, and all sub-types grouped by parent
                        // table, so later steps can find a table's extra templates and tell
                        // whether a table has child tables.
                        foreach (ExistingSubType st in existingSubTypes)
                        {
                            if (!ExistingSubTypesByTableIDDic.ContainsKey(st.TableID)) { ExistingSubTypesByTableIDDic.Add(st.TableID, new List<ExistingSubType>()); }
                            ExistingSubTypesByTableIDDic[st.TableID].Add(st);
                        }

                        foreach (SubType st in template.SubTypes)
                        {
                            if (!SubTypesByParentTableDic.ContainsKey(st.ParentTableID)) { SubTypesByParentTableDic.Add(st.ParentTableID, new List<SubType>()); }
                            SubTypesByParentTableDic[st.ParentTableID].Add(st);
                        }

                        Dictionary<long, List<Item>> subItemsDic = GetSubItemsData(item, item.SubItems, subTypes, existingSubTypes, SubTypesByParentTableDic);

                        foreach (SubType st in subTypes)
                        {
                            if (st.ParentTableID == 0)
                            {
                                // GetSubItemsData seeds an entry for every sub-type it receives,
                                // so this lookup always finds a list, which may be empty.
                                List<Item> tableData = subItemsDic[st.ID];
                                subItemTables += GetDocSubItemsTableHtml(st, ExistingSubTypesByTableIDDic, tableData, item.Template.ID);
                            }
                        }
                    }
                }
                else
                {
                    // Fixed system columns for sub-items of non-document items. Each cell is
                    // filled by ItemFormatHelper from these names and data types.
                    List<ColumnItem> columns = new List<ColumnItem>() {
                        new ColumnItem(){DataType = (int)FieldDataTypeEnum.TEXT, FieldID = -1, Name = "Subject", Type = ColumnEnum.SYSTEM},
                        new ColumnItem(){DataType = (int)FieldDataTypeEnum.USER, FieldID = -1, Name = "TO", Type = ColumnEnum.SYSTEM},
                        new ColumnItem(){DataType = (int)FieldDataTypeEnum.USER, FieldID = -1, Name = "CC", Type = ColumnEnum.SYSTEM},
                        new ColumnItem(){DataType = (int)FieldDataTypeEnum.DATE, FieldID = -1, Name = "DueDate", Type = ColumnEnum.SYSTEM},
                        new ColumnItem(){DataType = (int)FieldDataTypeEnum.LIST, FieldID = -1, Name = "Status", Type = ColumnEnum.SYSTEM}
                    };
                    subItemTables = GetSubItemsTableHtml(item.SubItems, columns, Common.Resources.Strings.SubItems);
                }
            }
            return subItemTables;
        }

        private string GetDocSubItemsTableHtml(SubType subType, Dictionary<long, List<ExistingSubType>> existingSubTypes, List<Item> data, long templateID)
        {
            string subItemTables = "";
            List<ColumnItem> columns = subType.Columns;
            // Drops the system ID column, meaning a column with no positive FieldID and the name
            // "ID"; every custom field column stays.
            List<ColumnItem> tableColumns = columns.Where((ColumnItem c) => { return c.FieldID > 0 || c.Name != "ID"; }).ToList();

            if (data.Count > 0)
            {
                subItemTables
                    += GetSubItemsTableHtml(data, tableColumns, subType.TableName, subType, existingSubTypes, templateID);
            }
            return subItemTables;
        }

        /// <summary>
        /// Sorts sub-items into the given tables. Returns a list for every sub-type ID, and moves
        /// deeper sub-items into the SubItems of the listed parent they belong to. Adding DocIDs to
        /// a dictionary means duplicate DocIDs in subItems make Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        private Dictionary<long, List<Item>> GetSubItemsData(Item parentItem, List<Item> subItems, List<SubType> subTypes, List<ExistingSubType> existingSubTypes, Dictionary<long, List<SubType>> SubTypesByParentTableDic)
        {
            Dictionary<long, List<Item>> res = new Dictionary<long, List<Item>>();
            Dictionary<long, long> templateTableDic = new Dictionary<long, long>();

            foreach (SubType st in subTypes)
            {
                res.Add(st.ID, new List<Item>());
                // Maps each sub-template to its table. When two tables share a sub-template, the
                // first table wins.
                if (!templateTableDic.ContainsKey(st.SubTemplateID)) { templateTableDic.Add(st.SubTemplateID, st.ID); }
            }

            // Existing sub-types count only for tables at this level. Their templates are added to
            // the map only when the template is not already mapped.
            List<ExistingSubType> relevantExistingSubTypes = existingSubTypes.Where(est => { return res.ContainsKey(est.TableID); }).ToList();

            foreach (ExistingSubType est in relevantExistingSubTypes)
            {
                if (!templateTableDic.ContainsKey(est.ExistingTemplateID))
                {
                    templateTableDic.Add(est.ExistingTemplateID, est.TableID);
                }
            }

            if (subItems == null)
            {
                subItems = new List<Item>();
            }

            Dictionary<long, Item> subItemsDic = new Dictionary<long, Item>();

            foreach (Item item in subItems)
            {
                subItemsDic.Add(item.DocID, item);
            }

            Dictionary<long, Item> gotSubItemsDic = new Dictionary<long, Item>();

            foreach (Item subItem in subItems)
            {
                bool deepLevel = false;
                //Handle deeper levels
                if (subItem.ParentItems != null)
                {
                    foreach (ParentItem parentItem2 in subItem.ParentItems)
                    {
                        long parentDocID = parentItem2.DocID;
                        //Check, If parent is not the parentItem which we already handle
                        //Check, If parentItem is in loaded subItems
                        if (parentDocID != parentItem.DocID && subItemsDic.ContainsKey(parentDocID))
                        {
                            // A sub-item whose other parent is also in this list, and whose
                            // parent's table has child tables, is attached to that parent's
                            // SubItems instead of a table here. gotSubItemsDic makes sure this
                            // happens at most once per sub-item, and the Where check avoids adding
                            // it twice to the same parent.
                            Item deepLevelParentItem = subItemsDic[parentDocID];
                            long parentTableIndex = GetTableIndex(deepLevelParentItem, subTypes, templateTableDic);
                            if (SubTypesByParentTableDic.ContainsKey(parentTableIndex))
                            {
                                if (deepLevelParentItem.SubItems == null)
                                {
                                    deepLevelParentItem.SubItems = new List<Item>();
                                }
                                if (!gotSubItemsDic.ContainsKey(subItem.DocID))
                                {
                                    if (deepLevelParentItem.SubItems.Where(i => { return i.DocID == subItem.DocID; }).ToList().Count == 0)
                                    {
                                        deepLevelParentItem.SubItems.Add(subItem);
                                    }
                                    gotSubItemsDic[subItem.DocID] = subItem;
                                    deepLevel = true;
                                }
                            }
                        }
                    }
                }

                // All other sub-items go to their table. Every index returned is one of this
                // level's table IDs, so res[index] exists. An item with index -1 matches no table
                // and is left out of the output.
                if (!deepLevel)
                {
                    long index = GetTableIndex(subItem, subTypes, templateTableDic);
                    if (index > -1)
                    {
                        res[index].Add(subItem);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Uses the template-to-table map when it knows the item's template. Otherwise it falls
        /// back to matching state machines; an item with no template, or one that is not cached, is
        /// matched as a template with StateMachineID 0.
        /// </summary>
        private long GetTableIndex(Item item, List<SubType> subTypes, Dictionary<long, long> templateTableDic)
        {

            long index = -1;

            if (templateTableDic.ContainsKey(item.Template.ID))
            {
                index = templateTableDic[item.Template.ID];
            }
            else
            {
                FullTemplate template = TemplateModal.Modal.GetCachedTemplate(PreviewPrincipal.PrincipalID, item.Template.ID);
                if (item.Template.ID <= 0 || template == null)
                {
                    template = new FullTemplate() { StateMachineID = 0, TemplateID = 0 };
                }
                index = GetFirstTableByTemplateStateMachine(template, subTypes);
            }
            return index;
        }

        /// <summary>
        /// Returns the first table whose sub-template matches by state machine: either both state
        /// machine IDs are positive, or they are equal, which in practice means both are 0. An item
        /// without a template therefore lands in the first table whose sub-template has no state
        /// machine or is not cached. Returns -1 when nothing matches.
        /// </summary>
        private long GetFirstTableByTemplateStateMachine(FullTemplate template, List<SubType> subTypes)
        {
            long index = -1;
            foreach (SubType st in subTypes)
            {
                FullTemplate templateST = TemplateModal.Modal.GetCachedTemplate(PreviewPrincipal.PrincipalID, st.SubTemplateID);
                if (templateST == null) { templateST = new FullTemplate() { StateMachineID = 0 }; }
                if ((templateST.StateMachineID > 0 && template.StateMachineID > 0) || templateST.StateMachineID == template.StateMachineID)
                {
                    index = st.ID;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Builds a titled table with a header row and one row per item. Rows of items with
        /// sub-items are followed by one nested table per child sub-type. The nesting runs only
        /// when templateID is positive, which also guarantees a subType was passed, so the
        /// fixed-column call with the default -1 never nests.
        /// </summary>
        private string GetSubItemsTableHtml(List<Item> items, List<ColumnItem> columns, string tableName, SubType subType = null, Dictionary<long, List<ExistingSubType>> existingSubTypes = null, long templateID = -1)
        {
            string subItemTable = "";
            // Text direction comes from the principal of the current context, not from
            // PreviewPrincipal: rtl for he-IL and ltr otherwise.
            PrincipalItem presentorPrincipalItem = PrincipalInfo.GetPrincipal();
            subItemTable += "<div dir=\"" + (presentorPrincipalItem.Lang == "he-IL" ? "rtl" : "ltr") + "\">";
            subItemTable += "<h2>" + tableName + "</h2>";
            subItemTable += "<table style=\"width: 100%;\" >";

            subItemTable += "<tr>";
            foreach (ColumnItem colItem in columns)
            {
                // Column headers use the resource named after the column, falling back to the raw
                // name. A positive Width sets a fixed width in px.
                string columnName = Common.Resources.Strings.ResourceManager.GetString(colItem.Name);
                if (columnName == null)
                {
                    columnName = colItem.Name;
                }
                subItemTable += "<th style=\"border: 1px solid black; " + (colItem.Width > 0 ? "width: " + colItem.Width + "px;" : "") + "\" >" +
                      columnName + "</th>";
            }
            subItemTable += "</tr>";

            foreach (Item item in items)
            {
                subItemTable += GetItemHtml(item, columns);
                if (item.SubItems != null && item.SubItems.Count > 0 && templateID > 0)
                {
                    FullTemplate template = TemplateModal.Modal.GetCachedTemplate(PreviewPrincipal.PrincipalID, templateID);
                    if (template != null)
                    {
                        // Child tables are those whose ParentTableID equals the current table's
                        // ID. The same placement logic as the top level then sorts this item's
                        // sub-items into them.
                        List<SubType> subTypes = template.SubTypes.Where(st => st.ParentTableID == subType.ID).ToList();

                        Dictionary<long, List<SubType>> SubTypesByParentTableDic = new Dictionary<long, List<SubType>>();

                        foreach (SubType st in template.SubTypes)
                        {
                            if (!SubTypesByParentTableDic.ContainsKey(st.ParentTableID)) { SubTypesByParentTableDic.Add(st.ParentTableID, new List<SubType>()); }
                            SubTypesByParentTableDic[st.ParentTableID].Add(st);
                        }

                        Dictionary<long, List<Item>> subItemsDic = GetSubItemsData(item, item.SubItems, subTypes, template.ExistingSubTypes, SubTypesByParentTableDic);

                        foreach (SubType st in subTypes)
                        {
                            List<Item> tableData = subItemsDic[st.ID];
                            // colspan 20 lets the nested table span the whole row for any table
                            // with up to twenty columns.
                            subItemTable += "<tr><td colspan=\"20\" style=\"border: 1px solid black; padding: 10px\" >";
                            subItemTable += GetDocSubItemsTableHtml(st, existingSubTypes, tableData, templateID);
                            subItemTable += "</td></tr>";
                        }
                    }
                }
            }

            subItemTable += "</table>";
            subItemTable += "</div>";
            return subItemTable;
        }

        /// <summary>
        /// One table row per item, with one bordered cell per column. Cell text comes from
        /// ItemFormatHelper, using the preview principal and UseDateTime so that dates match the
        /// rest of the preview.
        /// </summary>
        private string GetItemHtml(Item item, List<ColumnItem> columns)
        {
            string html = "";
            html += "<tr>";
            foreach (ColumnItem column in columns)
            {
                html += "<td style=\"border: 1px solid black;\" >";
                html += ItemFormatHelper.GetItemFieldText(item, column, PreviewPrincipal.PrincipalID, UseDateTime);
                html += "</td>";
            }
            html += "</tr>";
            return html;
        }
        #endregion
        #endregion
    }
}
