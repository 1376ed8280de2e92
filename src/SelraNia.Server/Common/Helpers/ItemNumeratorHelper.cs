/*
 * Expands bracketed bookmark tokens in text templates into values taken from a document item, its
 * parent item and their custom fields. The public entry points are a shared instance's
 * ReplaceBookmarkValues, which rewrites a whole expression, and ReplaceDocNumeratorBookmarks,
 * which rewrites the numerator-flagged text fields of an item in place. An expression is cut at
 * its brackets, and each piece is resolved in turn: date tokens first, then item tokens prefixed
 * AB_, then parent tokens prefixed ABP_. Anything else is copied through as literal text. Item
 * tokens are looked up by name in one dispatch table, and numeric custom-field tokens are resolved
 * through a second table keyed by the field's data type.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Common.Helpers
{
    public class ItemNumeratorHelper : NumeratorHelperBase
    {        
        /// <summary>
        /// Maps the part of an AB_ or ABP_ token after its prefix, in upper case, to the function
        /// that renders that property of an Item; every handler returns an empty string when handed
        /// a null item.
        /// </summary>
        private Dictionary<string, Func<Item, string>> ReplaceItemBookmarkDic;
        /// <summary>
        /// Maps a custom field's data type to its renderer; each renderer gets the field value, the
        /// current user's principal and the owning template, and any of the last two may be null.
        /// </summary>
        private Dictionary<FieldDataTypeEnum, Func<FieldValue, PrincipalItem, FullTemplate, string>> ReplaceCustomFieldBookmarkDic;

        /// <summary>
        /// Lazily created by Instance and shared by every caller afterwards.
        /// </summary>
        private static ItemNumeratorHelper m_Instance = null;

        /// <summary>
        /// Fills the date bookmark table first and then the item and custom-field tables, so all
        /// three are ready before Instance hands the object out.
        /// </summary>
        private ItemNumeratorHelper()
        {
            InitDateBookmarkDic();
            InitDic();
        }

        private void InitDic()
        {
            ReplaceItemBookmarkDic = new Dictionary<string, Func<Item, string>>() {
                    { "SUBJECT", ReplaceSubjectBookmark},
                    { "DOCID", ReplaceDocIDBookmark },
                    { "TO", ReplaceToBookmark },
                    { "CC", ReplaceCCBookmark },
                    { "FROM", ReplaceFROMBookmark },
                    { "DUEDATE", ReplaceDueDateBookmark },
                    { "CREATIONDATE", ReplaceCreationDateBookmark },
                    { "STARTDATE", ReplaceStartDateBookmark },
            };

            ReplaceCustomFieldBookmarkDic = new Dictionary<FieldDataTypeEnum, Func<FieldValue, PrincipalItem, FullTemplate, string>>() {
                    { FieldDataTypeEnum.BOOL, ReplaceBoolCustomFieldBookmark },
                    { FieldDataTypeEnum.DATE, ReplaceDateCustomFieldBookmark },
                    { FieldDataTypeEnum.FLOAT, ReplaceFloatCustomFieldBookmark },
                    { FieldDataTypeEnum.TEXT, ReplaceTextCustomFieldBookmark },
                    { FieldDataTypeEnum.LOOKUP, ReplaceLookupCustomFieldBookmark },
                    { FieldDataTypeEnum.MULTILOOKUP, ReplaceMultiLookupCustomFieldBookmark },
                    { FieldDataTypeEnum.USER, ReplaceUserCustomFieldBookmark }
            };
        }

        public static ItemNumeratorHelper Instance
        {
            get
            {
                // The first read creates the instance; every later read returns that same object.
                if (m_Instance == null)
                {
                    m_Instance = new ItemNumeratorHelper();
                }

                return m_Instance;
            }
        }

        /// <summary>
        /// Rewrites only the field values whose field is flagged IsNumerator in the template; a
        /// null template or one with no such fields leaves the item untouched.
        /// </summary>
        public void ReplaceDocNumeratorBookmarks(ref Item item, Item parentItem, FullTemplate template)
        {
            Log.GetLog().Debug(string.Format("Entering ReplaceDocNumeratorBookmarks, DocID: {0}, ParentDocID: {1}, TemplateID: {2}",
                item.DocID.ToString(), parentItem == null ? "null" : parentItem.DocID.ToString(), template == null ? "0" : template.TemplateID.ToString()));
            // Collects the IDs of the template's numerator fields so each item field value can be
            // matched against them by FieldID.
            var numeratorFieldsIDs = template == null ? new List<long>() : template.Fields.Where(f => f.IsNumerator).Select(f => f.FieldID).ToList();

            Log.GetLog().Debug(string.Format("Numerator fields in Template: {0}", string.Join(",", numeratorFieldsIDs.Select(i => i.ToString()).ToArray())));
            
            if (numeratorFieldsIDs.Count > 0)
            {
                for (int i = 0; i < item.FieldsValues.Count; i++)
                {
                    FieldValue fieldValue = item.FieldsValues[i];

                    if (numeratorFieldsIDs.Contains(fieldValue.FieldID))
                    {
                        ReplaceFieldNumeratorBookmarks(ref fieldValue, item, parentItem);                        
                    }
                }
            }
            Log.GetLog().Debug(string.Format("Exiting ReplaceDocNumeratorBookmarks"));
        }

        /// <summary>
        /// Builds the result by splitting at "[" and "]" and appending each piece's replacement, so
        /// brackets never reach the output unless re-emitted on purpose. For example, with Subject
        /// "Order", "X-[AB_SUBJECT]-[foo]" becomes "X-Order-foo", because a non-bookmark piece
        /// loses its brackets. An empty or null expression returns an empty string. Any exception
        /// is logged and rethrown.
        /// </summary>
        public string ReplaceBookmarkValues(string expression, Item item, Item parentItem = null, bool replaceDocID = false)
        {
            Log.GetLog().Debug(string.Format("Entering ReplaceBookmarkValues, expression: {0}, DocID: {1}, ParentDocID: {2}", expression??string.Empty, item.DocID.ToString(), parentItem == null ? "null" : parentItem.DocID.ToString() ));
            string result = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(expression))
                {
                    // StringSplitOptions.None keeps empty pieces, for example between "][", and
                    // the loop below skips them.
                    List<string> expressionItems = expression.Split(new string[] { "[", "]" }, StringSplitOptions.None).ToList();
                    PrincipalItem principal = null;
                    FullTemplate itemTemplate = null;
                    FullTemplate parentTemplate = null;

                    // The principal of the session's user supplies the date format and language
                    // used by the custom-field renderers.
                    principal = DashboardModal.Modal.GetPrincipal(CommonSessionInfo.GetThreadSession().UserID, false, false);

                    // Templates are loaded only for IDs above 1; otherwise the template stays null
                    // and renderers fall back to template-free behaviour.
                    if (item.Template.ID > 1)
                    {
                        itemTemplate = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetCachedTemplate(principal.PrincipalID, item.Template.ID, false);
                    }

                    if (parentItem != null && parentItem.Template != null && parentItem.Template.ID > 1)
                    {
                        parentTemplate = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetCachedTemplate(principal.PrincipalID, parentItem.Template.ID, false);
                    }

                    foreach (string expItem in expressionItems)
                    {
                        Log.GetLog().Debug(string.Format("Searching Bookmark for {0}", expItem));
                        if (!string.IsNullOrEmpty(expItem))
                        {
                            // Date tokens are tested first, so a piece matching a date key is
                            // never treated as an AB_ or ABP_ bookmark.
                            if (ReplaceDateBookmarkDic.ContainsKey(expItem))
                            {
                                result += ReplaceDateBookmarkDic[expItem].Invoke();
                            }
                            else if ((!replaceDocID || item.DocID <= 0) && expItem.ToUpper() == "AB_DOCID")
                            {
                                result += "[AB_DocID]";
                            }
                            else if (parentItem != null && (!replaceDocID || parentItem.DocID <= 0) && expItem.ToUpper() == "ABP_DOCID")
                            {
                                result += "[ABP_DocID]";
                            }
                            else if (expItem.ToUpper().StartsWith("AB_"))
                            {
                                Log.GetLog().Debug(string.Format("{0} is an Item Bookmark", expItem));
                                // The name after the prefix is upper-cased, so "ab_subject" and
                                // "AB_SUBJECT" select the same handler.
                                string subBookmark = expItem.ToUpper().Substring("AB_".Length);
                                if (ReplaceItemBookmarkDic.ContainsKey(subBookmark))
                                {
                                    result += ReplaceItemBookmarkDic[subBookmark].Invoke(item);
                                }
                                else
                                {
                                    long customFieldID;
                                    // A numeric suffix such as "AB_17" is read as custom field ID
                                    // 17; a suffix that is neither a known name nor a number adds
                                    // nothing to the result.
                                    if (long.TryParse(subBookmark, out customFieldID))
                                    {
                                        result += GetCustomFieldValue(item, customFieldID, principal, itemTemplate);
                                    }
                                }
                            }
                            else if (expItem.ToUpper().StartsWith("ABP_"))
                            {

                                Log.GetLog().Debug(string.Format("{0} is a Parent Item Bookmark", expItem));
                                string subBookmark = expItem.ToUpper().Substring("ABP_".Length);
                                if (ReplaceItemBookmarkDic.ContainsKey(subBookmark))
                                {
                                    // Parent tokens use the same handlers as item tokens; a null
                                    // parent gives an empty string for each named one.
                                    result += ReplaceItemBookmarkDic[subBookmark].Invoke(parentItem);
                                }
                                else
                                {
                                    long customFieldID;
                                    if (long.TryParse(subBookmark, out customFieldID))
                                    {
                                        // Parent custom fields are rendered against the parent's
                                        // template, not the item's.
                                        result += GetCustomFieldValue(parentItem, customFieldID, principal, parentTemplate);
                                    }
                                }
                            }
                            else
                            {
                                //not bookmark                                
                                Log.GetLog().Debug(string.Format("{0} is not a Bookmark", expItem));
                                // Literal text is appended without the brackets it may have had in
                                // the expression.
                                result += expItem;
                            }
                        }
                    }
                }

                Log.GetLog().Debug(string.Format("Exiting ReplaceBookmarkValues, new expression is: {0}", result));
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("ReplaceBookmarkValues failed!!");
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string when the item, its field values or a value for the requested
        /// field is missing, or when the field's data type has no renderer.
        /// </summary>
        private string GetCustomFieldValue(Item item, long customFieldID, PrincipalItem principal, FullTemplate template)
        {
            Log.GetLog().Debug(string.Format("Entering GetCustomFieldValue, DocID: {0}, customFieldID: {1}", item == null ? "null" : item.DocID.ToString(), customFieldID.ToString()));
            string result = string.Empty;
            if (item != null && item.FieldsValues != null)
            {
                List<FieldValue> list = item.FieldsValues.Where(f => f.FieldID == customFieldID).ToList();
                if (list.Count > 0)
                {
                    // If the item carries several values for the same field, only the first is
                    // used.
                    FieldValue customField = list[0];
                    SelraNia.Common.Entities.Field field = FieldCache.GetField(customFieldID);

                    // A TEXT field whose Extra starts with "publicView:" is rendered through
                    // FormattedKeyForLinkField instead of the ordinary text renderer.
                    if (field.DataType == FieldDataTypeEnum.TEXT &&
                        !string.IsNullOrEmpty(field.Extra) && field.Extra.StartsWith("publicView:"))
                    {
                        result = customField.FormattedKeyForLinkField();
                    }
                    else if (ReplaceCustomFieldBookmarkDic.ContainsKey(field.DataType))
                    {
                        result = ReplaceCustomFieldBookmarkDic[field.DataType].Invoke(customField, principal, template);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only TEXT fields are rewritten. Bookmarks before and after the numerator token are
        /// expanded, and the token itself is kept for later numbering. For example, with Subject
        /// "Order", "[AB_SUBJECT]-[NUMERATOR]-[AB_DOCID]" becomes "Order-[NUMERATOR]-[AB_DocID]",
        /// because replaceDocID defaults to false.
        /// </summary>
        private void ReplaceFieldNumeratorBookmarks(ref FieldValue customField, Item item, Item parentItem)
        {
            Log.GetLog().Debug(string.Format("Entering ReplaceFieldNumeratorBookmarks, DocID: {0}, ParentDocID: {1}, customFieldID: {2}",
                        item.DocID.ToString(), parentItem == null ? "null" : parentItem.DocID.ToString(), customField.FieldID.ToString()));
            SelraNia.Common.Entities.Field field = FieldCache.GetField(customField.FieldID);
            if (field.DataType == FieldDataTypeEnum.TEXT)
            {
                string prefix, suffix, numeratorString;
                string oldValue = customField.Value;
                SplitValue(customField.Value, out prefix, out suffix, out numeratorString);
                prefix = ReplaceBookmarkValues(prefix, item, parentItem);
                suffix = ReplaceBookmarkValues(suffix, item, parentItem);
                customField.Value = prefix + numeratorString + suffix;
                // Key is set equal to the new Value, so both hold the same rewritten text.
                customField.Key = customField.Value;
                Log.GetLog().Debug(string.Format("customField {0}, value was replaced from '{1}' to '{2}'", customField.FieldID.ToString(), oldValue, customField.Value));
            }
            Log.GetLog().Debug(string.Format("Exiting ReplaceFieldNumeratorBookmarks"));
        }

        /// <summary>
        /// Splits at "[NUMERATOR]". With no token, the whole value is the prefix and the numerator
        /// string stays empty. With several tokens, only the text before the first and between the
        /// first and second is kept: "A[NUMERATOR]B[NUMERATOR]C" gives prefix "A" and suffix "B".
        /// Null or empty input gives three empty strings.
        /// </summary>
        private void SplitValue(string value, out string prefix, out string suffix, out string numeratorString)
        {
            Log.GetLog().Debug(string.Format("Entering SplitValue, value: {0}", value));
            prefix = string.Empty;
            suffix = string.Empty;
            numeratorString = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {

                if (value.IndexOf("[NUMERATOR]") > -1)
                {
                    numeratorString = "[NUMERATOR]";
                }
                List<string> splitStrArr = value.Split(new string[] { "[NUMERATOR]" }, StringSplitOptions.None).ToList();

                if (splitStrArr.Count > 0)
                {                    
                    prefix = splitStrArr[0];
                }

                if (splitStrArr.Count > 1)
                {                    
                    suffix = splitStrArr[1];
                }                
            }
            Log.GetLog().Debug(string.Format("Exiting SplitValue, prefix: {0}, suffix: {1}", prefix, suffix));
        }

        private string ReplaceSubjectBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to Subject");
            string res = string.Empty;
            if (item != null)
            {
                res = item.Subject;
            }
            return res;
        }

        /// <summary>
        /// Joins the names of the TO entries with ", "; a null list gives an empty string.
        /// </summary>
        private string ReplaceToBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to Recipients");
            string res = string.Empty;
            if (item != null && item.TO != null)
            {
                string separator = string.Empty;
                foreach (IDNameItemWithStatus sh in item.TO)
                {
                    res += separator + sh.Name;
                    separator = ", ";
                }
            }
            return res;
        }

        /// <summary>
        /// Same joining as the TO handler, applied to the CC list.
        /// </summary>
        private string ReplaceCCBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to Viewers");
            string res = string.Empty;
            if (item != null && item.CC != null)
            {
                res = string.Join(", ", item.CC.Select(x => x.Name));
            }
            return res;
        }

        private string ReplaceFROMBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to creators");
            string res = string.Empty;
            if (item != null && item.From != null)
            {
                res = item.From.Name;
            }
            return res;
        }

        /// <summary>
        /// Renders the numeric DocID as it is, including zero or negative values.
        /// </summary>
        private string ReplaceDocIDBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to DocID");
            string res = string.Empty;
            if (item != null)
            {
                res = item.DocID.ToString();
            }
            return res;
        }

        /// <summary>
        /// Renders only when DocType is 1, a due date is set to something other than
        /// DateTime.MinValue, and the item has a From entry with a positive ID. The format comes
        /// from that From principal. DateFormat is split at spaces: when the template uses
        /// date-time and there are two parts, they are swapped, so "dd/MM/yyyy HH:mm" becomes
        /// "HH:mm dd/MM/yyyy"; otherwise only the first part, "dd/MM/yyyy", is used.
        /// </summary>
        private string ReplaceDueDateBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to DueDate");
            string res = string.Empty;
            if (item != null && item.DocType == 1 && item.DueDate != null && item.DueDate != DateTime.MinValue)
            {
                // The date-time choice depends on the item's template, while the format string
                // depends on the From principal, not on the current user.
                bool useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID);
                if (item != null && item.From != null && item.From.ID > 0)
                {
                    PrincipalItem currPrincipal = DashboardModal.Modal.GetPrincipal(item.From.ID, false, false);
                    var dateFormatSplitted = currPrincipal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);
                    res = item.DueDate.Value.ToString(useDateTime && dateFormatSplitted.Length > 1 ? dateFormatSplitted[1] + " " + dateFormatSplitted[0] : dateFormatSplitted[0]);
                }
            }
            return res;
        }

        private string ReplaceCreationDateBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to Creation Date");
            string res = string.Empty;
            // Unlike the due and start date handlers, this one does not check DocType or
            // DateTime.MinValue; it needs a creation date and a From entry with a positive ID.
            if (item != null && item.CreatedOn != null && item.From != null && item.From.ID > 0)
            {
                PrincipalItem currPrincipal = DashboardModal.Modal.GetPrincipal(item.From.ID, false, false);
                bool useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID);
                var dateFormatSplitted = currPrincipal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);
                res = item.CreatedOn.Value.ToString(useDateTime && dateFormatSplitted.Length > 1 ? dateFormatSplitted[1] + " " + dateFormatSplitted[0] : dateFormatSplitted[0]);
            }
            return res;
        }

        private string ReplaceStartDateBookmark(Item item)
        {
            Log.GetLog().Debug("Replacing bookmark to StartDate");
            string res = string.Empty;
            // Same conditions as the due date handler, applied to StartDate; the format is built
            // by the same space-split and swap rule.
            if (item != null && item.DocType == 1 && item.StartDate != null && item.StartDate != DateTime.MinValue && item.From != null && item.From.ID > 0)
            {
                bool useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID);
                PrincipalItem currPrincipal = DashboardModal.Modal.GetPrincipal(item.From.ID, false, false);
                var dateFormatSplitted = currPrincipal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);
                res = item.StartDate.Value.ToString(useDateTime && dateFormatSplitted.Length > 1 ? dateFormatSplitted[1] + " " + dateFormatSplitted[0] : dateFormatSplitted[0]);
            }
            return res;
        }

        private string ReplaceBoolCustomFieldBookmark(FieldValue fieldValue, PrincipalItem principal = null, FullTemplate template = null)
        {
            string newValue = string.Empty;
            // Only a Key of exactly "1" is rendered as YesNo1; any other key, null included, gives
            // YesNo0.
            if (fieldValue.Key == "1")
            {
                newValue = Strings.YesNo1;
            }
            else
            {
                newValue = Strings.YesNo0;
            }
            return newValue;
        }

        /// <summary>
        /// Needs the principal for its date format; without one, the result is empty.
        /// </summary>
        private string ReplaceDateCustomFieldBookmark(FieldValue fieldValue, PrincipalItem principal = null, FullTemplate template = null)
        {
            string newValue = string.Empty;
            if (principal != null)
            {
                // The server-wide UseDateTime setting is the default, and a given template
                // overrides it: only an hours-based duration turns date-time on.
                bool useDateTime = SelraNia.Common.Config.GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseDateTime");
                if (template != null)
                {
                    useDateTime = template.Duration == TemplateDurationTypeEnum.Hours;
                }
                var dateFormatSplitted = principal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);
                DateTime date;
                // Key is preferred over Value as the date text; text that does not match
                // Config.JSONDate exactly gives an empty result.
                string dateStr = string.IsNullOrEmpty(fieldValue.Key) ? fieldValue.Value : fieldValue.Key;
                if (DateTime.TryParseExact(dateStr, Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out date))
                {
                    newValue = date.ToString(useDateTime && dateFormatSplitted.Length > 1 ? dateFormatSplitted[1] + " " + dateFormatSplitted[0] : dateFormatSplitted[0]);
                }
            }
            return newValue;
        }

        /// <summary>
        /// Renders Key as is, or Value when Key is empty; no number formatting is applied.
        /// </summary>
        private string ReplaceFloatCustomFieldBookmark(FieldValue fieldValue, PrincipalItem principal = null, FullTemplate template = null)
        {
            if (!string.IsNullOrEmpty(fieldValue.Key))
            {
                return fieldValue.Key;
            }
            return fieldValue.Value;
        }

        private string ReplaceLookupCustomFieldBookmark(FieldValue fieldValue, PrincipalItem principal = null, FullTemplate template = null)
        {
            SelraNia.Shared.Web.Common.Entities.Templates.Field templateField = null;
            Dictionary<string, string> labels = null;
            // The language code comes from the principal with "-" changed to "_", falling back to
            // a fixed code when there is no principal or language, so it matches the keys of the
            // label dictionaries.
            string userLang = principal != null ? principal.Lang : "he-IL";
            userLang = userLang == null ? "he_IL" : userLang.Replace("-", "_");
            if (template != null)
            {
                templateField = template.Fields.Where(f => f.FieldID == fieldValue.FieldID).FirstOrDefault();
                
                if(template.FieldsLabels != null) {
                    // The template's label entry for this field holds JSON mapping lookup value
                    // IDs to further JSON strings of language-to-label maps; this outer map is
                    // decoded here.
                    ABFieldsLabel ABFieldLabels = template.FieldsLabels.Find(f => f.FieldID == fieldValue.FieldID);
                    if (ABFieldLabels != null && !string.IsNullOrEmpty(ABFieldLabels.ValuesLabels))
                    {
                        labels = JSONHelper.ToObject<Dictionary<string, string>>(ABFieldLabels.ValuesLabels);
                    }
                }
            }
            string result = GetLookupValue(fieldValue.Key, templateField, labels, userLang);
            return result;
        }

        /// <summary>
        /// Resolves each comma-separated ID in the key on its own and joins the non-empty labels
        /// with "," and no space. For example, "3,,5" resolves "3" and "5", and an ID with no label
        /// is left out of the result.
        /// </summary>
        private string ReplaceMultiLookupCustomFieldBookmark(FieldValue fieldValue, PrincipalItem principal = null, FullTemplate template = null)
        {
            SelraNia.Shared.Web.Common.Entities.Templates.Field templateField = null;
            Dictionary<string, string> labels = null;
            string userLang = principal != null ? principal.Lang : "he-IL";
            userLang = userLang == null ? "he_IL" : userLang.Replace("-", "_");
            if (template != null)
            {
                templateField = template.Fields.Where(f => f.FieldID == fieldValue.FieldID).FirstOrDefault();
                
                if(template.FieldsLabels != null) {
                    ABFieldsLabel ABFieldLabels = template.FieldsLabels.Find(f => f.FieldID == fieldValue.FieldID);
                    if (ABFieldLabels != null && !string.IsNullOrEmpty(ABFieldLabels.ValuesLabels))
                    {
                        labels = JSONHelper.ToObject<Dictionary<string, string>>(ABFieldLabels.ValuesLabels);
                    }
                }
            }
            var values = new List<string>();
            var key = fieldValue.Key;
            if (!string.IsNullOrEmpty(key))
            {
                var keys = key.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (var value in keys)
                {
                    var result = GetLookupValue(value, templateField, labels, userLang);
                    if (!string.IsNullOrEmpty(result))
                    {
                        values.Add(result);
                    }
                }
            }
            return string.Join(",", values);
        }

        /// <summary>
        /// Resolution order is fixed: first a per-language label from the template, then the lookup
        /// value text by numeric ID. A non-numeric ID with no label, or an ID with no match, gives
        /// an empty string.
        /// </summary>
        private string GetLookupValue(string lookupValueIDString, SelraNia.Shared.Web.Common.Entities.Templates.Field templateField, Dictionary<string, string> labels, string lang)
        {
            long lookupValueID;
            if (labels != null && labels.ContainsKey(lookupValueIDString))
            {
                // Each label entry is itself JSON mapping language codes to label text; an empty
                // label for the language falls through to the ID-based lookup.
                Dictionary<string, string> langLabels = JSONHelper.ToObject<Dictionary<string, string>>(labels[lookupValueIDString]);
                if (langLabels != null && langLabels.ContainsKey(lang) && !string.IsNullOrEmpty(langLabels[lang]))
                {
                    return langLabels[lang]; 
                }
            }     
            
            if (long.TryParse(lookupValueIDString, out lookupValueID))
            {
                // When the template field has a ListID of -1 or more, only its own LookupValues
                // are searched, and a miss there does not fall back to the global cache.
                if (templateField != null && templateField.ListID > -1)
                {
                    var lookupValue = templateField.LookupValues.Find(lv => lv.ID == lookupValueID);
                    if (lookupValue != null)
                    {
                        return lookupValue.Value;
                    }
                }
                else
                {
                    // With no template field, or a ListID below -1, the value is looked up in the
                    // global LookupValueCache by ID.
                    var lookupValue = LookupValueCache.GetLookupValue(lookupValueID);
                    if (lookupValue != null)
                    {
                        return lookupValue.Value;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Renders Key, or Value when Key is empty, with no further formatting.
        /// </summary>
        private string ReplaceTextCustomFieldBookmark(FieldValue fieldValue, PrincipalItem principal = null, FullTemplate template = null)
        {
            if (!string.IsNullOrEmpty(fieldValue.Key))
            {
                return fieldValue.Key;
            }
            return fieldValue.Value;
        }

        /// <summary>
        /// Reads the key as comma-separated user IDs and joins the names of users found in
        /// PrincipalCache with ", ". Non-numeric IDs and unknown users are skipped, and they add no
        /// separator.
        /// </summary>
        private string ReplaceUserCustomFieldBookmark(FieldValue fieldValue, PrincipalItem principal = null, FullTemplate template = null)
        {
            string newValue = string.Empty;
            string separator = string.Empty;
            string key = fieldValue.Key;
            if (!string.IsNullOrEmpty(key))
            {
                var keys = key.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (string value in keys)
                {
                    long userID;
                    if (long.TryParse(value, out userID))
                    {
                        Principal user = PrincipalCache.GetPrincipal(userID);
                        if (user != null)
                        {
                            newValue += separator + user.PrincipalName;
                            separator = ", ";
                        }
                    }
                }
            }
            return newValue;
        }
    }
}
