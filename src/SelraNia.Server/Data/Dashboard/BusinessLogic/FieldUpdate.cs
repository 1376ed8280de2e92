/*
 * Applies one named field change to a batch of documents and saves each one. The constructor fills
 * two static dispatch tables once, one keyed by built-in field name and one by custom-field data
 * type. It then loads each document, sends it through Update to the matching handler that edits
 * the item, saves it and collects the saved copy in Items. Custom fields are addressed as
 * "CF_<id>" and stored as FieldValue entries matched on field ID and principal ID. Lookup changes
 * cascade into child lookups, and user fields can mirror added or removed users into TO or CC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Server.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Utilities;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Helpers;
using LookupValue = SelraNia.Common.Entities.LookupValue;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    /// <summary>
    /// Instances hold only the saved results. The handler tables are static, so every instance and
    /// thread shares them.
    /// </summary>
    public class FieldUpdate
    {
        /// <summary>
        /// Created on the first successful save, so it stays null when no document was saved.
        /// </summary>
        public List<Item> Items { get; set; }

        /// <summary>
        /// Signature for built-in field handlers. Each handler parses the raw string itself and
        /// assigns a property on the item.
        /// </summary>
        public delegate void UpdateField(ref Item item, string value);

        /// <summary>
        /// Signature for custom-field handlers. delegateID here is the principal that owns the
        /// stored FieldValue: the user for personal fields, 0 for shared ones.
        /// </summary>
        public delegate void UpdateCustomField(ref Item item, long delegateID, long fieldID, string  value);

        /// <summary>
        /// Keys are exact, case-sensitive names matched by Update. The delegates are bound to the
        /// instance that first filled the table, so handlers must not rely on instance state.
        /// </summary>
        public static Dictionary<string, UpdateField> UpdateFieldDic = new Dictionary<string, UpdateField>();

        /// <summary>
        /// Maps a field data type to its handler. A data type with no entry makes Update throw.
        /// </summary>
        public static Dictionary<FieldDataTypeEnum, UpdateCustomField> UpdateCustomFieldDic = new Dictionary<FieldDataTypeEnum, UpdateCustomField>();

        #region Update Fields

        public void UpdateSubject(ref Item item, string value)
        {
            item.Subject = value;
        }

        /// <summary>
        /// Replaces the whole TO list instead of merging. Tokens that do not parse as a long are
        /// skipped, and only IDs are set, so "12,,x,7" yields entries 12 and 7 without names. A
        /// null or empty value clears the list.
        /// </summary>
        public void UpdateTo(ref Item item, string value)
        {
            List<IDNameItemWithStatus> Tos = new List<IDNameItemWithStatus>();
            if (!string.IsNullOrEmpty(value))
            {
                string[] strIDs = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var strID in strIDs)
                {
                    long toID;
                    if (long.TryParse(strID, out toID))
                    {
                        Tos.Add(new IDNameItemWithStatus() { ID = toID });
                    }
                }
            }
            item.TO = Tos;
        }

        /// <summary>
        /// Same parsing as UpdateTo, but it fills CC with plain IDNameItem entries. An empty value
        /// clears CC.
        /// </summary>
        public void UpdateCC(ref Item item, string value)
        {

            List<IDNameItem> ccs = new List<IDNameItem>();
            if (!string.IsNullOrEmpty(value))
            {
                string[] strIDs = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var strID in strIDs)
                {
                    long ccID;
                    if (long.TryParse(strID, out ccID))
                    {
                        ccs.Add(new IDNameItem() { ID = ccID });
                    }
                }
            }
            item.CC = ccs;
        }

        /// <summary>
        /// Must match Config.JSONDate exactly or ParseExact throws. Unlike UpdateStartDate, this
        /// does not check the result against the start date.
        /// </summary>
        public void UpdateDueDate(ref Item item, string value)
        {
            item.DueDate = DateTime.ParseExact(value, Config.JSONDate, Thread.CurrentThread.CurrentCulture); ;
        }

        /// <summary>
        /// Keeps the due date from falling before the start. If an existing due date is earlier
        /// than the new start, it is set to the same parsed value, so both end up equal.
        /// </summary>
        public void UpdateStartDate(ref Item item, string value)
        {
            item.StartDate = DateTime.ParseExact(value, Config.JSONDate, Thread.CurrentThread.CurrentCulture); ;

            if (item.DueDate != null && item.DueDate < item.StartDate)
            {
                item.DueDate = DateTime.ParseExact(value, Config.JSONDate, Thread.CurrentThread.CurrentCulture); ;
            }
        }

        /// <summary>
        /// The raw HTML is stored first, so it is kept even if text conversion fails. In that case
        /// the error is only logged and DescriptionText keeps its previous value, so the two can
        /// disagree.
        /// </summary>
        public void UpdateDescription(ref Item item, string value)
        {
            item.Description = value;
            try
            {
                string deValue = SelraNia.Common.Utilities.HtmlTool.ConvertToText(SelraNia.Shared.Web.Common.Helpers.HtmlHelper.DecodeHtml(value), SelraNia.Common.Utilities.HtmlTool.Method.CPUTricks);
                item.DescriptionText = deValue;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Update Description text failed!!! " , ex);
            }
         
        }

        /// <summary>
        /// int.Parse throws on null or non-integer input, and that exception reaches the
        /// constructor's handler.
        /// </summary>
        public void UpdatePriority(ref Item item, string value)
        {
            item.Priority = int.Parse(value);
        }

        /// <summary>
        /// The value is a count of hours added to the start date to set the due date. For example,
        /// a start of 08:00 with "30" gives a due time of 14:00 the next day. Nothing changes if
        /// the start is unset or MinValue, or if the value is not an integer.
        /// </summary>
        private void UpdateDuration(ref Item item, string value)
        {
            if (item.StartDate != null && item.StartDate != DateTime.MinValue)
            {
                int duration = 0;
                if (int.TryParse(value, out duration))
                {
                    item.DueDate = item.StartDate.Value.AddHours(duration);
                }
            }
        }

        #endregion

        #region Update Customs Field

        /// <summary>
        /// Only the literal strings "0" and "1" are accepted. The value is stored unchanged with a
        /// null key.
        /// </summary>
        private void UpdateBool(ref Item item, long delegateID, long fieldID, string value)
        {
            if (value == "0" || value == "1")
            {
                updateRegularValueCustomField(ref item, delegateID, fieldID, value);
            }
            else
            {
                throw new Exception(String.Format("The UpdateField of '{0}' failed because it has no valid value", fieldID));
            }
        }

        /// <summary>
        /// A null or empty value is allowed and clears the field. A non-empty value is parsed only
        /// to check it, the parse result is thrown away and the original string is stored.
        /// </summary>
        private void UpdateDate(ref Item item, long delegateID, long fieldID, string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                // Cannot convert value to date!
                DateTime.ParseExact(value, Config.JSONDate, Thread.CurrentThread.CurrentCulture); 
            }
            updateRegularValueCustomField(ref item, delegateID, fieldID, value);
          
        }

        /// <summary>
        /// float.Parse uses the current culture and throws on null, empty or badly formatted input.
        /// The stored string is the original text, not a reformatted number.
        /// </summary>
        private void UpdateFloat(ref Item item, long delegateID, long fieldID, string value)
        {
            float.Parse(value);
            updateRegularValueCustomField(ref item, delegateID, fieldID, value); 
        }

        /// <summary>
        /// Sets one lookup value and then cascades to dependent child lookups. A cached ID stores
        /// its key and display value, -1 clears the entry, and an unknown ID leaves the entry
        /// untouched but still runs the cascade. A non-numeric value throws before anything
        /// changes.
        /// </summary>
        private void UpdateLookup(ref Item item, long delegateID, long fieldID, string value)
        {
            SelraNia.Common.Entities.TemplateField field = null;
            long lookupValueID = long.Parse(value);

            // Try and get the cached Lookupvalue
            LookupValue lVal = LookupValueCache.GetLookupValue(lookupValueID);
            string lookupKey = "";
            if (lVal != null)
            {
                // Only the first FieldValue matching field and principal is changed. If none
                // exists, a new one is added.
                var fVal = item.FieldsValues.Where(fv => fv.FieldID == fieldID && fv.PrincipalID == delegateID).ToList(); 
                if (fVal.Count > 0)
                {
                    fVal[0].Key= value;
                    fVal[0].Value = lVal.Value; 
                    lookupKey = value;
                }
                else
                {
                    item.FieldsValues.Add(new FieldValue()
                    {
                        DocID = item.DocID,
                        FieldID = fieldID,
                        Key = value,
                        Value = lVal.Value,
                        PrincipalID = delegateID,
                        PrincipalName = null
                    }); 
                }
            }
            else if (lookupValueID == -1)
            {
                var fVal = item.FieldsValues.Where(fv => fv.FieldID == fieldID && fv.PrincipalID == delegateID).ToList();
                if (fVal.Count > 0)
                {
                    lookupKey = null;
                    fVal[0].Key = null;
                    fVal[0].Value = null;
                }
                else
                {
                    item.FieldsValues.Add(new FieldValue()
                    {
                        DocID = item.DocID,
                        FieldID = fieldID,
                        Key = null,
                        Value = null,
                        PrincipalID = delegateID,
                        PrincipalName = null
                    });
                }
            }

            // get childs; each child has single value
            SelraNia.Common.Entities.Template template = TemplateCache.GetTemplate(item.Template.ID);
            // Walks the item's template to find enabled fields whose lookup parent is this field.
            // Required children recurse, so a chain of lookups is updated level by level.
            foreach (SelraNia.Common.Entities.TemplateField f in template.Fields)
            {
                SelraNia.Common.Entities.Field f_ = FieldCache.GetField(f.FieldID);
                if (f.FieldID == fieldID)
                    field = f;
                if (f_.LookupParentID == fieldID && f.Enabled)
                {
                    if (f.Required)
                    {
                        // Fetches the child values that belong to the new parent value and takes
                        // the first one. If none come back, the required child keeps whatever
                        // value it had.
                        List<LookupValue> l = LookupValueCache.GetLookupValues(LookupValueCommands.GetLookupValuesByParent(f_.EntityID, delegateID, lookupValueID));
                        if (l.Count > 0)
                        {
                            string chV = l[0].EntityID.ToString();
                            UpdateLookup(ref item, delegateID, f_.EntityID, chV); 
                        }
                    }
                    else
                    {
                        // An optional child is cleared only when it already has an entry. No empty
                        // entry is added for it.
                        var fVal = item.FieldsValues.Where(fv => fv.FieldID == f_.EntityID && fv.PrincipalID == delegateID).ToList();
                        if (fVal.Count > 0)
                        {
                             lookupKey = null;
                            fVal[0].Key = null;
                            fVal[0].Value = null;
                        }
                    }
                }
                
            }
        }

        // multi lookups is just about showing possible lookup values
        // then the item2.FieldList will be processed and saved in database with only one FieldValue
        // therefore items who receive the multiLookup-values will see only a single lookup-key and with this one lookupValue
        private void UpdateMultiLookup(ref Item item, long delegateID, long fieldID, string value)
        {
            // Keeps only IDs found in the lookup cache and joins keys and display values in the
            // same order. For example, "3,9" with 9 not cached stores key "3" and the value of 3.
            // A non-numeric token makes long.Parse throw, and an empty value stores empty strings.
            List<string> ids = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList(); 
            string key = "";
            string keyValue = "";
            string delimiter = "";
            foreach (var strID in ids)
            {
                long lookupValueID = long.Parse(strID);

                // Try and get the cached Lookupvalue 
                LookupValue lVal = LookupValueCache.GetLookupValue(lookupValueID);
                if (lVal != null)
                {
                    key = key + delimiter + strID;
                    keyValue = keyValue + delimiter + lVal.Value; 
                    delimiter = ",";
                }
            }
             
            // An existing entry is overwritten, and the early return stops a second entry being
            // added for the same field and principal.
            var fVal = item.FieldsValues.Where(fv => fv.FieldID == fieldID && fv.PrincipalID == delegateID).ToList();
            if (fVal.Count > 0)
            { 
                fVal[0].Key = key;
                fVal[0].Value = keyValue;
                return;
            }
            item.FieldsValues.Add(new FieldValue()
            {
                DocID = item.DocID,
                FieldID = fieldID,
                Key = key,
                Value = keyValue,
                PrincipalID = delegateID,
                PrincipalName = null
            });
        }

        /// <summary>
        /// Text is stored unchanged with a null key.
        /// </summary>
        private void UpdateText(ref Item item, long delegateID, long fieldID, string value)
        {
            updateRegularValueCustomField(ref item, delegateID, fieldID, value); 
        }

        // User Field - field is defined for multi user; so all user in the value will be saved in 
        // a single FieldValue
        private void UpdateUser(ref Item item, long delegateID, long fieldID, string value)
        {
            // Each token is trimmed. Numeric tokens are treated as principal IDs, and other tokens
            // are treated as display names. Key and value are built as matching comma-joined lists
            // of IDs and names.
            List<string> userOrGroupsToAdd = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string fieldNewKey = "";
            string fieldNewValue = "";
            string delimiter = "";

            foreach (var userOrGroupIDStr in userOrGroupsToAdd)
            {
                string userOrGroupIDStrTrim = userOrGroupIDStr.Trim(); 
                long userOrGroupID=0; 
                if(long.TryParse(userOrGroupIDStrTrim, out userOrGroupID))
                {
                    // by ID
                    PrincipalItem user = DashboardModal.Modal.GetPrincipal(userOrGroupID, false, false);
                    fieldNewKey = fieldNewKey + delimiter + userOrGroupIDStrTrim;
                    fieldNewValue = fieldNewValue + delimiter + user.PrincipalName;
                    delimiter = ",";
                }
                else
                {
                    // by Name so by user defined in Search in CustomFields-Users
                    List<idTextWithGroup> idTextWithGroups = UserModal.Modal.GetUsersByStr(userOrGroupIDStrTrim, FindPrincipalTypeEnum.AllUsers, false, true, -1);

                    foreach (idTextWithGroup itg in idTextWithGroups)
                    {
                        // Name user (mailadr)
                        if (userOrGroupIDStrTrim == GetUserNameFromNameMailText(itg.text))
                        {
                            fieldNewKey = fieldNewKey + delimiter + itg.id;
                            fieldNewValue = fieldNewValue + delimiter + GetUserNameFromNameMailText(itg.text);
                            delimiter = ",";
                            break;
                        }
                    }
                }
            }

            // Mirroring into TO or CC happens only when an entry already exists. A first-time
            // value takes the add path below and copies no users.
            var fVal = item.FieldsValues.Where(fv => fv.FieldID == fieldID && fv.PrincipalID == delegateID).ToList();
            if (fVal.Count > 0)
            {
                SelraNia.Shared.Web.Common.Entities.Templates.Field field = TemplateModal.Modal.GetField(fieldID, null);
                SelraNia.Shared.Web.Common.Entities.Templates.Field f = new SelraNia.Shared.Web.Common.Entities.Templates.Field();
                if (field != null && !string.IsNullOrEmpty(field.CopyUser))
                {
                    CopyUser copyUsers;
                    // The shorthands "CC" and "TO" become a CopyUser with When {1, 2}. Any other
                    // non-empty setting is parsed as JSON.
                    if(field.CopyUser == "CC")
                    {
                        copyUsers = new CopyUser() { Field = "CC", When = new List<int>(){1, 2} };
                    }
                    else if(field.CopyUser == "TO")
                    {
                        copyUsers = new CopyUser() { Field = "TO", When = new List<int>() { 1, 2 } };
                    }
                    else
                    { 
                        copyUsers = JSONHelper.ToObject<CopyUser>(field.CopyUser);
                    }

                    // Mirroring runs only when When contains 2.
                    if (copyUsers.When.Contains(2))
                    {
                        // Old and new IDs are compared as strings, so the old key must be read
                        // here before it is overwritten below. For example, old "4,5" and new
                        // "5,6" remove 4 and add 6.
                        List<string> newIDs = string.IsNullOrEmpty(fieldNewKey) ? new List<string>() : fieldNewKey.Split(',').ToList();
                        List<string> oldIDs = string.IsNullOrEmpty(fVal[0].Key) ? new List<string>() : fVal[0].Key.Split(',').ToList();

                        //remove 
                        if (copyUsers.RemoveUsers.Value)
                        {
                            // Users in the old key but not the new one are removed from the target
                            // list by ID. This happens even if they were put on that list some
                            // other way.
                            var removedUsers = oldIDs.Where(oid => newIDs.IndexOf(oid) == -1).ToList();
                            if (removedUsers.Count > 0)
                            {
                                if (copyUsers.Field == "CC")
                                {
                                    item.CC = item.CC.Where(cc => removedUsers.IndexOf(cc.ID.ToString()) == -1).ToList();
                                }
                                else if (copyUsers.Field == "TO")
                                {
                                    item.TO = item.TO.Where(to => removedUsers.IndexOf(to.ID.ToString()) == -1).ToList();
                                }
                            }
                        }
                        // add
                        foreach (string id in newIDs)
                        {
                            if (oldIDs.Find(oid => oid == id) == null)
                            {
                                long principalID = 0;
                                if (long.TryParse(id, out principalID))
                                {
                                    if (copyUsers.Field == "TO")
                                    {
                                        var to = item.TO.FirstOrDefault(t => t.ID == principalID);
                                        if (to == null)
                                            item.TO.Add(new IDNameItemWithStatus() { ID = principalID, Name = id });
                                    }
                                    else if (copyUsers.Field == "CC")
                                    {
                                        var cc = item.CC.FirstOrDefault(t => t.ID == principalID);
                                        if (cc == null)
                                            item.CC.Add(new IDNameItem() { ID = principalID, Name = id });
                                    }
                                }
                            }
                        }
                    }
                }

                // Written after mirroring, because the comparison above needs the previous key.
                fVal[0].Key = fieldNewKey;
                fVal[0].Value = fieldNewValue;
                return;
            }

            item.FieldsValues.Add(new FieldValue()
            {
                DocID = item.DocID,
                FieldID = fieldID,
                Key = fieldNewKey,
                Value = fieldNewValue,
                PrincipalID = delegateID,
                PrincipalName = null
            });
        }

        /// <summary>
        /// Registered for the UID data type. The value is stored as both key and value without any
        /// check.
        /// </summary>
        private void UpdateAttachment(ref Item item, long delegateID, long fieldID, string value)
        {
            var fVal = item.FieldsValues.Where(fv => fv.FieldID == fieldID && fv.PrincipalID == delegateID).ToList(); 
            if (fVal.Count > 0)
            {
                fVal[0].Key = value;
                fVal[0].Value = value;
                return;
            }
            item.FieldsValues.Add(new FieldValue()
            {
                DocID = item.DocID,
                FieldID = fieldID,
                Key = value,
                Value = value,
                PrincipalID = delegateID,
                PrincipalName = null
            });
        }

        // text, textarea, int
        // in there is always the FieldsValue storing the custom field value; there is no need to look if the filed is a single/multi value one
        private void updateRegularValueCustomField(ref Item item, long delegateID, long fieldID, string value)
        {
            // Key is always reset to null, so plain values never carry a key. Only the first
            // matching entry is updated.
            var fVal = item.FieldsValues.Where(fv => fv.FieldID == fieldID && fv.PrincipalID == delegateID).ToList(); 
            if (fVal.Count > 0)
            {
                fVal[0].Key = null;
                fVal[0].Value = value;
                return;
            }
            item.FieldsValues.Add(new FieldValue()
            {
                DocID = item.DocID,
                FieldID = fieldID,
                Key = null,
                Value = value,
                PrincipalID = delegateID,
                PrincipalName = null 
            }); 
        }

        #endregion

        #region Helper Funtions

        /// <summary>
        /// Fills the table under a lock, and the count check keeps it from being filled twice.
        /// Without that check, a second Add of the same key would throw ArgumentException.
        /// </summary>
        private void FilUpdateFieldDic()
        {
            lock (UpdateFieldDic)
            {
            if (UpdateFieldDic.Count < 1)
            {
                UpdateFieldDic.Add("DueDate", new UpdateField(UpdateDueDate));
                UpdateFieldDic.Add("StartDate", new UpdateField(UpdateStartDate));
                UpdateFieldDic.Add("Subject", new UpdateField(UpdateSubject));
                UpdateFieldDic.Add("TO", new UpdateField(UpdateTo));
                UpdateFieldDic.Add("CC", new UpdateField(UpdateCC));
                UpdateFieldDic.Add("Description", new UpdateField(UpdateDescription));
                UpdateFieldDic.Add("Priority", new UpdateField(UpdatePriority));
                UpdateFieldDic.Add("Duration", new UpdateField(UpdateDuration));
            }
            }
        }

        /// <summary>
        /// Same fill-once pattern as FilUpdateFieldDic, for custom fields keyed by data type.
        /// </summary>
        private void FilUpdateCustomFieldDic()
        {
            lock (UpdateCustomFieldDic)
            {
            if (UpdateCustomFieldDic.Count < 1)
            {
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.BOOLEAN, new UpdateCustomField(UpdateBool));
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.DATE, new UpdateCustomField(UpdateDate));
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.FLOAT, new UpdateCustomField(UpdateFloat));
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.LOOKUP, new UpdateCustomField(UpdateLookup));
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.MULTILOOKUP, new UpdateCustomField(UpdateMultiLookup));
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.TEXT, new UpdateCustomField(UpdateText));
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.USER, new UpdateCustomField(UpdateUser));
                UpdateCustomFieldDic.Add(FieldDataTypeEnum.UID, new UpdateCustomField(UpdateAttachment));
            }
            }
        }

        /// <summary>
        /// Tries built-in names first, then "CF_&lt;id&gt;" custom fields, then "FolderID", and
        /// throws for anything else. It returns false only when checkTemplateFields is set and the
        /// item's template lacks the field. All other paths return true, including a non-numeric
        /// FolderID that moves nothing.
        /// </summary>
        private bool Update(ref Item item, long delegateID, string fieldName, string fieldValue, bool checkTemplateFields = false)
        {
            if (UpdateFieldDic.ContainsKey(fieldName))
            {
                UpdateFieldDic[fieldName](ref item, fieldValue);
            }
            else
            {
                long fieldID;
                PrincipalItem sessionUser = PrincipalInfo.GetPrincipal(false, false);
                // The thread session is set from the delegate and the session user before any
                // custom-field or folder work in this call.
                PrincipalInfo.SetThreadSession(delegateID, sessionUser.PrincipalID);

                if (GetCustomFieldID(fieldName, out fieldID))
                {
                    if (checkTemplateFields)
                    {
                        // The check uses the template as cached for the session user, not the
                        // delegate.
                        var fullTemplate = TemplateModal.Modal.GetCachedTemplate(sessionUser.PrincipalID, item.Template.ID);
                        if (fullTemplate == null || fullTemplate.Fields == null || fullTemplate.Fields.FirstOrDefault(f => f.FieldID == fieldID) == null)
                            return false;
                    }
                    SelraNia.Common.Entities.Field field = FieldCache.GetField(fieldID);
                    // Personal fields are stored under the delegate's ID and all others under 0.
                    // Handlers use this ID to find the entry.
                    long fieldDelegateID = GetFieldUserID(delegateID, item.Template.ID, fieldID);
                    if (UpdateCustomFieldDic.ContainsKey(field.DataType))
                    {
                        UpdateCustomFieldDic[field.DataType](ref item, fieldDelegateID, fieldID, fieldValue);
                    }
                    else
                    {
                        // The field exists but its data type has no handler in
                        // UpdateCustomFieldDic.
                        throw new Exception(String.Format("The UpdateField of '{0}' has no valid update", fieldName));
                    }
                }
                else if (fieldName == "FolderID")
                {
                    long folderID;
                    if (long.TryParse(fieldValue, out folderID))
                    {
                        // The move is applied right away through folder logic, separately from the
                        // item save the constructor does afterwards.
                        SelraNia.Common.Config.GlobalSettings.Logic.FolderLogic.MoveToFolder(delegateID, new List<long>() { item.DocID }, folderID, item.Folder.ID); 
                    }
                }
                else
                {
                    throw new Exception(String.Format("The UpdateField of '{0}' has no valid update", fieldName));
                }
            }
            return true;
        }

        /// <summary>
        /// Returns delegateID only when the template has the field with Personal usage. A missing
        /// template, a missing field or any other usage gives 0.
        /// </summary>
        private long GetFieldUserID(long delegateID, long templateID, long fieldID) 
        {
            long fieldUserID = 0;
            SelraNia.Common.Entities.Template template = TemplateCache.GetTemplate(templateID);
            if (template != null)
            {
                foreach (SelraNia.Common.Entities.TemplateField tf in template.Fields)
                {
                    if (tf.FieldID == fieldID)
                    {
                        FieldUsageEnum fu = tf.Usage;
                        if (fu == FieldUsageEnum.Personal)
                        {
                            fieldUserID = delegateID;
                        }
                        else
                        {
                            fieldUserID = 0;
                        }
                        break;
                    }
                }
            }
            return fieldUserID;
        }

        /// <summary>
        /// "CF_42" gives true and 42. "CF_x" gives false with fieldID 0, because TryParse resets
        /// the out value. A null name or one without the exact "CF_" prefix (for example "cf_42")
        /// gives false and -1.
        /// </summary>
        private bool GetCustomFieldID(string fieldName, out long fieldID)
        {
            bool isID = false;
            fieldID = -1;
            if (fieldName!=null && fieldName.StartsWith("CF_"))
            {
                isID = long.TryParse(fieldName.Substring("CF_".Length), out fieldID);
            }
            return isID;
        }

        #endregion

        /// <summary>
        /// Cuts at the last " (", so "Team (A) (B)" gives "Team (A)". Text without that marker is
        /// returned whole, and null text throws.
        /// </summary>
        private string GetUserNameFromNameMailText(string text)
        {
           
            if (text.LastIndexOf(" (") > -1)
            {
                return text.Substring(0, text.LastIndexOf(" (")); 
            }
            else
            {
                return text; 
            }
         
        }

        /// <summary>
        /// fieldName is the same for every document, so either all documents go through Update or
        /// none do. With checkTemplateFields and a skipped name, nothing is saved. Without it,
        /// every document is re-saved unchanged.
        /// </summary>
        public FieldUpdate(long accountID, long userID, long[] docIDs, string fieldName, string fieldValue, bool checkTemplateFields = false, bool handleInfluencing = false)
        {
            try
            {
                FilUpdateFieldDic();
                FilUpdateCustomFieldDic();
                bool doUpdate = false;
                foreach (var docID in docIDs)
                {
                    // Each document is loaded fresh for the acting user, and the handlers edit
                    // that copy.
                    Item item = WebModal.Modal.GetItem(userID, docID, true);
                    if (!string.IsNullOrWhiteSpace(fieldName) && fieldName != "undefined" && fieldName != "CF_undefined")
                    {
                        doUpdate = Update(ref item, userID, fieldName, fieldValue, checkTemplateFields);
                        // The InfluencingUpdate property is stored as the string "True".
                        if (!checkTemplateFields || doUpdate)
                            item.SetProperty(SelraNia.Shared.Web.Common.Entities.Enums.ItemPropertiesEnum.InfluencingUpdate, true.ToString());
                    }
                    string xml;
                    if (!checkTemplateFields || doUpdate)
                    {
                        // The returned item replaces the local one, so Items holds the saved
                        // versions.
                        item = WebModal.Modal.SaveItem(userID, item, out xml, null, false, null, true, false, true, null, 0, false, null, false, true);
                        if (Items == null)
                            Items = new List<Item>();
                        Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Documents saved earlier stay saved, and the error
                // goes to the dashboard handler before being rethrown.
                DashboardModal.Modal.handleException(userID, ex);
                throw ex;
            }
        }

    }
}
