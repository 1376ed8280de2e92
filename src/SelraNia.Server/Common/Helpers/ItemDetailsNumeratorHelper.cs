/*
 * Rewrites the text values of template "numerator" custom fields by expanding bracketed bookmarks
 * around a literal [NUMERATOR] marker, leaving that marker in place. ReplaceDocNumeratorBookmarks
 * finds the template's numerator field IDs and passes each matching String field to
 * ReplaceFieldNumeratorBookmarks. That method splits the value at the marker and sends the prefix
 * and the suffix through ReplaceBookmarkValues. ReplaceBookmarkValues resolves each bookmark
 * through one of three lookup tables: the inherited date table, the item table keyed by names such
 * as SUBJECT, or the custom-field table keyed by field data type. One lazily created instance
 * holds these tables and serves all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Entities;
using Field = SelraNia.Common.Entities.Field;
using LookupValue = SelraNia.Common.Entities.LookupValue;

namespace SelraNia.Server.Common.Helpers
{
    public class ItemDetailsNumeratorHelper: NumeratorHelperBase
    {
        /// <summary>
        /// Maps the upper-cased bookmark name after the "AB_" prefix to a formatter that reads the
        /// task itself. Keys are matched after ToUpper, so they must stay upper case.
        /// </summary>
        private Dictionary<string, Func<TaskDetails, string>> ReplaceItemBookmarkDic;
        /// <summary>
        /// Chooses how a referenced custom field's value becomes text, keyed by the field's data
        /// type. Data types without an entry resolve to an empty string in GetCustomFieldValue.
        /// </summary>
        private Dictionary<FieldDataTypeEnum, Func<CustomFieldStruct, PrincipalItem, string>> ReplaceCustomFieldBookmarkDic;
        
        /// <summary>
        /// Holds the single instance, created on first access to Instance and reused afterwards.
        /// </summary>
        private static ItemDetailsNumeratorHelper m_Instance = null;

        /// <summary>
        /// The constructor is private so instances come only from Instance. Both initializers run
        /// here, so every table is filled before any replacement can use it.
        /// </summary>
        private ItemDetailsNumeratorHelper()
        {
            InitDateBookmarkDic();
            InitDic();
        }

        /// <summary>
        /// Add throws on a duplicate key, so each bookmark name and each data type may be
        /// registered only once.
        /// </summary>
        private void InitDic()
        {
            ReplaceItemBookmarkDic = new Dictionary<string, Func<TaskDetails, string>>();
            ReplaceItemBookmarkDic.Add("SUBJECT", new Func<TaskDetails, string>(ReplaceSubjectBookmark));
            ReplaceItemBookmarkDic.Add("TO", new Func<TaskDetails, string>(ReplaceToBookmark));
            ReplaceItemBookmarkDic.Add("CC", new Func<TaskDetails, string>(ReplaceCCBookmark));
            ReplaceItemBookmarkDic.Add("DUEDATE", new Func<TaskDetails, string>(ReplaceDueDateBookmark));
            ReplaceItemBookmarkDic.Add("CREATIONDATE", new Func<TaskDetails, string>(ReplaceCreationDateBookmark));
            ReplaceItemBookmarkDic.Add("STARTDATE", new Func<TaskDetails, string>(ReplaceStartDateBookmark));

            ReplaceCustomFieldBookmarkDic = new Dictionary<FieldDataTypeEnum, Func<CustomFieldStruct, PrincipalItem, string>>();
            ReplaceCustomFieldBookmarkDic.Add(FieldDataTypeEnum.Bool, new Func<CustomFieldStruct, PrincipalItem, string>(ReplaceBoolCustomFieldBookmark));
            ReplaceCustomFieldBookmarkDic.Add(FieldDataTypeEnum.Date, new Func<CustomFieldStruct, PrincipalItem, string>(ReplaceDateCustomFieldBookmark));
            ReplaceCustomFieldBookmarkDic.Add(FieldDataTypeEnum.Float, new Func<CustomFieldStruct, PrincipalItem, string>(ReplaceFloatCustomFieldBookmark));
            ReplaceCustomFieldBookmarkDic.Add(FieldDataTypeEnum.String, new Func<CustomFieldStruct, PrincipalItem, string>(ReplaceTextCustomFieldBookmark));
            ReplaceCustomFieldBookmarkDic.Add(FieldDataTypeEnum.Lookup, new Func<CustomFieldStruct, PrincipalItem, string>(ReplaceLookupCustomFieldBookmark));
            ReplaceCustomFieldBookmarkDic.Add(FieldDataTypeEnum.MultiLookup, new Func<CustomFieldStruct, PrincipalItem, string>(ReplaceMultiLookupCustomFieldBookmark));
            ReplaceCustomFieldBookmarkDic.Add(FieldDataTypeEnum.Users, new Func<CustomFieldStruct, PrincipalItem, string>(ReplaceUserCustomFieldBookmark));
        }

        /// <summary>
        /// Creates the helper on the first read and returns that same object on every later read.
        /// </summary>
        public static ItemDetailsNumeratorHelper Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new ItemDetailsNumeratorHelper();
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// The lists are changed in place: each numerator entry in customFieldList is replaced by
        /// its rewritten copy. If the template is not found, or it has no numerator fields, nothing
        /// changes.
        /// </summary>
        public void ReplaceDocNumeratorBookmarks(ref TaskDetails taskDetails, ref List<CustomFieldStruct> customFieldList, long templateID)
        {
            Log.GetLog().Debug(String.Format("Entering ReplaceDocNumeratorBookmarks, TemplateID: {0}", templateID.ToString()));

            
            var template = TemplateModal.Modal.GetTemplate(taskDetails.From, templateID, false);
            List<long> numericNumeratorFields = template != null ? template.Fields.Where(f => f.IsNumerator == true).Select(f => f.FieldID).ToList() : new List<long>();           

            Log.GetLog().Debug(String.Format("Numerator fields in Template: {0}", String.Join(",", numericNumeratorFields.Select(i => i.ToString()).ToArray())));

            if (numericNumeratorFields.Count > 0)
            {
                // Fields are handled in list order, and each rewritten value is stored back before
                // the next field is handled. So when a bookmark such as [AB_<id>] points at
                // another numerator field, it sees that field's rewritten value only if that field
                // comes earlier in the list.
                for (int i = 0; i < customFieldList.Count; i++)
                {
                    CustomFieldStruct fieldValue = customFieldList[i];

                    if (numericNumeratorFields.Contains(fieldValue.FieldID))
                    {
                        ReplaceFieldNumeratorBookmarks(ref fieldValue, taskDetails, customFieldList);
                        // Writing the modified local back into the list is what stores the result.
                        // The ref call alone only updates the local variable.
                        customFieldList[i] = fieldValue;
                    }
                }
            }

            Log.GetLog().Debug("Exiting ReplaceDocNumeratorBookmarks");
        }

        /// <summary>
        /// Uses the first list entry with a matching FieldID and dispatches on the field's DataType
        /// taken from FieldCache. When the list is empty, has no match or the type has no
        /// formatter, it returns an empty string. The sender's principal is fetched on every call,
        /// but only the date formatter uses it.
        /// </summary>
        private string GetCustomFieldValue(TaskDetails taskDetails, List<CustomFieldStruct> customFieldList, long customFieldID)
        {
            Log.GetLog().Debug(String.Format("Entering GetCustomFieldValue, customFieldID: {0}", customFieldID.ToString()));
            
            string res = String.Empty;

            if (customFieldList != null && customFieldList.Count > 0)
            {
                var fieldValues = customFieldList.Where(f => f.FieldID == customFieldID).ToList();
                if (fieldValues.Count > 0)
                {
                    CustomFieldStruct fieldValue = fieldValues[0];

                    Field field = FieldCache.GetField(customFieldID);

                    PrincipalItem principal = DashboardModal.Modal.GetPrincipal(taskDetails.From, false, false);

                    if (ReplaceCustomFieldBookmarkDic.ContainsKey(field.DataType))
                    {
                        res = ReplaceCustomFieldBookmarkDic[field.DataType].Invoke(fieldValue, principal);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Only String fields are rewritten; fields of any other type keep their value untouched.
        /// For example, with subject "Report", the value "[AB_SUBJECT]-[NUMERATOR]" becomes
        /// "Report-[NUMERATOR]". Without a marker, the whole value is treated as prefix, so the
        /// result is just the expanded text.
        /// </summary>
        private void ReplaceFieldNumeratorBookmarks(ref CustomFieldStruct customField, TaskDetails taskDetails, List<CustomFieldStruct> customFieldList)
        {
            Log.GetLog().Debug(String.Format("Entering ReplaceFieldNumeratorBookmarks, customFieldID: {0}", customField.FieldID));
            
            Field field = FieldCache.GetField(customField.FieldID);

            if (field.DataType == FieldDataTypeEnum.String)
            {
                string prefix, suffix, numeratorString;
                string customeFieldValue = customField.StringValue;

                // The marker itself is never expanded here. It is carried through unchanged so
                // that a later numbering step can find it.
                SplitValue(customField.StringValue, out prefix, out suffix, out numeratorString);

                //keep only prefix and suffix with replaced bookmarks
                prefix = ReplaceBookmarkValues(prefix, taskDetails, customFieldList);
                suffix = ReplaceBookmarkValues(suffix, taskDetails, customFieldList);

                customField.StringValue = prefix + numeratorString + suffix;

                Log.GetLog().Debug(String.Format("customField {0}, value was replaced from '{1}' to '{2}'", customField.FieldID.ToString(), customeFieldValue, customField.StringValue));
            }

            Log.GetLog().Debug("Exiting ReplaceFieldNumeratorBookmarks");
        }

        /// <summary>
        /// Only the first two pieces of the split are used. For "A[NUMERATOR]B[NUMERATOR]C", prefix
        /// is "A" and suffix is "B", and the text "C" after the second marker is dropped.
        /// numeratorString is "[NUMERATOR]" when the marker occurs at all and empty otherwise. A
        /// null or empty value leaves all three outputs empty.
        /// </summary>
        private void SplitValue(string value, out string prefix, out string suffix, out string numeratorString)
        {
            Log.GetLog().Debug(String.Format("Entering SplitValue, value: {0}", value));

            prefix = String.Empty;
            suffix = String.Empty;
            numeratorString = String.Empty;


            if (!String.IsNullOrEmpty(value))
            {
                if (value.IndexOf("[NUMERATOR]") > -1)
                {
                    numeratorString = "[NUMERATOR]";
                }

                var splitedValues = value.Split(new string[] { "[NUMERATOR]" }, StringSplitOptions.None).ToList();

                if (splitedValues.Count > 0)
                {
                    prefix = splitedValues[0];
                }

                if (splitedValues.Count > 1)
                {
                    suffix = splitedValues[1];
                }
            }

            Log.GetLog().Debug(String.Format("Exiting SplitValue, prefix: {0}, suffix: {1}", prefix, suffix));
        }

        /// <summary>
        /// Rebuilds the expression piece by piece. Splitting on both brackets turns
        /// "INV-[AB_SUBJECT]-x" into "INV-", "AB_SUBJECT" and "-x". Each piece is then either
        /// replaced as a bookmark or copied as literal text, and the bracket characters themselves
        /// never reach the output.
        /// </summary>
        private string ReplaceBookmarkValues(string expression, TaskDetails taskDetails, List<CustomFieldStruct> customFieldList)
        {
            Log.GetLog().Debug(String.Format("Entering ReplaceBookmarkValues, expression: {0}", expression ?? string.Empty));

            string newExpression = String.Empty;


            if (!String.IsNullOrEmpty(expression))
            {
                // Because splitting ignores pairing, any text between brackets is tried as a
                // bookmark. An unknown name without a known prefix is copied back without its
                // brackets, so "[X]" becomes "X".
                var bookmarks = expression.Split(new string[] { "[", "]" }, StringSplitOptions.None).ToList();

                foreach (string itemBookmark in bookmarks)
                {
                    Log.GetLog().Debug(String.Format("Searching Bookmark for {0}", itemBookmark));

                    if (!String.IsNullOrEmpty(itemBookmark))
                    {
                        // The date table is checked first, using the piece exactly as written with
                        // its original case. A piece that matches a date key is never tried as an
                        // item bookmark.
                        if (ReplaceDateBookmarkDic.ContainsKey(itemBookmark))
                        {
                            newExpression += ReplaceDateBookmarkDic[itemBookmark].Invoke();
                        }
                        else if (itemBookmark.ToUpper() == "AB_DOCID")
                        {
                            //DO NOT replace this bookmark
                            newExpression += "[AB_DocID]";
                        }
                        else if (itemBookmark.ToUpper() == "ABP_DOCID")
                        {
                            //DO NOT replace this bookmark
                            newExpression += "[ABP_DocID]";
                        }
                        else if (itemBookmark.ToUpper().StartsWith("AB_"))
                        {
                            Log.GetLog().Debug(String.Format("{0} is an Item Bookmark", itemBookmark));

                            // The prefix is stripped after upper-casing, so "ab_subject" and
                            // "AB_Subject" both look up "SUBJECT".
                            string bookmarkKey = itemBookmark.ToUpper().Substring("AB_".Length);

                            if (ReplaceItemBookmarkDic.ContainsKey(bookmarkKey))
                            {
                                newExpression += ReplaceItemBookmarkDic[bookmarkKey].Invoke(taskDetails);
                            }                            
                            else
                            {
                                long customFieldID;
                                // A name that is neither a known item bookmark nor a whole number,
                                // such as "AB_FOO", adds nothing to the output. A numeric name
                                // such as "AB_42" is read as a custom field ID.
                                if (long.TryParse(bookmarkKey, out customFieldID))
                                {
                                    newExpression += GetCustomFieldValue(taskDetails, customFieldList, customFieldID);
                                }
                            }
                        }
                        else if(itemBookmark.ToUpper().StartsWith("ABP_"))
                        {
                            //we don't have implementation  for this case
                        }
                        else
                        {
                            Log.GetLog().Debug(String.Format("{0} is not a Bookmark", itemBookmark));

                            newExpression += itemBookmark;
                        }
                    }
                }
            }

            Log.GetLog().Debug(String.Format("Exiting ReplaceBookmarkValues, new expression is: {0}", newExpression));

            return newExpression;
        }

        private string ReplaceSubjectBookmark(TaskDetails taskDetails)
        {
            Log.GetLog().Debug("Replacing bookmark to Subject");

            string res = string.Empty;
            res = taskDetails.Subject;

            return res;
        }

        private string ReplaceToBookmark(TaskDetails taskDetails)
        {
            Log.GetLog().Debug("Replacing bookmark to Recipients");

            string res = string.Empty;
            string separator = string.Empty;
            // The separator starts empty and becomes ", " after the first name, giving "Ann, Bob"
            // with no leading comma. Each recipient ID must resolve in PrincipalCache, because
            // PrincipalName is read directly from the result.
            foreach (long toRecipient in taskDetails.ToRecipients)
            {
                Principal user = PrincipalCache.GetPrincipal(toRecipient);

                res += separator + user.PrincipalName;
                separator = ", ";
            }

            return res;
        }

        private string ReplaceCCBookmark(TaskDetails taskDetails)
        {
            Log.GetLog().Debug("Replacing bookmark to Viewers");

            string res = string.Empty;
            string separator = string.Empty;
            // Builds the same comma-joined list of names as the TO bookmark, but from the CC
            // recipients.
            foreach (long ccRecipient in taskDetails.CcRecipients)
            {
                Principal user = PrincipalCache.GetPrincipal(ccRecipient);

                res += separator + user.PrincipalName;
                separator = ", ";
            }

            return res;
        }

        private string ReplaceDocIDBookmark(TaskDetails taskDetails)
        {
            Log.GetLog().Debug("Replacing bookmark to DocID");

            string res = string.Empty;
            res = "-1";

            return res;
        }

        private string ReplaceDueDateBookmark(TaskDetails taskDetails)
        {
            Log.GetLog().Debug("Replacing bookmark to DueDate");

            string res = string.Empty;

            // DateTime.MinValue is treated as "no due date" and yields an empty string.
            if (taskDetails.DatePlannedComplete != DateTime.MinValue)
            {
                // Whether time is shown depends on the task's template. The format comes from the
                // sender's DateFormat, split on spaces. With time enabled and a format "dd/MM/yyyy
                // HH:mm", the parts are swapped, giving "HH:mm dd/MM/yyyy". Otherwise only the
                // first part, "dd/MM/yyyy", is used.
                bool useTime = DashboardModal.Modal.UseDateTime(taskDetails.TemplateID, null);
                PrincipalItem principal = DashboardModal.Modal.GetPrincipal(taskDetails.From, false, false);
                string[] dateFormatParts = principal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);

                res = taskDetails.DatePlannedComplete.ToString(useTime && dateFormatParts.Length > 1 ? dateFormatParts[1] + " " + dateFormatParts[0] : dateFormatParts[0]);
            }

            return res;
        }

        private string ReplaceCreationDateBookmark(TaskDetails taskDetails)
        {
            Log.GetLog().Debug("Replacing bookmark to Creation Date");

            string res = string.Empty;
            bool useTime = DashboardModal.Modal.UseDateTime(taskDetails.TemplateID, null);
            PrincipalItem principal = DashboardModal.Modal.GetPrincipal(taskDetails.From, false, false);
            string[] dateFormatParts = principal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);
            // The local clock at the moment of replacement is used here, not any date stored on
            // the task.
            DateTime currentDate = DateTime.Now;

            res = currentDate.ToString(useTime && dateFormatParts.Length > 1 ? dateFormatParts[1] + " " + dateFormatParts[0] : dateFormatParts[0]);
            
            return res;
        }

        private string ReplaceStartDateBookmark(TaskDetails taskDetails)
        {
            Log.GetLog().Debug("Replacing bookmark to StartDate");

            string res = string.Empty;

            // Like the due date, an unset start date (MinValue) produces an empty string.
            // Otherwise it is formatted with the same template-dependent format swap.
            if (taskDetails.DateStart != DateTime.MinValue)
            {
                bool useTime = DashboardModal.Modal.UseDateTime(taskDetails.TemplateID, null);
                PrincipalItem principal = DashboardModal.Modal.GetPrincipal(taskDetails.From, false, false);
                string[] dateFormatParts = principal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);

                res = taskDetails.DateStart.ToString(useTime && dateFormatParts.Length > 1 ? dateFormatParts[1] + " " + dateFormatParts[0] : dateFormatParts[0]);
            }

            return res;
        }


        private string ReplaceBoolCustomFieldBookmark(CustomFieldStruct fieldValue, PrincipalItem principal = null)
        {
            string res = string.Empty;
            
            // Only an IntValue of exactly 1 maps to the YesNo1 resource text. Every other value,
            // including 0 and negative numbers, maps to YesNo0.
            res = fieldValue.IntValue == 1 ? Common.Resources.Strings.YesNo1 : Common.Resources.Strings.YesNo0;

            return res;
        }

        private string ReplaceDateCustomFieldBookmark(CustomFieldStruct fieldValue, PrincipalItem principal = null)
        {
            string res = string.Empty;

            // A date field needs the principal for its format, so it yields empty when the
            // principal is null or the date is MinValue. Unlike the task date bookmarks, whether
            // time is shown here comes from the global server setting "UseDateTime" rather than
            // from the template.
            if (principal != null && fieldValue.DateValue != DateTime.MinValue)
            {
                bool useTime = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseDateTime");
                string[] dateFormatParts = principal.DateFormat.Split(new string[] { " " }, StringSplitOptions.None);
                res = fieldValue.DateValue.ToString(useTime && dateFormatParts.Length > 1 ? dateFormatParts[1] + " " + dateFormatParts[0] : dateFormatParts[0]);
            }

            return res;
        }

        private string ReplaceFloatCustomFieldBookmark(CustomFieldStruct fieldValue, PrincipalItem principal = null)
        {
            // Formats with the default ToString of the float type, so the result follows the
            // current thread culture, for example "3.5" or "3,5".
            return fieldValue.FloatValue.ToString();
        }
        
        private string ReplaceLookupCustomFieldBookmark(CustomFieldStruct fieldValue, PrincipalItem principal = null)
        {
            string res = string.Empty;
            long intValue = fieldValue.IntValue;
            // A zero or negative ID means no selection and gives an empty string. So does an ID
            // that the cache does not resolve.
            if (intValue > 0)
            {
                LookupValue value = LookupValueCache.GetLookupValue(intValue);
                if (value != null)
                {
                    res = value.Value;
                }
            }
            return res;
        }

        private string ReplaceMultiLookupCustomFieldBookmark(CustomFieldStruct fieldValue, PrincipalItem principal = null)
        {
            string res = string.Empty;
            string separator = string.Empty;

            // StringValue holds comma-separated lookup value IDs, and each one is resolved through
            // LookupValueCache. Empty entries are removed, and pieces that are not numbers or not
            // found are skipped. So "3,,x,5" yields the values of 3 and 5 joined by ", ".
            string principalIDs = fieldValue.StringValue;
            if (!string.IsNullOrEmpty(principalIDs))
            {
                foreach (string sPrincipalID in principalIDs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList())
                {
                    long principalID;
                    if (long.TryParse(sPrincipalID, out principalID))
                    {
                        LookupValue value = LookupValueCache.GetLookupValue(principalID);
                        if (value != null)
                        {
                            res += separator + value.Value;
                            separator = ", ";
                        }
                    }
                }
            }

            return res;
        }

        private string ReplaceTextCustomFieldBookmark(CustomFieldStruct fieldValue, PrincipalItem principal = null)
        {
            return fieldValue.StringValue;
        }

        private string ReplaceUserCustomFieldBookmark(CustomFieldStruct fieldValue, PrincipalItem principal = null)
        {
            string res = string.Empty;
            string separator = string.Empty;

            // StringValue holds comma-separated principal IDs. Pieces that are not numbers, or
            // that PrincipalCache does not resolve, are skipped, and the remaining names are
            // joined with ", ".
            string principalIDs = fieldValue.StringValue;
            if (!string.IsNullOrEmpty(principalIDs))
            {
                foreach (string sPrincipalID in principalIDs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList())
                {
                    long principalID;
                    if (long.TryParse(sPrincipalID, out principalID))
                    {
                        Principal principal2 = PrincipalCache.GetPrincipal(principalID);
                        if (principal2 != null)
                        {
                            res += separator + principal2.PrincipalName;
                            separator = ", ";
                        }
                    }
                }
            }

            return res;
        }
    }
}
