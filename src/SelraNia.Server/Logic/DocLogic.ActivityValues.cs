/*
 * Turns custom-field and system-field edits on a document into activity-log entries and SQL update
 * text, and answers a few questions about document state. FillActivityArrays and
 * GetUpdateToSystemFieldsSQLByString share one calling pattern: the caller passes three ArrayLists
 * (captions, old values, new values), and each method appends to them together so that one index
 * describes one changed field. The lookup helpers turn stored lookup IDs into display text, first
 * from a freshly returned template field and otherwise from FieldCache. IsChangeElaborate and
 * IsConcurrentPublish read single properties, and GetUpdateReadOnlySystemCustomFields passes
 * department-field entries on to UpdateDepartmentFieldCustomField.
 */
#region using
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using NetSqlAzMan;
using SelraNia.Common.API;
using SelraNia.Common.Entities;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using LookupValue = SelraNia.Shared.Web.Common.Entities.Templates.LookupValue;
#endregion

namespace SelraNia.Server.Logic {
    public partial class DocLogic : StandAloneLogic, IDocLogic {
        /// <summary>
        /// Returns true when the Elaborate text inside two ParsedFieldValueProperties JSON strings
        /// differs. A null or empty JSON string, a parse failure, a null parsed object or an
        /// Elaborate that is whitespace only all count as "". For example, an old value of null and
        /// a new Elaborate of "  " both become "", so the result is false.
        /// </summary>
        private bool IsChangeElaborate(string newPropertiesJSON, string oldPropertiesJSON) {
            string oldElaborate = "";
            string newElaborate = "";

            if (!string.IsNullOrEmpty(newPropertiesJSON)) {
                try {
                    ParsedFieldValueProperties newPropertiesObj = JSONHelper.ToObject<ParsedFieldValueProperties>(newPropertiesJSON);
                    if (newPropertiesObj != null) {
                        if (!string.IsNullOrWhiteSpace(newPropertiesObj.Elaborate)) {
                            newElaborate = newPropertiesObj.Elaborate;
                        }
                    }
                } catch (Exception ex) {
                    // A parse failure is logged at debug level only and is not rethrown, so bad
                    // JSON reads the same as having no Elaborate.
                    Log.GetLog().Debug("Error parsing ParsedFieldValueProperties from json: " + newPropertiesJSON, ex);
                    newElaborate = "";
                }
            }

            if (!string.IsNullOrEmpty(oldPropertiesJSON)) {
                try {
                    ParsedFieldValueProperties oldPropertiesObj = JSONHelper.ToObject<ParsedFieldValueProperties>(oldPropertiesJSON);
                    if (oldPropertiesObj != null) {
                        if (!string.IsNullOrWhiteSpace(oldPropertiesObj.Elaborate)) {
                            oldElaborate = oldPropertiesObj.Elaborate;
                        }
                    }
                } catch (Exception ex) {
                    Log.GetLog().Debug("Error parsing ParsedFieldValueProperties from json: " + oldPropertiesJSON, ex);
                    oldElaborate = "";
                }
            }

            // Ordinal string comparison: a change in case or in inner spacing counts as a change.
            return oldElaborate != newElaborate;
        }

        /// <summary>
        /// Gives the display text of one lookup ID. When the template field from the server has a
        /// ListID above zero, its own LookupValues list is searched by ID, and an ID that is not
        /// found gives "". Otherwise the field is loaded from FieldCache by fieldID and
        /// DocHelper.TranslateLookupValue does the translation.
        /// </summary>
        public static string GetLookupValuesForActivity(SelraNia.Shared.Web.Common.Entities.Templates.Field lookupFieldFromServer, long fieldID, long intValue) {
            string output = "";
            if (lookupFieldFromServer != null && lookupFieldFromServer.ListID > 0) {
                // We now use the returned lookupFieldFromServer for everything.
                // It will include any new values.

                LookupValue lv = lookupFieldFromServer.LookupValues.Find(lfv => lfv.ID == intValue);
                if (lv != null) {
                    output = lv.Value;
                }
            } else {
                output = DocHelper.TranslateLookupValue(FieldCache.GetField(fieldID), intValue);
            }
            return output;
        }

        /// <summary>
        /// The multi-value form of GetLookupValuesForActivity: stringValue is a CSV of lookup IDs.
        /// A null or empty stringValue returns "" before any lookup is done.
        /// </summary>
        public static string GetMultiLookupValuesForActivity(SelraNia.Shared.Web.Common.Entities.Templates.Field multiLookupFieldFromServer, long fieldID, string stringValue) {
            string output = "";

            if (string.IsNullOrEmpty(stringValue)) {
                return output;
            }

            if (multiLookupFieldFromServer != null && multiLookupFieldFromServer.ListID > 0) {
                // We now use the returned lookupFieldFromServer for everything.
                // It will include any new values.

                long[] splitValues = CustomFieldHelper.ParseCSVString(stringValue);

                List<string> values = new List<string>();
                // IDs that have no match in LookupValues are dropped with no placeholder. For
                // "3,7" where only 3 is known, the output is just the value for 3, and when
                // nothing matches the output is "".
                foreach (long intval in splitValues) {
                    LookupValue lv = multiLookupFieldFromServer.LookupValues.Find(lfv => lfv.ID == intval);
                    if (lv != null) {
                        values.Add(lv.Value);
                    }
                }
                output = string.Join(", ", values.ToArray());
            } else {
                output = DocHelper.TranslateMultiLookupValue(FieldCache.GetField(fieldID), stringValue);
            }
            return output;
        }

        /// <summary>
        /// Convenience overload that discards the set of new document users reported through the
        /// out parameter and passes fixed values for the remaining arguments of the full overload.
        /// Its result is that overload's returned Doc.
        /// </summary>
        public Doc SetCustomFieldValues(long docID, CustomFieldStruct[] customFields, bool updateReadOnlyFields = false, bool addActivity = true, bool enforceRequiredFields = true, long? authorizedUser = 0) {
            HashSet<long> newDocUsers;
            return SetCustomFieldValues(docID, customFields, null, false, out newDocUsers, updateReadOnlyFields, addActivity, enforceRequiredFields, authorizedUser, true, true);
        }

        /// <summary>
        /// Reports whether a document has its concurrent-publish flag set. The flag's field ID
        /// comes from the server setting LinearProgressConcurrentPublishFieldID, which defaults to
        /// -1. A null doc, a missing setting, no custom field with that ID, or a false BoolValue
        /// all give false.
        /// </summary>
        public static bool IsConcurrentPublish(Doc doc) {

           
            Log.GetLog().Debug("IsConcurrentPublish - Checking if doc " + (doc != null ? doc.EntityID.ToString() : "null") + " with a true concurrent publish field");

            bool concurrentPublish = false;

            if (doc != null) { 
                int key = SettingsModal.Modal.GetServerSettings("LinearProgressConcurrentPublishFieldID", -1);
                Log.GetLog().Debug("IsConcurrentPublish - setting for LinearProgressConcurrentPublishFieldID :" + key );
                if (key > -1) {
               

                    DocCustomField ccCustomField = null;
                    // Only the first custom field whose FieldID equals the setting is examined;
                    // any later duplicates are ignored.
                    foreach (DocCustomField docCustomField in doc.DocCustomFields)
                    {
                        if (docCustomField.FieldID == key)
                        {
                            ccCustomField = docCustomField;
                            break;
                        }
                    }

                    if (ccCustomField != null && ccCustomField.BoolValue) {
                        concurrentPublish = true;
                    }
                }
            }

            Log.GetLog().Debug("IsConcurrentPublish - concurrentPublishField is " + concurrentPublish.ToString());
            return concurrentPublish;
        }

        /// <summary>
        /// Compares one custom field's stored value (docCustomField, which is null when the
        /// document has none) with the incoming string value. When they differ it appends old text,
        /// new text and a caption to the three lists and returns true. It returns false when
        /// nothing changed or the input cannot be used. The three lists grow together, so the
        /// caller can read them as rows.
        /// </summary>
        private bool FillActivityArrays(DocCustomField docCustomField, FieldDataTypeEnum dataType, SelraNia.Shared.Web.Common.Entities.Templates.Field templateField, string value, ArrayList fldCaption, ArrayList fldOldValues, ArrayList fldNewValues) {

            // If any list is null, nothing is recorded and true is returned, so the field is
            // treated as changed.
            if (fldCaption == null || fldNewValues == null || fldOldValues == null)
                return true;

            SelraNia.Common.Entities.Field field = FieldCache.GetField(templateField.FieldID);

            switch (dataType) {
                // A Bool value is "1" for true, and any other string is false. A stored null is
                // logged as "" rather than False, and the no-change test is skipped for it, so
                // null to False is still recorded.
                case FieldDataTypeEnum.Bool:

                    if (docCustomField == null) {
                        fldOldValues.Add(String.Empty);
                    } else {
                        if (!docCustomField.IsNullValue)
                            if (docCustomField.BoolValue.ToString().Equals(value == "1" ? Boolean.TrueString : Boolean.FalseString))
                                return false;

                        //If docCustonField.IsNullValue then send empty string, otherwise send true or false  
                        if (docCustomField.IsNullValue)
                            fldOldValues.Add("");
                        else
                            fldOldValues.Add(docCustomField.BoolValue.ToString());
                    }

                    fldNewValues.Add(value == "1" ? Boolean.TrueString : Boolean.FalseString);

                    break;
                // Server setting UseDateTime decides whether the activity text shows the time of
                // day; DateToString receives its negation.
                case FieldDataTypeEnum.DateTime: {
                        bool hourDisplay = SelraNia.Common.Config.GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseDateTime");

                        DateTime parsedDate;
                        // The new value must match Config.JSONDate exactly. If it does not parse,
                        // the edit is read as clearing the date: with no stored field that is no
                        // change, and otherwise the new text is NULL_DATE.
                        if (DateTime.TryParseExact(value, Config.JSONDate, null, DateTimeStyles.None, out parsedDate)) {
                            if (docCustomField != null && docCustomField.DateValue == parsedDate)
                                return false;

                            fldNewValues.Add(Activity.DateToString(parsedDate, !hourDisplay));
                        } else {
                            if (docCustomField == null)
                                return false;

                            fldNewValues.Add(Activity.DateToString(Entity.NULL_DATE, !hourDisplay));
                        }

                        if (docCustomField == null)
                            fldOldValues.Add(Activity.DateToString(Entity.NULL_DATE, !hourDisplay));
                        else
                            fldOldValues.Add(Activity.DateToString(docCustomField.DateValue, !hourDisplay));
                        break;
                    }
                // Both sides are compared as text, so a stored 1 against an incoming "1.0" counts
                // as a change and gets logged.
                case FieldDataTypeEnum.Float:

                    if (docCustomField != null) {
                        if (docCustomField.FloatValue.ToString().Equals(value))
                            return false;
                    }

                    if (docCustomField == null)
                        fldOldValues.Add(String.Empty);
                    else
                        fldOldValues.Add(docCustomField.FloatValue.ToString());

                    fldNewValues.Add(value);

                    break;
                // When templateField.Extra is "1", tags are removed from the new value before it
                // is compared with the stored StringValue, so the compare and the log both use
                // plain text.
                case FieldDataTypeEnum.HTML:
                    // We want to treat html content like text field.
                    // So we remove html tags from the new value when the field is set to do so.
                    if (templateField.Extra == "1")
                        value = Data.Dashboard.HtmlHelperAspose.HtmlStripTags(value);

                    // With no stored field, an empty new value is no change. A non-empty one is
                    // logged against an empty old value.
                    if (docCustomField == null) {
                        if (String.IsNullOrEmpty(value))
                            return false;
                        fldOldValues.Add(String.Empty);
                    } else {
                        if (docCustomField.StringValue.Equals(value))
                            return false;

                        fldOldValues.Add(docCustomField.StringValue);
                    }
                    fldNewValues.Add(value);

                    break;
                // The compare uses the raw CSV strings, so the same IDs in a different order count
                // as a change. Both sides are translated to display text only when they are
                // logged.
                case FieldDataTypeEnum.MultiLookup:
                    if (docCustomField == null) {
                        if (String.IsNullOrEmpty(value))
                            return false; //just return false if the value is also empty string
                        fldOldValues.Add(DocHelper.TranslateMultiLookupValue(field, String.Empty));
                    } else {
                        if (docCustomField.StringValue.Equals(value))
                            return false;

                        fldOldValues.Add(DocHelper.TranslateMultiLookupValue(field, docCustomField.StringValue));
                    }

                    fldNewValues.Add(DocHelper.TranslateMultiLookupValue(field, value));

                    break;
                // Each comma-separated entry is reduced to one ID. An "x|y" pair keeps y, and a
                // lone token is kept only if it parses as a long. For example "a|12,34,foo" gives
                // "12,34". That rebuilt CSV, not the raw value, is compared with the stored
                // StringValue.
                case FieldDataTypeEnum.MultiUsers: {
                        List<string> ids = new List<string>();

                        string[] parts = value.Split(new[] { ',' });

                        foreach (string complex in parts) {
                            string[] keyValue = complex.Split(new[] { '|' });

                            long intVal;
                            if (keyValue.Length == 2)
                                ids.Add(keyValue[1]);
                            else {
                                if (Int64.TryParse(keyValue[0], out intVal))
                                    ids.Add(keyValue[0]);
                            }
                        }

                        string csvString1 = String.Join(",", ids);
                        if (docCustomField == null) {
                            // The empty test here is on the raw value, not on the rebuilt ID list.
                            if (String.IsNullOrEmpty(value))
                                return false;
                            fldOldValues.Add(ConvertIDsToEmails(String.Empty));
                        } else {
                            if (docCustomField.StringValue.Equals(csvString1))
                                return false;

                            fldOldValues.Add(ConvertIDsToEmails(docCustomField.StringValue));
                        }

                        fldNewValues.Add(ConvertIDsToEmails(csvString1));
                    }
                    break;
                // With no stored field, the old text is the translation of ID 0. Otherwise a
                // stored IntValue equal to the incoming text means no change.
                case FieldDataTypeEnum.SingleLookup:
                    if (docCustomField == null)
                        fldOldValues.Add(DocHelper.TranslateLookupValue(field, 0));
                    else {
                        if (docCustomField.IntValue.ToString() == value)
                            return false;

                        fldOldValues.Add(DocHelper.TranslateLookupValue(FieldCache.GetField(docCustomField.FieldID), docCustomField.IntValue));
                    }
                    long intValue;
                    if (Int64.TryParse(value, out intValue))
                        fldNewValues.Add(DocHelper.TranslateLookupValue(field, intValue));
                    else {
                        // When the new value is not a number, the old value appended just above is
                        // removed again so the three lists stay the same length, and false is
                        // returned.
                        fldOldValues.RemoveAt(fldOldValues.Count - 1);
                        return false;
                    }
                    break;
            }
            // Every path that gets this far has appended one old and one new value, and the
            // caption added here completes the row.
            fldCaption.Add(Activity.CreateFieldCaption(field));
            return true;
        }

        /// <summary>
        /// Builds a T-SQL fragment for one system field (Subject, TO, CC, Duration, Description or
        /// StartDate) and sets valueChanged when an update is produced. Any other name gives an
        /// empty string. When isNew is true, the activity lists are left alone but the SQL is still
        /// produced. Each fragment begins and ends with line breaks, so fragments can be appended
        /// one after another.
        /// </summary>
        private string GetUpdateToSystemFieldsSQLByString(long delegateID, Item lightItem, FullTemplate template, string fieldName, string fieldValue, ArrayList fldCaption, ArrayList fldOldValues, ArrayList fldNewValues, bool isNew, out bool valueChanged) {
            Log.GetLog().Debug("Entering GetUpdateToSystemFieldsSQLByString, docID: " + lightItem.DocID + ", fieldName: " + fieldName + ", value: " + fieldValue);

            string sql = string.Empty;
            long docID = lightItem.DocID;
            Doc doc = DocCache.GetDoc(docID, false);
            valueChanged = false;
            // isOwner is true when lightItem.Rights has no drDocOwner entry for delegateID. Below,
            // a true value skips Subject, Description, TO and StartDate, and skips CC and Duration
            // unless the template or CanModifyDates allows them.
            bool isOwner = lightItem.Rights.Find(r => r.AccessRight == (int)DocRightsEnum.drDocOwner && r.ID == delegateID) == null;

            switch (fieldName) {
                case "Subject":
                    if (!(isOwner || Validation.IsEqual(doc.Subject, fieldValue))) {
                        if (!isNew) {
                            fldCaption.Add("SUBJECT");
                            fldNewValues.Add(lightItem.Subject);
                            fldOldValues.Add(fieldValue);
                        }
                        valueChanged = true;
                        // Single quotes are doubled so the value stays one N'' T-SQL literal.
                        sql = "\r\nUPDATE ABDocs SET [Subject] = N'" + fieldValue.Replace("'", "''") + "' WHERE DocID = " + docID + "\r\n";
                    }
                    break;
                case "TO": {
                        if (isOwner)
                            break;

                        List<String> emails = new List<String>();

                        // Entries are reduced to IDs the same way as MultiUsers in
                        // FillActivityArrays, and GetGroupMembers then turns that list into the
                        // CSV that is stored.
                        String[] parts = fieldValue.Split(new[] { ',' });

                        foreach (string complex in parts) {
                            string[] keyValue = complex.Split(new[] { '|' });
                            long intVal;
                            if (keyValue.Length == 2) {
                                emails.Add(keyValue[1]);
                            } else {
                                if (Int64.TryParse(keyValue[0], out intVal))
                                    emails.Add(keyValue[0]);
                            }
                        }

                        String csvString = WebModal.Modal.GetGroupMembers(String.Join(",", emails));
                        // The compare is between joined strings, so the same users in a different
                        // order count as a change.
                        if (string.Join(",", doc.DocUsers(DocRightsEnum.drTo)) != csvString) {
                            if (!isNew) {
                                fldCaption.Add("TO_RECIPIENTS");
                                fldNewValues.Add(GetUserNameList(doc.DocUsers(DocRightsEnum.drTo)));
                                fldOldValues.Add(GetUserNameList(csvString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => long.Parse(u)).ToArray()));
                            }
                            valueChanged = true;

                            // The last ReplaceDocUsers argument is 2 for a project that is not in
                            // Plan status and -1 otherwise. It becomes 22 for a project with a
                            // custom template whose template has a StateMachineID.
                            var stType = doc.DocType == DocTypeEnum.dtProject && doc.Status != StatusEnum.Plan ? 2 : -1;
                            if (doc.DocType == DocTypeEnum.dtProject) {
                                if (doc.CustomTemplateID > 0 && template != null && template.StateMachineID > 0) {
                                    stType = 22;
                                }
                            }
                            sql = "\r\nexec dbo.[ReplaceDocUsers] " + docID + ", N'" + csvString.Replace("'", "''") + "', " + (int)DocRightsEnum.drTo + ", " + stType + "\r\n";
                        }
                        break;
                    }
                case "CC": {
                        if (isOwner && !template.AllowModifyCCList)
                            break;

                        List<String> emails = new List<String>();

                        String[] parts = fieldValue.Split(new[] { ',' });

                        foreach (string complex in parts) {
                            string[] keyValue = complex.Split(new[] { '|' });
                            long intVal;
                            if (keyValue.Length == 2) {
                                emails.Add(keyValue[1]);
                            } else {
                                if (Int64.TryParse(keyValue[0], out intVal))
                                    emails.Add(keyValue[0]);
                            }
                        }

                        String csvString = WebModal.Modal.GetGroupMembers(String.Join(",", emails));
                        if (string.Join(",", doc.DocUsers(DocRightsEnum.drCC)) != csvString) {
                            if (!isNew) {
                                fldCaption.Add("CC_RECIPIENTS");
                                fldNewValues.Add(GetUserNameList(doc.DocUsers(DocRightsEnum.drCC)));
                                fldOldValues.Add(GetUserNameList(csvString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => long.Parse(u)).ToArray()));
                            }
                            valueChanged = true;

                            // Unlike TO, CC uses 2 for every project, whatever its status, before
                            // the same state-machine override to 22.
                            var stType = doc.DocType == DocTypeEnum.dtProject ? 2 : -1;
                            if (doc.DocType == DocTypeEnum.dtProject) {
                                if (doc.CustomTemplateID > 0 && template != null && template.StateMachineID > 0) {
                                    stType = 22;
                                }
                            }
                            sql = "\r\nexec dbo.[ReplaceDocUsers] " + docID + ", N'" + csvString.Replace("'", "''") + "', " + (int)DocRightsEnum.drCC + ", " + stType + "\r\n";
                        }
                        break;
                    }
                case "Duration":
                    // Applies only to project documents. CanModifyDates is consulted only when
                    // isOwner is true.
                    if (lightItem.DocType != (int)DocTypeEnum.dtProject || (isOwner && !WebModal.Modal.CanModifyDates(delegateID, lightItem)))
                        break;

                    bool hourDisplay = DashboardModal.Modal.UseDateTime(lightItem.Template.ID, null);
                    //fieldValue is given in hours; convert it to days if the template does not use hours
                    int parsedVal;
                    // Integer division truncates: a value of 36 hours becomes "1" day when the
                    // template does not display hours. A non-integer such as "1.5" is not
                    // converted.
                    if (!hourDisplay && Int32.TryParse(fieldValue, out parsedVal))
                        fieldValue = (parsedVal/24).ToString();

                    double durationValue;
                    if (!double.TryParse(fieldValue, NumberStyles.Float, CultureInfo.InvariantCulture, out durationValue))
                        break;

                    Task task = (Task)doc;
                    // The current duration is rebuilt from DueDate minus StartDate in the display
                    // unit and compared as text. For example, a span of 1.5 days gives "1.5",
                    // which differs from an incoming "1", so the change is recorded.
                    string duraStr = (hourDisplay) ? (task.DueDate - doc.StartDate).TotalHours.ToString() : (task.DueDate - doc.StartDate).TotalDays.ToString();

                    if (duraStr != fieldValue) {
                        //if duration was changed, also log this under the activity
                        if (!isNew) {
                            fldCaption.Add("DURATION");
                            fldOldValues.Add(duraStr);
                            fldNewValues.Add(fieldValue);
                        }
                        valueChanged = true;
                        string stype = hourDisplay ? "HOUR" : "DAY";
                        // The new DueDate is StartDate plus fieldValue units, with StartDate read
                        // from ABDocs at run time. fieldValue was checked above as an
                        // invariant-culture number.
                        sql = "\r\nUPDATE ABTasks\r\nSET DueDate = DATEADD(" + stype + ", " + fieldValue + ",\r\n\t(SELECT StartDate from ABDocs where DocID = " + docID + ")\r\n)\r\n" +
                              "WHERE DocID = " + docID + "\r\n";
                    }
                    break;
                case "Description":
                    // The stored plain text is compared with the new HTML after its tags are
                    // removed. The update writes both the stripped text and the raw HTML.
                    if (!(isOwner || Validation.IsEqual(doc.DescriptionText, Data.Dashboard.HtmlHelperAspose.HtmlStripTags(fieldValue)))) {
                        if (!isNew) {
                            fldCaption.Add("DESCRIPTION_TEXT");
                            fldOldValues.Add(doc.DescriptionText);
                            fldNewValues.Add(Data.Dashboard.HtmlHelperAspose.HtmlStripTags(fieldValue));
                        }
                        valueChanged = true;
                        sql = "\r\nUPDATE ABDocs SET DescriptionText = N'" + Data.Dashboard.HtmlHelperAspose.HtmlStripTags(fieldValue).Replace("'", "''") + "', DescriptionHtml = N'" + fieldValue.Replace("'", "''") + "' WHERE DocID = " + docID + "\r\n";
                    }
                    break;
                case "StartDate":
                    // Only projects are handled; for other document types a StartDate value
                    // produces no SQL.
                    if (lightItem.DocType == (int)DocTypeEnum.dtProject && !isOwner) {
                        //we need to update due date so that the duration will remain the same
                        bool useDateTime = DashboardModal.Modal.UseDateTime(lightItem.Template.ID, null);
                        DateTime recurDate;
                        if (DateTime.TryParseExact(fieldValue, Config.JSONDate, null, DateTimeStyles.None, out recurDate) && doc.StartDate != recurDate) {
                            if (!isNew) {
                                fldCaption.Add("DATE_START");
                                fldNewValues.Add(Activity.DateToString(recurDate, !useDateTime));
                                fldOldValues.Add(Activity.DateToString(doc.StartDate, !useDateTime));
                            }
                            valueChanged = true;
                            string stype = useDateTime ? "HOUR" : "DAY";

                            // DueDate is moved first, using the DATEDIFF of the still-unchanged
                            // StartDate, and only then is StartDate set, which keeps the span the
                            // same. For example, a start on day 1 with a due date on day 3 and a
                            // new start on day 5 gives a due date on day 7. Swapping the two
                            // statements would measure the span from the new start date.
                            sql = "\r\nUPDATE ABTasks\r\nSET DueDate = DATEADD(" + stype + ",\r\n" +
                                  "(\r\n\tSELECT DATEDIFF(" + stype + ", StartDate, DueDate)\r\n\tFROM ABTasks t INNER JOIN ABDocs d ON t.DocID = " + docID + " AND t.DocID = d.DocID\r\n)\r\n," +
                                  "N'" + recurDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "')\r\n" +
                                  "WHERE DocID = " + docID + "\r\n\r\n" +
                                  "UPDATE ABDocs\r\nSET StartDate = N'" + recurDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "'\r\nWHERE DocID = " + docID + "\r\n\r\n";
                        }
                    }
                    break;
            }

            Log.GetLog().Debug("Exiting GetUpdateToSystemFieldsSQLByString, sql: " + sql);
            return sql;
        }

        /// <summary>
        /// Looks for entries in customFields whose FieldID equals the department field ID and
        /// passes each one, together with the cached template and the sender and recipient lists,
        /// to UpdateDepartmentFieldCustomField. That method gets the whole array, passed by ref,
        /// along with the entry. The return is true when a call made here returned true.
        /// </summary>
        public bool GetUpdateReadOnlySystemCustomFields(long DocID, ref CustomFieldStruct[] customFields, long templateID
            , long from, long[] toRecipients, long[] ccRecipients, Doc oldDoc = null) {
            bool res = false;

            {
                try {
                    var commonSessionInfo = CommonSessionInfo.GetThreadSession();
                    long departmentFieldID = DashboardModal.Modal.DepartmentFieldID();
                    long nextFireTimeFieldID = DashboardModal.Modal.NextFireTimeFieldID();

                    for (int i = 0; i < customFields.Length; i++) {
                        CustomFieldStruct item = customFields[i];

                        if (item.FieldID == departmentFieldID) {
                            // The template is fetched for the session's account. If it comes back
                            // null, the error is logged and that entry is skipped, and processing
                            // continues.
                            var template = TemplateModal.Modal.GetCachedTemplate(commonSessionInfo.AccountID, templateID, false);

                            if (template != null) {
                                res = res || UpdateDepartmentFieldCustomField(DocID, commonSessionInfo.AccountID, departmentFieldID, template,  item, customFields,
                                    from, toRecipients, ccRecipients, oldDoc);
                            } else {
                                Log.GetLog().Error("GetUpdateReadOnlySystemCustomFields Failed getting template " + templateID + 
                                    " due to permissions issue " + commonSessionInfo.AccountID);
                            }
                        }
                    }

                    return res;
                } catch (Exception ex) {
                    // Any failure is logged and rethrown to the caller.
                    Log.GetLog().Error("GetUpdateReadOnlySystemCustomFields failed!", ex);
                    throw ex;
                }
            }
        }

    }
}
