/*
 * ItemModal is a lazily created shared instance that does two jobs: it unlinks a child item from
 * its parent, and it spreads "influencing" field values across an item according to its template.
 * UpdateInfluencingFieldsValuesToItem is the entry point for the second job. It loads the full
 * template, then runs a table pass for Paragraph and User fields, which looks values up through
 * InfluencingModal, and then a defaults pass for Integer, Alternative and Multiples fields, which
 * uses the template's FieldDefaults. Each pass builds a dictionary keyed by a custom field ID
 * string or a system field name, and UpdateInfluencingFieldsValues writes every entry back.
 * Writing a custom field can start further influence, so changes cascade recursively through
 * item.FieldsValues. The update methods only change the passed Item in memory.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Data.Dashboard
{

    public class ItemModal : BaseModal
    {


        /// <summary>
        /// Backing store for the shared instance; it stays null until Modal is first read.
        /// </summary>
        private static ItemModal _Modal { get; set; }

        public static ItemModal Modal
        {
            get
            {
                if (_Modal == null)
                    _Modal = new ItemModal();
                return _Modal;
            }
        }

        /// <summary>
        /// The permission gate passes for an admin, for an ID that is not a delegate, or for one of
        /// the caller's own delegates. Returns false only when that gate rejects the call. Once the
        /// gate passes it returns true, whether the removal went through WebModal or through the
        /// direct fallback. An exception thrown by the fallback is not caught here and reaches the
        /// caller.
        /// </summary>
        public bool RemoveSubItem(long delegateID, long parentID, long childID)
        {
            bool retVal = false;
            Shared.Web.Common.Entities.PrincipalItem principal = PrincipalInfo.GetPrincipal();
            if (principal.IsAdmin || !DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID))
            {


                try
                {
                    // Binds the thread session to this delegate and principal before the WebModal
                    // lookups and the removal run.
                    Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(delegateID, principal.PrincipalID);
                    Shared.Web.Common.Entities.Item parentItem = WebModal.Modal.GetItem(delegateID, parentID);
                    Shared.Web.Common.Entities.Item childItem = WebModal.Modal.GetItem(delegateID, childID);
                    WebModal.Modal.RemoveFromParent(parentItem, childItem);

                    retVal = true;

                }
                catch (Exception e)
                {
                    // Any failure in the WebModal path is logged with all three IDs, and the
                    // removal is then retried directly against the database.
                    Log.ServerLog.Error($"Failed removing item old fashion way... delegate ID: {delegateID}, parentID: {parentID}, childID: {childID}", e);

                    RemoveSubItemInner(principal, delegateID, parentID, childID);
                    retVal = true;
                }

            }

            return retVal;

        }

        /// <summary>
        /// Deletes the ABDocChild link row matched by ParentID and ChildID, then records one
        /// activity on each side. The parent's activity carries params built with SubItemRemoved
        /// and the child ID. The child's activity carries params built with ParentItemRemoved and
        /// the parent ID, though it is added with the SubItemRemoved type.
        /// </summary>
        private void RemoveSubItemInner(PrincipalItem principal, long delegateID, long parentID, long childID)
        {
            Shared.Web.Common.Entities.TopSql.ABDocChild child = new Shared.Web.Common.Entities.TopSql.ABDocChild() { ParentID = parentID, ChildID = childID };
            var db = GetDB();
            db.Delete(child);
            string paramsXML = SelraNia.Common.Entities.Activity.CreateParamsXML(delegateID, ActivityTypeEnum.SubItemRemoved, childID);
            long IDtoUpdate = StandAloneCommands.AddActivity(parentID, delegateID, principal.PrincipalID, ActivityTypeEnum.SubItemRemoved, string.Empty, string.Empty, paramsXML);
            paramsXML = SelraNia.Common.Entities.Activity.CreateParamsXML(delegateID, ActivityTypeEnum.ParentItemRemoved, parentID);
            IDtoUpdate = StandAloneCommands.AddActivity(childID, delegateID, principal.PrincipalID, ActivityTypeEnum.SubItemRemoved, string.Empty, string.Empty, paramsXML);


        }



        /// <summary>
        /// Looks up the field definition and its relation by fieldID; if the template has no such
        /// field, the item is left unchanged. A missing FieldValue is created and attached to the
        /// item before conversion, so it stays on the item even when the conversion below rejects
        /// the input. After the value is stored, an influencing relation sends the field into the
        /// matching cascade pass.
        /// </summary>
        private void UpdateCustomFieldValueToItem(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template, long fieldID, string value)
        {
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateCustomFieldValueToItem Entering. docID:{0} , templateID:{1} , fieldID{2} , value:{3}", item.DocID, template.TemplateID, fieldID, value);

            Shared.Web.Common.Entities.Templates.Field field = template.Fields.FirstOrDefault(f => f.FieldID == fieldID);
            Shared.Web.Common.Entities.Templates.FieldsRelation fieldRelation = template.FieldRelations.FirstOrDefault(f => f.FieldID == fieldID);

            if (field != null)
            {
                Shared.Web.Common.Entities.Templates.FieldValue fieldValue= item.FieldsValues.FirstOrDefault(f => f.FieldID == fieldID);
                if (fieldValue == null)
                {
                    //add new fieldValue.
                    fieldValue = new Shared.Web.Common.Entities.Templates.FieldValue() { DocID = item.DocID, FieldID = fieldID };
                    item.FieldsValues.Add(fieldValue);
                }
                switch ((FieldDataTypeEnum)field.DataType)
                {

                    case FieldDataTypeEnum.Boolean:
                        // Only "true", ignoring case and surrounding spaces, becomes "1"; every
                        // other text, such as "yes", becomes "0". Key and Value both receive the
                        // same digit.
                        string boolStr = value.Trim().ToLower() == "true" ? "1" : "0";
                        fieldValue.Key = boolStr;
                        fieldValue.Value = boolStr;
                        break;
                    case FieldDataTypeEnum.Integer:
                    case FieldDataTypeEnum.DateTime:
                    case FieldDataTypeEnum.Paragraph:
                        // These types store the raw text in Value and leave any existing Key as it
                        // was.
                        fieldValue.Value = value;
                        break;
                    case FieldDataTypeEnum.Alternative:
                        long alternativeID = 0;
                        // The text must parse as an ID present in field.LookupValues; otherwise
                        // Key and Value keep their previous contents. For example, "12" with
                        // lookup 12 = "High" gives Key "12" and Value "High".
                        if (long.TryParse(value.Trim(), out alternativeID))
                        {
                            Shared.Web.Common.Entities.Templates.LookupValue lookupValue = field.LookupValues.FirstOrDefault(lv => lv.ID == alternativeID);
                            if (lookupValue != null)
                            {
                                fieldValue.Key = lookupValue.ID.ToString();
                                fieldValue.Value = lookupValue.Value;
                            }
                        }
                        break;
                    case FieldDataTypeEnum.Multiples:
                        if (value != null)
                        {
                            // Each comma-separated ID is trimmed and kept only if it parses and
                            // exists in LookupValues; input order and duplicates are preserved.
                            // For example, "3, x,5" with lookups 3 = "A" and 5 = "B" gives Key
                            // "3,5" and Value "A,B". When nothing matches, both become empty
                            // strings.
                            string[] ids = value.Split(',');
                            List<Shared.Web.Common.Entities.Templates.LookupValue> lookupValues = new List<Shared.Web.Common.Entities.Templates.LookupValue>();
                            foreach (string id in ids)
                            {
                                if (long.TryParse(id.Trim(), out alternativeID))
                                {
                                    Shared.Web.Common.Entities.Templates.LookupValue lookupValue = field.LookupValues.FirstOrDefault(lv => lv.ID == alternativeID);
                                    if (lookupValue != null)
                                    {
                                        lookupValues.Add(lookupValue);
                                    }

                                }
                            }
                            fieldValue.Key = string.Join(",", lookupValues.Select(l => l.ID));
                            fieldValue.Value = string.Join(",", lookupValues.Select(l => l.Value));

                        }
                        

                        break;
                    case FieldDataTypeEnum.User:
                        if (value != null)
                        {
                            // The text is read as "Name|ID" pairs, so Key collects the IDs and
                            // Value the names, each comma-joined.
                            List<Shared.Web.Common.Entities.IDNameItem> users = GetUsersDefault(value);
                            fieldValue.Key = string.Join(",", users.Select(u => u.ID));
                            fieldValue.Value = string.Join(",", users.Select(u => u.Name));

                        }

                        break;
                    default:
                        break;
                }
                SelraNia.Common.Logging.Log.GetLog().DebugFormat("Update FieldValue. newValue:{0} , newKey:{1}.", fieldValue.Value,fieldValue.Key);
                // The cascade is chosen by data type. Integer, Alternative and Multiples resolve
                // through template defaults, Paragraph and User through influencing tables, and
                // Boolean and DateTime start no cascade.
                if(fieldRelation!=null && fieldRelation.IsInfluencing)
                {
                    switch ((FieldDataTypeEnum)field.DataType)
                    {
                        case FieldDataTypeEnum.Integer:
                        case FieldDataTypeEnum.Alternative:
                        case FieldDataTypeEnum.Multiples:
                            UpdateInfluencingFieldToItem(item, template, fieldRelation, field);
                            break;
                        case FieldDataTypeEnum.Paragraph:
                            UpdateInfluencingFieldTablesToItem(item, template, fieldRelation, field);
                            break;
                        case FieldDataTypeEnum.User:
                            UpdateInfluencingFieldTablesToItem(item, template, fieldRelation, field);
                            break;
                    }
                }
            }



            SelraNia.Common.Logging.Log.GetLog().Debug("UpdateInfluencingFields Exiting.");

        }

        /// <summary>
        /// Routes each entry by its key. A key that parses as a long is treated as a custom field
        /// ID, and any other key as a system field name such as "TO" or "Subject". Through
        /// UpdateCustomFieldValueToItem this method and the influence passes call one another,
        /// which is how one change reaches further fields.
        /// </summary>
        private void UpdateInfluencingFieldsValues(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template, Dictionary<string, string> fields)
        {
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateInfluencingFieldsValues Entering. docID:{0} , templateID:{1}, field:{2}.", item.DocID, template.TemplateID, JSONHelper.ToJSON(fields));

            foreach (string fieldIDstr in fields.Keys)
            {
                SelraNia.Common.Logging.Log.GetLog().DebugFormat("Update influenced field. influencedFieldID:{0}, value:{1}", fieldIDstr, fields[fieldIDstr]);
                long fieldID = 0;
                if (long.TryParse(fieldIDstr, out fieldID))
                {
                    UpdateCustomFieldValueToItem(item, template, fieldID, fields[fieldIDstr]);

                }
                else
                {
                    UpdateSystemFieldValueToItem(item, template, fieldIDstr, fields[fieldIDstr]);
                }
            }
            SelraNia.Common.Logging.Log.GetLog().Debug("UpdateInfluencingFieldsValues Exiting.");
        }

        /// <summary>
        /// Parses comma-separated "Name|ID" entries into user items, trimming each name. An entry
        /// is dropped unless it splits into exactly two parts with a numeric second part. For
        /// example, "Alpha|7,Beta|x,Gamma" yields only ID 7 named "Alpha". Null or empty input
        /// yields an empty list. The items are created as IDNameItemWithStatus but returned as
        /// IDNameItem.
        /// </summary>
        private List<Shared.Web.Common.Entities.IDNameItem> GetUsersDefault(string value)
        {
            List<Shared.Web.Common.Entities.IDNameItem> users = new List<Shared.Web.Common.Entities.IDNameItem>();
            if (!string.IsNullOrEmpty(value))
            {
                string[] usersStr = value.Split(',');

                foreach (string user in usersStr)
                {
                    if (user != null)
                    {
                        string[] idName = user.Split('|');
                        if (idName.Length == 2)
                        {
                            long userID = 0;
                            if (long.TryParse(idName[1], out userID))
                            {
                                users.Add(new Shared.Web.Common.Entities.IDNameItemWithStatus() { ID = userID, Name = idName[0].Trim() });

                            }
                        }
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// A null or empty value is ignored, so a default can never clear a system field. The name
        /// must match a case label exactly, including "StartData"; any other name is ignored.
        /// </summary>
        private void UpdateSystemFieldValueToItem(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template, string fieldName, string value)
        {
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateSystemFieldValueToItem Entering. docID:{0} , templateID:{1} , fieldName{2} , value:{3}", item.DocID, template.TemplateID, fieldName, value);

            if (!string.IsNullOrEmpty(value))
            {

                switch (fieldName)
                {
                    case "TO":

                        // TO is rebuilt as a list of IDNameItemWithStatus, while CC keeps the
                        // parsed list as returned.
                        item.TO = GetUsersDefault(value).Select(u => new Shared.Web.Common.Entities.IDNameItemWithStatus() { ID = u.ID, Name = u.Name }).ToList();
                        break;
                    case "CC":
                        item.CC = GetUsersDefault(value);
                        break;
                    case "Subject":
                        item.Subject = value;
                        break;
                    case "Description":
                        item.Description = value;
                        break;
                    case "StartData":
                        DateTime startDate;
                        // Text that DateTime.TryParse cannot read leaves StartDate unchanged.
                        if (DateTime.TryParse(value, out startDate))
                        {
                            item.StartDate = startDate;
                        }
                        break;
                    case "Duration":
                        int num;
                        // Duration is a whole number added to StartDate, which is set to the
                        // current local time first if it is empty. The unit depends on the
                        // template of the item itself, not on the template parameter. For example,
                        // a start of 09:00 and "3" give a due time of 12:00 when UseDateTime is
                        // true, and otherwise three days later.
                        if (Int32.TryParse(value, out num))
                        {
                            if (item.StartDate == null)
                                item.StartDate = DateTime.Now;
                            if (DashboardModal.Modal.UseDateTime(item.Template.ID))
                            {
                                item.DueDate = item.StartDate.Value.AddHours(num);

                            }
                            else
                            {
                                item.DueDate = item.StartDate.Value.AddDays(num);
                            }

                        }
                        break;

                    default:
                        break;
                }


            }
            SelraNia.Common.Logging.Log.GetLog().Debug("UpdateSystemFieldValueToItem Exiting.");


        }

        /// <summary>
        /// Reads the current value of the influencing field and asks InfluencingModal for the
        /// fields it drives. A Paragraph field sends its Value text, and a User field sends its
        /// Key, the comma-joined user IDs. If there is no value, or it is empty, the dictionary
        /// stays empty and nothing further changes.
        /// </summary>
        private void UpdateInfluencingFieldTablesToItem(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template, Shared.Web.Common.Entities.Templates.FieldsRelation fieldRelation, Shared.Web.Common.Entities.Templates.Field field)
        {
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateInfluencingFieldTablesToItem Entering. docID:{0} , templateID:{1}, fieldID:{2}.", item.DocID, template.TemplateID, fieldRelation.FieldID);


            Shared.Web.Common.Entities.Templates.FieldValue fieldValue = (item.FieldsValues).FirstOrDefault(f => f.FieldID == fieldRelation.FieldID);
            List<SelraNia.Common.Entities.IDValue> idValues = new List<SelraNia.Common.Entities.IDValue>();
            if (fieldValue != null)
            {
                if (field.DataType== (int)FieldDataTypeEnum.Paragraph)
                {
                    if (!string.IsNullOrEmpty(fieldValue.Value))
                        idValues = InfluencingModal.Modal.GetInfluencingValuesByStr(template, fieldRelation.FieldID, fieldValue.Value);

                }
                else if (field.DataType == (int)FieldDataTypeEnum.User)
                {
                    if (!string.IsNullOrEmpty(fieldValue.Key))
                        idValues = InfluencingModal.Modal.GetInfluencingValuesByStr(template, fieldRelation.FieldID, fieldValue.Key);

                }
            }
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (var idValue in idValues)
            {
                string id = idValue.ID.ToString();
                // If the lookup returns the same target ID twice, the first value is kept.
                if (!fields.ContainsKey(id))
                {
                    fields.Add(id, idValue.Value);
                }

            }


            UpdateInfluencingFieldsValues(item, template, fields);
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateInfluencingFieldTablesToItem Exiting");

        }


        /// <summary>
        /// Runs the table pass for every influencing relation whose field exists in the template
        /// and is a Paragraph or User field. Relations are handled in template order, so a later
        /// relation can overwrite a target set by an earlier one.
        /// </summary>
        public void UpdateInfluencingFieldsTablesToItem(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template)
        {
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateInfluencingFieldsTablesToItem Entering. docID:{0} , templateID:{1}.", item.DocID, template.TemplateID);

            foreach (Shared.Web.Common.Entities.Templates.FieldsRelation relation in template.FieldRelations)
            {
                if (relation.IsInfluencing)
                {

                    Shared.Web.Common.Entities.Templates.Field field = (template.Fields).FirstOrDefault(f => f.FieldID == relation.FieldID);
                    if (field != null)
                    {
                        if (field.DataType==(int)FieldDataTypeEnum.Paragraph || field.DataType == (int)FieldDataTypeEnum.User)
                        {
                            UpdateInfluencingFieldTablesToItem(item, template, relation, field);
                        }
                    }

                }
            }
            SelraNia.Common.Logging.Log.GetLog().Debug("UpdateInfluencingFieldsTablesToItem Exiting");

        }

        /// <summary>
        /// Maps the field's current value to its matching FieldDefaults. Each result key is the
        /// default's Name when CustomFieldID is -1, meaning a system field, and otherwise the
        /// CustomFieldID as text. A value that does not parse yields an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetFieldDefaultsByField(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template, Shared.Web.Common.Entities.Templates.Field field, Shared.Web.Common.Entities.Templates.FieldValue fieldValue)
        {
            List<Shared.Web.Common.Entities.Templates.FieldDefaults> fieldDefaults = template.FieldDefaults.Where(f => f.FieldID == field.FieldID).ToList();
            Dictionary<string, string> influencedFields = new Dictionary<string, string>();
            string fieldIDstr = null;
            if (field.DataType == (int)FieldDataTypeEnum.Integer)
            {
                long num = 0;
                if (long.TryParse(fieldValue.Value, out num))
                {
                    foreach (Shared.Web.Common.Entities.Templates.FieldDefaults fieldDefault in fieldDefaults)
                    {
                        if (fieldDefault.Range != null)
                        {
                            Shared.Web.Common.Entities.Templates.FieldDefaultRange range = JSONHelper.ToObject<Shared.Web.Common.Entities.Templates.FieldDefaultRange>(fieldDefault.Range);
                            // Both bounds are inclusive. With Lower 10 and Upper 20, the values
                            // 10, 15 and 20 match and 21 does not. When several ranges hit the
                            // same target, the first one in the list wins.
                            if (range != null && num >= range.Lower && num <= range.Upper)
                            {
                                fieldIDstr = fieldDefault.CustomFieldID == -1 ? fieldDefault.Name : fieldDefault.CustomFieldID.ToString();
                                if (!influencedFields.ContainsKey(fieldIDstr))
                                {
                                    influencedFields.Add(fieldIDstr, fieldDefault.Value);

                                }

                            }
                        }
                    }
                }
            }
            else if (field.DataType == (int)FieldDataTypeEnum.Alternative)
            {
                long alternativeID = 0;
                // Only defaults whose LookupID equals the selected alternative ID apply, and the
                // first default for each target wins.
                if (long.TryParse(fieldValue.Key, out alternativeID))
                {
                    foreach (Shared.Web.Common.Entities.Templates.FieldDefaults fieldDefault in fieldDefaults)
                    {
                        if (fieldDefault.LookupID == alternativeID)
                        {
                            fieldIDstr = fieldDefault.CustomFieldID == -1 ? fieldDefault.Name : fieldDefault.CustomFieldID.ToString();
                            if (!influencedFields.ContainsKey(fieldIDstr))
                            {
                                influencedFields.Add(fieldIDstr, fieldDefault.Value);

                            }
                        }
                    }
                }
            }
            else if (field.DataType == (int)FieldDataTypeEnum.Multiples)
            {
                // A null Key is treated as empty; it then splits into one blank entry that fails
                // to parse, so nothing is added. Selected IDs are handled in Key order.
                string[] ids = (fieldValue.Key ?? string.Empty).Split(',');
                foreach (string id in ids)
                {
                    long lookupID = 0;
                    if (long.TryParse(id, out lookupID))
                    {
                        foreach (Shared.Web.Common.Entities.Templates.FieldDefaults fieldDefault in fieldDefaults.Where(f => f.LookupID == lookupID))
                        {
                            fieldIDstr = fieldDefault.CustomFieldID == -1 ? fieldDefault.Name : fieldDefault.CustomFieldID.ToString();
                            // When a later selection hits a target that is already present, values
                            // are merged only for TO and CC or for a Multiples custom field. For
                            // any other target, the first value found stays.
                            if (influencedFields.ContainsKey(fieldIDstr))
                            {

                                string vals2Append = null;
                                if (fieldDefault.CustomFieldID == -1)
                                {
                                    if (fieldDefault.Name == "TO" || fieldDefault.Name == "CC")
                                    {
                                        vals2Append = fieldDefault.Value;

                                    }
                                }
                                else
                                {
                                    Shared.Web.Common.Entities.Templates.Field lookupCheck = template.Fields.FirstOrDefault(f => f.FieldID == fieldDefault.CustomFieldID);
                                    if (lookupCheck != null)
                                    {
                                        if (lookupCheck.DataType == (int)FieldDataTypeEnum.Multiples || (lookupCheck.DataType == (int)FieldDataTypeEnum.Multiples && lookupCheck.Extra == "1"))
                                        {
                                            vals2Append = fieldDefault.Value;


                                        }
                                    }
                                }
                                if (!string.IsNullOrEmpty(vals2Append))
                                {
                                    // The merge appends only comma-separated parts that are not
                                    // already present. For example, TO "A|1" merged with "A|1,B|2"
                                    // becomes "A|1,B|2". A null existing value starts from an
                                    // empty list.
                                    List<string> oldStrs = influencedFields[fieldIDstr] != null ? influencedFields[fieldIDstr].Split(',').ToList() : new List<string>();
                                    List<string> newStrs = vals2Append.Split(',').ToList();
                                    foreach (string strs2Add in newStrs)
                                    {
                                        if (!oldStrs.Contains(strs2Add))
                                        {
                                            oldStrs.Add(strs2Add);
                                        }
                                    }
                                    influencedFields[fieldIDstr] = string.Join(",", oldStrs);

                                }
                            }
                            else
                            {
                                // The first default seen for a target is stored as it is.
                                influencedFields.Add(fieldIDstr, fieldDefault.Value);

                            }

                        }
                    }

                }
            }
            return influencedFields;
        }




        /// <summary>
        /// Runs the defaults pass for one influencing field, using the value the item already holds
        /// for that field. If the item has no value for it, nothing changes.
        /// </summary>
        private void UpdateInfluencingFieldToItem(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template, Shared.Web.Common.Entities.Templates.FieldsRelation fieldRelation, Shared.Web.Common.Entities.Templates.Field field)
        {
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateInfluencingFieldToItem Entering. docID:{0} , templateID:{1}, fieldID:{2}.", item.DocID, template.TemplateID, fieldRelation.FieldID);


            Shared.Web.Common.Entities.Templates.FieldValue fieldValue = (item.FieldsValues).FirstOrDefault(f => f.FieldID == fieldRelation.FieldID);
            if (fieldValue != null)
            {
                Dictionary<string, string> fields = GetFieldDefaultsByField(item, template, field, fieldValue);

                UpdateInfluencingFieldsValues(item, template, fields);
            }
            SelraNia.Common.Logging.Log.GetLog().Debug("UpdateInfluencingFieldToItem Exiting");

        }

        /// <summary>
        /// Runs the defaults pass for every influencing relation whose field exists in the template
        /// and is an Alternative, Multiples or Integer field.
        /// </summary>
        private void UpdateInfluencingFieldsToItem(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.FullTemplate template)
        {
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateInfluencingFieldsToItem Entering. docID:{0} , templateID:{1}.", item.DocID, template.TemplateID);


            foreach (Shared.Web.Common.Entities.Templates.FieldsRelation relation in template.FieldRelations)
            {
                if (relation.IsInfluencing)
                {

                    Shared.Web.Common.Entities.Templates.Field field = (template.Fields).FirstOrDefault(f => f.FieldID == relation.FieldID);
                    if (field != null)
                    {
                        if (field.DataType == (int)FieldDataTypeEnum.Alternative || field.DataType == (int)FieldDataTypeEnum.Multiples || field.DataType == (int)FieldDataTypeEnum.Integer)
                        {
                            UpdateInfluencingFieldToItem(item, template, relation, field);
                        }
                    }

                }
            }
            SelraNia.Common.Logging.Log.GetLog().Debug("UpdateInfluencingFieldsToItem Exiting");


        }

        /// <summary>
        /// Public entry point for applying all influence rules to an item. It requires a template
        /// with a positive ID and skips the item silently otherwise. The table pass runs before the
        /// defaults pass, so defaults can overwrite targets the tables already set.
        /// </summary>
        public void UpdateInfluencingFieldsValuesToItem(Shared.Web.Common.Entities.Item item, PrincipalItem principal)
        {
            try
            {

                SelraNia.Common.Logging.Log.GetLog().DebugFormat("UpdateInfluencingFieldsValuesToItem Entering. docID:{0} , principalID:{1}", item.DocID, principal.PrincipalID);

                if (item.Template != null && item.Template.ID > 0)
                {
                    Shared.Web.Common.Entities.Templates.FullTemplate tmp = TemplateModal.Modal.GetTemplate(principal, 1, item.Template.ID, false);
                    if (tmp != null)
                    {
                        UpdateInfluencingFieldsTablesToItem(item, tmp);
                        UpdateInfluencingFieldsToItem(item, tmp);

                    }
                    else
                    {
                        // A template that cannot be loaded is logged at debug level, and the item
                        // is left unchanged.
                        SelraNia.Common.Logging.Log.GetLog().DebugFormat("This template does not exist. templateID:{0}, principalID:{1}, docID:{2}", item.Template.ID, principal.PrincipalID, item.DocID);

                    }

                }

                SelraNia.Common.Logging.Log.GetLog().Debug("UpdateInfluencingFieldsValuesToItem Exiting.");

            }
            catch (Exception e)
            {

                // Any exception is logged together with the item's JSON and then swallowed, so the
                // item may be left partly updated while the caller sees no error.
                SelraNia.Common.Logging.Log.GetLog().Error("UpdateInfluencingFieldsValuesToItem failed!. item:"+ JSONHelper.ToJSON(item), e);
            }
        }


    }
}
