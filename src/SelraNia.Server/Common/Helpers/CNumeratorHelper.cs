/*
 * Fills the bookmarks held in a document's numerator custom fields. ReplaceDocNumeratorBookmarks
 * finds the template's numerator fields. For each matching custom field,
 * ReplaceFieldNumeratorBookmarks splits the stored value around the [NUMERATOR] token, runs
 * ReplaceBookmarkValues on the text before and after it, and writes the joined result back to the
 * row. ReplaceBookmarkValues resolves each bracketed name in one of four ways: from the date
 * dictionary, from a document ID, from the item dictionary of per-document lookups, or from a
 * numbered custom field of the document or its parent. One shared instance builds both
 * dictionaries once in its constructor.
 */
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SelraNia.Server.Common.Helpers
{
    /// <summary>
    /// Class that help us handle Numerator fields
    /// </summary>
    public class CNumeratorHelper : NumeratorHelperBase
    {
        /// <summary>
        /// Maps an upper-cased item name, which is the bookmark with its AB_ or ABP_ prefix
        /// removed, to a function that reads that value from a document data set. Every function
        /// here returns an empty string when given null. New keys must be upper case because the
        /// name is upper-cased before the lookup.
        /// </summary>
        private Dictionary<string, Func<CDocDataSet, string>> ReplaceItemBookmarkDic;

        /// <summary>
        /// Created on first access to Instance and reused after that.
        /// </summary>
        private static CNumeratorHelper m_Instance = null;
        /// <summary>
        /// Constructor
        /// </summary>
        private CNumeratorHelper()
        {
            // Both dictionaries must be filled before ReplaceBookmarkValues runs, because it reads
            // them without checking for null.
            InitDateBookmarkDic();
            InitDic();
        }

        /// <summary>
        /// Initalize ReplaceItemBookmark Dictionary
        /// </summary>
        private void InitDic()
        {
            this.ReplaceItemBookmarkDic = new Dictionary<string, Func<CDocDataSet, string>>()
            {
                { "SUBJECT", ReplaceSubjectBookmark },
                { "TO", ReplaceToBookmark },
                { "CC", ReplaceCCBookmark },
                { "DUEDATE", ReplaceDueDateBookmark },
                { "CREATIONDATE", ReplaceCreationDateBookmark },
                { "STARTDATE", ReplaceStartDateBookmark }
            };
        }

        /// <summary>
        /// Single ton implementation for this class
        /// </summary>
        public static CNumeratorHelper Instance
        {
            get
            {
                // The first call creates the helper, and every later call returns the same object,
                // so the dictionaries are built only once.
                if (m_Instance == null)
                {
                    m_Instance = new CNumeratorHelper();
                }

                return m_Instance;
            }
        }

        /// <summary>
        /// Replace Numerator Fields values
        /// </summary>
        /// <param name="parentDocDS">Can be null</param>
        public void ReplaceDocNumeratorBookmarks(ref CDocDataSet docDS, CDocDataSet parentDocDS, CTemplateDataset templateDS)
        {
            Log.GetLog().Debug($"Entering ReplaceDocNumeratorBookmarks, DocID: {docDS.PrimaryDoc.DocID.ToString()}, ParentDocID: {(parentDocDS != null ? parentDocDS.PrimaryDoc.DocID.ToString() : "null")}, TemplateID: {(templateDS != null ? templateDS.Template != null && templateDS.Template.Count > 0 ? templateDS.Template[0].TemplateID.ToString() : "0" : "0")}");
            // A null template gives an empty list, so no custom field is touched.
            List<long> numeratorFieldsIDList = templateDS != null ? templateDS.Fields.Where(f => f.IsNumerator).Select(f => f.FieldID).ToList() : new List<long>();
            Log.GetLog().Debug($"Numerator fields in Template: {string.Join(",", numeratorFieldsIDList.Select(i => i.ToString()).ToArray())}");
            if (numeratorFieldsIDList.Count > 0)
            {
                for (int i = 0; i < docDS.CustomFields.Count; i++)
                {
                    CDocDataSet.CustomFieldsRow customField = docDS.CustomFields[i];
                    // Only rows whose FieldID belongs to a numerator field of the template are
                    // rewritten, and each is changed in place inside docDS.
                    if (numeratorFieldsIDList.Contains(customField.FieldID))
                    {
                        ReplaceFieldNumeratorBookmarks(ref customField, docDS, parentDocDS);
                    }
                }
            }
            Log.GetLog().Debug("Exiting ReplaceDocNumeratorBookmarks");
        }

        /// <summary>
        /// Replaces the Bookmarks with the values
        /// </summary>
        /// <param name="parentDocDS">Can be null</param>
        public string ReplaceBookmarkValues(string expression, CDocDataSet docDS, CDocDataSet parentDocDS)
        {
            Log.GetLog().Debug($"Entering ReplaceBookmarkValues, expression: {expression ?? string.Empty}, DocID: {docDS.PrimaryDoc.DocID.ToString()}, ParentDocID: {(parentDocDS != null ? parentDocDS.PrimaryDoc.DocID.ToString() : "null")}");
            string retVal = string.Empty;
            if(!string.IsNullOrEmpty(expression))
            {
                // Brackets are removed, not kept. For example, "INV-[AB_DocID]/[AB_Subject]"
                // becomes "INV-", "AB_DocID", "/", "AB_Subject" and "", and the pieces are then
                // checked one by one. A piece is handled the same way whether or not it was
                // bracketed.
                List<string> bookmarks = expression.Split(new[] { "[", "]" }, StringSplitOptions.None).ToList();
                foreach(string bookmark in bookmarks)
                {
                    Log.GetLog().Debug($"Searching Bookmark for {bookmark}");
                    // Empty pieces, produced by brackets at the ends or side by side, add nothing.
                    if (!string.IsNullOrEmpty(bookmark))
                    {
                        // Date bookmarks take no document argument and are checked before the AB_
                        // and ABP_ forms, using the piece exactly as written.
                        if (this.ReplaceDateBookmarkDic.ContainsKey(bookmark))
                        {
                            retVal += this.ReplaceDateBookmarkDic[bookmark]();
                        }
                        else if (bookmark.ToUpper() == "AB_DOCID")
                        {
                            // A document without a positive ID keeps the bookmark text in the
                            // output instead of an empty value.
                            if (docDS.PrimaryDoc.DocID > 0)
                            {
                                retVal += ReplaceDocIDBookmark(docDS);
                            }
                            else
                            {
                                retVal += "[AB_DocID]";
                                // not found
                            }
                        }
                        else if (bookmark.ToUpper() == "ABP_DOCID")
                        {
                            // The parent ID is used only when a parent was passed and its ID is
                            // positive; otherwise the bookmark text is kept.
                            if (parentDocDS != null && parentDocDS.PrimaryDoc.DocID > 0)
                            {
                                retVal += ReplaceDocIDBookmark(parentDocDS);
                            }
                            else
                            {
                                retVal += "[ABP_DocID]";
                                // not found
                            }
                        }
                        else if (bookmark.ToUpper().StartsWith("AB_"))
                        {
                            Log.GetLog().Debug($"{bookmark} is an Item Bookmark");
                            string itemName = bookmark.ToUpper().Substring("AB_".Length);
                            // An item name that is neither a dictionary key nor a number adds
                            // nothing, so the bookmark disappears from the result.
                            if (this.ReplaceItemBookmarkDic.ContainsKey(itemName))
                            {
                                retVal += this.ReplaceItemBookmarkDic[itemName](docDS);
                            }
                            else
                            {
                                long customFieldID;
                                if (long.TryParse(itemName, out customFieldID))
                                {
                                    retVal += GetCustomFieldValue(docDS, customFieldID);
                                }
                            }
                        }
                        else if (bookmark.ToUpper().StartsWith("ABP_"))
                        {
                            Log.GetLog().Debug($"{bookmark} is a Parent Item Bookmark");
                            string itemName = bookmark.ToUpper().Substring("ABP_".Length);
                            if (this.ReplaceItemBookmarkDic.ContainsKey(itemName))
                            {
                                // parentDocDS may be null here; the item functions and
                                // GetCustomFieldValue then return an empty string.
                                retVal += this.ReplaceItemBookmarkDic[itemName](parentDocDS);
                            }
                            else
                            {
                                long customFieldID;
                                if (long.TryParse(itemName, out customFieldID))
                                {
                                    retVal += GetCustomFieldValue(parentDocDS, customFieldID);
                                }
                            }
                        }
                        else
                        {
                            Log.GetLog().Debug($"{bookmark} is not a Bookmark");
                            // Plain text is appended without its brackets, so "[Ref]" in the
                            // expression becomes "Ref".
                            retVal += bookmark;
                        }
                    }
                }
            }

            Log.GetLog().Debug($"Exiting ReplaceBookmarkValues, new expression is: {retVal}");
            return retVal;
        }

        /// <summary>
        /// Get value of CustomField
        /// </summary>
        private string GetCustomFieldValue(CDocDataSet docDS, long customFieldID)
        {
            Log.GetLog().Debug($"Entering GetCustomFieldValue, DocID: {(docDS != null ? docDS.PrimaryDoc.DocID.ToString() : "null")}, customFieldID: {customFieldID.ToString()}");
            string retVal = string.Empty;
            if(docDS != null && docDS.CustomFields != null)
            {
                // When the template does not use date-time values, date fields are cut to their
                // date part below.
                bool timeFlag = DashboardModal.Modal.UseDateTime(docDS.PrimaryDoc.CustomTemplateID);
                // Builds a DataTable filter such as "FieldID = 42" and uses the first matching
                // row.
                string filterExpression = $"{docDS.CustomFields.FieldIDColumn.ColumnName} = {customFieldID.ToString()}";
                CDocDataSet.CustomFieldsRow[] filteredCustomFields = (CDocDataSet.CustomFieldsRow[])docDS.CustomFields.Select(filterExpression);
                if(filteredCustomFields != null && filteredCustomFields.Length > 0)
                {
                    // Any exception while reading the row gives an empty value instead of failing
                    // the whole replacement.
                    try
                    {
                        retVal = filteredCustomFields[0].FieldDisplayString;
                        // Keeps only the text before the first space, for example "X 10:00"
                        // becomes "X".
                        if (filteredCustomFields[0].FieldDataType == (int)eTemplateFieldDataType.Date && (!timeFlag))
                        {
                            retVal = filteredCustomFields[0].FieldDisplayString.Split(' ')[0];
                        }
                    }
                    catch (Exception) { retVal = string.Empty; }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Replace Numerator Fields values
        /// </summary>
        /// <param name="parentDocDS">Can be null</param>
        private void ReplaceFieldNumeratorBookmarks(ref CDocDataSet.CustomFieldsRow customField, CDocDataSet docDS, CDocDataSet parentDocDS)
        {
            Log.GetLog().Debug($"Entering ReplaceFieldNumeratorBookmarks, DocID: {docDS.PrimaryDoc.DocID.ToString()}, ParentDocID: {(parentDocDS != null ? parentDocDS.PrimaryDoc.DocID.ToString() : "null")}, customFieldID: {customField.FieldID.ToString()}");
            // Rows that are not of the Numerator data type are left unchanged, even if the
            // template marks them as numerator fields.
            if (customField.FieldDataType == (int)eTemplateFieldDataType.Numerator)
            {
                string prefix, suffix, numeratorString;
                string originalCustomFieldValue = customField.StringValue;
                // The [NUMERATOR] token itself is not replaced here; it is kept as literal text
                // between the processed prefix and suffix.
                SplitValue(customField.StringValue, out prefix, out suffix, out numeratorString);
                prefix = ReplaceBookmarkValues(prefix, docDS, parentDocDS);
                suffix = ReplaceBookmarkValues(suffix, docDS, parentDocDS);
                
                // For example, "INV-[AB_DocID]-[NUMERATOR]" with DocID 7 becomes
                // "INV-7-[NUMERATOR]".
                customField.StringValue = prefix + numeratorString + suffix;
                Log.GetLog().Debug($"customField {customField.FieldID}, value was replaced from '{originalCustomFieldValue}' to '{customField.StringValue}'");
            }
            Log.GetLog().Debug($"Exiting ReplaceFieldNumeratorBookmarks");
        }

        /// <summary>
        /// Splits the value into prefix, suffix and the [NUMERATOR] as is
        /// </summary>
        private void SplitValue(string value, out string prefix, out string suffix, out string numeratorString)
        {
            Log.GetLog().Debug($"Entering SplitValue, value: {value}");
            prefix = string.Empty;
            suffix = string.Empty;
            numeratorString = string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                // numeratorString stays empty when the token is absent, so the whole value becomes
                // the prefix and the suffix stays empty.
                if (value.IndexOf("[NUMERATOR]") > -1)
                {// this is the condition to return the [NUMERATOR] string
                    numeratorString = "[NUMERATOR]";
                }

                // Only the first two pieces are used. For "A[NUMERATOR]B[NUMERATOR]C" the prefix
                // is "A", the suffix is "B", and "C" is dropped.
                List<string> splitValue = value.Split(new[] { "[NUMERATOR]" }, StringSplitOptions.None).ToList();
                if (splitValue.Count > 0)
                {
                    prefix = splitValue[0];
                }
                if (splitValue.Count > 1)
                {
                    suffix = splitValue[1];
                }
            }

            Log.GetLog().Debug($"Exiting SplitValue, prefix: {prefix}, suffix: {suffix}");
        }

        /// <summary>
        /// Returns Document Subject
        /// </summary>
        private string ReplaceSubjectBookmark(CDocDataSet docDS)
        {
            Log.GetLog().Debug("Replacing bookmark to Subject");
            string retVal = string.Empty;
            if(docDS != null && docDS.PrimaryDoc != null)
            {
                retVal = docDS.PrimaryDoc.Subject;
            }

            return retVal;
        }

        /// <summary>
        /// Returns Document Recipients
        /// </summary>
        private string ReplaceToBookmark(CDocDataSet docDS)
        {
            Log.GetLog().Debug("Replacing bookmark to Recipients");
            string retVal = string.Empty;
            string deli = string.Empty;
            if (docDS != null)
            {
                // Joins the names of the TO recipients with ", "; no recipients gives an empty
                // string.
                foreach (var item in docDS.GetTOUsersRows())
                {
                    retVal += (deli + item.PrincipalName);
                    deli = ", ";
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns Document CC Viewers
        /// </summary>
        private string ReplaceCCBookmark(CDocDataSet docDS)
        {
            Log.GetLog().Debug("Replacing bookmark to Viewers");
            string retVal = string.Empty;
            string deli = string.Empty;
            if (docDS != null)
            {
                // Joins the names of the CC users with ", " in the same way as the TO list.
                foreach (var item in docDS.GetCCUsersRows())
                {
                    retVal += (deli + item.PrincipalName);
                    deli = ", ";
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns Document ID
        /// </summary>
        private string ReplaceDocIDBookmark(CDocDataSet docDS)
        {
            Log.GetLog().Debug("Replacing bookmark to DocID");
            string retVal = string.Empty;
            if (docDS != null && docDS.PrimaryDoc != null)
            {
                retVal = docDS.PrimaryDoc.DocID.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// Returns Document Due Date
        /// </summary>
        private string ReplaceDueDateBookmark(CDocDataSet docDS)
        {
            Log.GetLog().Debug("Replacing bookmark to DueDate");
            string retVal = string.Empty;
            // A due date is produced only for Task documents whose date is set; DateTime.MinValue
            // counts as unset.
            if (docDS != null && docDS.PrimaryDoc != null && docDS.PrimaryDoc.DocType == (int)EDocType.Task && docDS.PrimaryDoc.DueDate != DateTime.MinValue)
            {
                bool isTZ = DashboardModal.Modal.UseDateTime(docDS.PrimaryDoc.CustomTemplateID);
                var creator = DashboardModal.Modal.GetPrincipal(docDS.PrimaryDoc.FromUser);
                // The creator's DateFormat is split at spaces. If it is "dd/MM/yyyy HH:mm", the
                // template's time flag gives "HH:mm dd/MM/yyyy"; without the flag, or with a
                // single part, only "dd/MM/yyyy" is used.
                var customTemplateFormat = creator.DateFormat.Split(new[] { " " }, StringSplitOptions.None);
                var dueDate = docDS.PrimaryDoc.DueDate;
                retVal = dueDate.ToString(isTZ && customTemplateFormat.Length > 1 ? customTemplateFormat[1] + " " + customTemplateFormat[0] : customTemplateFormat[0]);
            }

            return retVal;
        }

        /// <summary>
        /// Returns Document Creation Date
        /// </summary>
        private string ReplaceCreationDateBookmark(CDocDataSet docDS)
        {
            Log.GetLog().Debug("Replacing bookmark to Creation Date");
            string retVal = string.Empty;
            // Unlike the due and start dates, the creation date is produced for every document
            // type and is not checked against DateTime.MinValue.
            if (docDS != null && docDS.PrimaryDoc != null)
            {
                bool isTZ = DashboardModal.Modal.UseDateTime(docDS.PrimaryDoc.CustomTemplateID);
                var creator = DashboardModal.Modal.GetPrincipal(docDS.PrimaryDoc.FromUser);
                var customTemplateFormat = creator.DateFormat.Split(new[] { " " }, StringSplitOptions.None);
                var creationDate = docDS.PrimaryDoc.CreatedOn;
                retVal = creationDate.ToString(isTZ && customTemplateFormat.Length > 1 ? customTemplateFormat[1] + " " + customTemplateFormat[0] : customTemplateFormat[0]);
            }

            return retVal;
        }

        /// <summary>
        /// Returns Document Start Date
        /// </summary>
        private string ReplaceStartDateBookmark(CDocDataSet docDS)
        {
            Log.GetLog().Debug("Replacing bookmark to StartDate");
            string retVal = string.Empty;
            // Follows the same Task-only and unset-date rules as the due date, and uses the same
            // creator-based format.
            if (docDS != null && docDS.PrimaryDoc != null && docDS.PrimaryDoc.DocType == (int)EDocType.Task && docDS.PrimaryDoc.StartDate != DateTime.MinValue)
            {
                bool isTZ = DashboardModal.Modal.UseDateTime(docDS.PrimaryDoc.CustomTemplateID);
                var creator = DashboardModal.Modal.GetPrincipal(docDS.PrimaryDoc.FromUser);
                var customTemplateFormat = creator.DateFormat.Split(new[] { " " }, StringSplitOptions.None);
                var startDate = docDS.PrimaryDoc.StartDate;
                retVal = startDate.ToString(isTZ && customTemplateFormat.Length > 1 ? customTemplateFormat[1] + " " + customTemplateFormat[0] : customTemplateFormat[0]);
            }

            return retVal;
        }
    }
}
