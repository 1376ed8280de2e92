/*
 * Converts a document between two forms: a typed CDocDataSet with Docs, Users, Rights,
 * CustomFields and Attachments tables, and the flat Item entity. ToItem flattens the primary doc
 * row and joins the From, To and CC recipients into comma-separated id and name strings through
 * the private GetUsers overload. It also turns each custom field into a single string with
 * GetFieldKey. FromItem builds a fresh data set from an Item: it splits the recipient strings back
 * with the public GetUsers overload and parses field strings with GetDate, GetInt and GetDouble
 * according to the template field's data type. Both directions use the Config.JSONDate pattern, so
 * a date key written by ToItem parses back in FromItem.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using DbType = SelraNia.Common.Types.DbType;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;

namespace SelraNia.Server.Data.Dashboard.Converters
{
    public class CDocDataSetConverter
    {
        /// <summary>
        /// Builds an Item from the data set's primary doc. The recipient lists come from Rights
        /// rows filtered by right type, with names looked up in the Users table.
        /// </summary>
        public static Item ToItem(CDocDataSet cDoc)
        {
            var doc = cDoc.PrimaryDoc;
            var from = GetUsers(cDoc, DocRightsEnum.From);
            var to = GetUsers(cDoc, DocRightsEnum.To);
            var cc = GetUsers(cDoc, DocRightsEnum.CC);

            var item = new Item
            {
                DocID = doc.DocID,
                Subject = doc.Subject,
                Status = doc.Status,
                Priority = doc.Priority,
                DocType = doc.DocType,
                TemplateID = doc.CustomTemplateID,
                Description = doc.DescriptionHTML,
                ReminderMe = doc.InitiatorReminder,
                ReminderAll = doc.UserReminder,
                SplitToRecipients = cDoc.SplitToRecipients,
                FlowType = cDoc.FlowType,
                Reference = cDoc.PrimaryDoc.Reference,
                ParentIDs = new List<long>(),
                From = from.Value,
                FromIds = from.Key,
                TO = to.Value,
                TOIds = to.Key,
                CC = cc.Value,
                CCIds = cc.Key,
                StartDate = doc.StartDate,
                DueDate = doc.DueDate,
                OriginalDueDate = doc.OriginalDueDate,
                CreatedOn = doc.CreatedOn,
                ModifiedOn = doc.ModifiedOn
            };


            // Only the first DocParents row is copied; ParentIDs stays empty when there are none
            // and never holds more than one id here.
            if (cDoc.DocParents.Count > 0)
            {
                item.ParentIDs.Add(cDoc.DocParents[0].ParentID);
            }

            foreach (var customField in cDoc.CustomFields)
            {
                var fieldValue = new FieldValue()
                {
                    DocID = customField.DocID,
                    FieldID = customField.FieldID,
                    Key = GetFieldKey(customField),
                    PrincipalID = customField.PrincipalID,
                };
                // Key and Value hold the same string, so FromItem can read either one: it parses
                // Int and DropDown from Key, and Date, Double and String from Value.
                fieldValue.Value = fieldValue.Key;
                item.FieldsValues.Add(fieldValue);
            }

            return item;
        }

        /// <summary>
        /// Picks the typed column that matches FieldDataType and renders it as a string: Int and
        /// DropDown use IntValue, String, Admin and Bool use StringValue, and any other data type
        /// leaves an empty string.
        /// </summary>
        private static string GetFieldKey(CDocDataSet.CustomFieldsRow customField)
        {
            var key = "";
            switch (customField.FieldDataType)
            {
                case DbType.Int:
                    key = customField.IntValue.ToString();
                    break;
                case DbType.Date:
                    // Formatted with Config.JSONDate so that GetDate, which parses with the same
                    // pattern, can read the value back.
                    key = customField.DateValue.ToString(Config.JSONDate);
                    break;
                case DbType.Double:
                    // ToString without a format provider uses the current culture, as Double.Parse
                    // in GetDouble does, so the text round-trips only under the same culture.
                    key = customField.FloatValue.ToString();
                    break;
                case DbType.String:
                    key = customField.StringValue;
                    break;
                case DbType.DropDown:
                    key = customField.IntValue.ToString();
                    break;
                case DbType.Admin:
                case DbType.Bool:
                    key = customField.StringValue;
                    break;
            }

            return key;
        }

        /// <summary>
        /// Collects the principals holding the given right, in Rights row order, and wraps two
        /// comma-joined strings (ids first, names second) in a KeyValue. Example: rights rows (5,
        /// To) and (7, To) with Users rows 5 and 7 give the ids "5,7" and their two names joined
        /// the same way.
        /// </summary>
        private static KeyValue GetUsers(CDocDataSet cDoc, DocRightsEnum right)
        {
            List<long> usersIDs = new List<long>();
            List<string> usersNames = new List<string>();
            Dictionary<long, string> usersDic = new Dictionary<long, string>();
            foreach (CDocDataSet.UsersRow u in cDoc.Users.Rows)
            {
                // Users rows may repeat a PrincipalID, and Add throws on a duplicate key; this
                // check keeps only the first name seen.
                if (!usersDic.ContainsKey(u.PrincipalID))
                {
                    usersDic.Add(u.PrincipalID, u.PrincipalName);
                }
            }
            foreach (CDocDataSet.RightsRow row in cDoc.Rights.Rows)
            {
                if (row.Right == (int)right)
                {
                    usersIDs.Add(row.PrincipalID);
                    // The indexer throws KeyNotFoundException when a rights row names a principal
                    // with no Users row, so every rights principal must also appear in Users.
                    usersNames.Add(usersDic[row.PrincipalID]);
                }
            }

            string ids = String.Join(",", usersIDs.ToArray());
            string names = String.Join(",", usersNames.ToArray());
            KeyValue kv = new KeyValue(ids, names);
            return kv;
        }

        /// <summary>
        /// Builds a new CDocDataSet from an Item. templatesFields supplies each custom field's
        /// name, data type and usage for the item's template.
        /// </summary>
        public static CDocDataSet FromItem(Item item, TemplatesFields templatesFields)
        {
            var cdoc = new CDocDataSet();
            // Turns off constraint checking, so the rows below are added without unique or
            // foreign-key validation.
            cdoc.EnforceConstraints = false;

            var doc = cdoc.Docs.NewDocsRow();
            doc.DocID = item.DocID;
            doc.Subject = item.Subject;
            doc.Status = item.Status;
            doc.Priority = item.Priority;
            doc.DocType = item.DocType;
            doc.CustomTemplateID = item.TemplateID;
            doc.DescriptionHTML = item.Description;
            // Each missing nullable date is stored as DateTime.MinValue, because the row columns
            // take a plain DateTime.
            doc.InitiatorReminder = item.ReminderMe.HasValue ? item.ReminderMe.Value : DateTime.MinValue;
            doc.UserReminder = item.ReminderAll.HasValue ? item.ReminderAll.Value : DateTime.MinValue;
            doc.StartDate = item.StartDate.HasValue ? item.StartDate.Value : DateTime.MinValue;
            doc.DueDate = item.DueDate.HasValue ? item.DueDate.Value : DateTime.MinValue;
            doc.OriginalDueDate = item.OriginalDueDate.HasValue ? item.OriginalDueDate.Value : DateTime.MinValue;
            doc.CreatedOn = item.CreatedOn.HasValue ? item.CreatedOn.Value : DateTime.MinValue;
            doc.ModifiedOn = item.ModifiedOn.HasValue ? item.ModifiedOn.Value : DateTime.MinValue;
            doc.StatusDate = item.StatusDate.HasValue ? item.StatusDate.Value : DateTime.MinValue;

            cdoc.Docs.AddDocsRow(doc);
            cdoc.SplitToRecipients = item.SplitToRecipients;
            cdoc.FlowType = item.FlowType;
            cdoc.PrimaryDoc.Reference = item.Reference;

            AddUsersFromItem(item, cdoc);

            item.FieldsValues.ForEach(i =>
            {

                // An unknown FieldID gets a default Field and a missing relation gets a default
                // FieldsRelation, so the row is still added with whatever name, data type and
                // usage those defaults carry.
                var field = templatesFields.FieldsDic.ContainsKey(i.FieldID) ? templatesFields.FieldsDic[i.FieldID] : new Field();
                var fieldRelation = templatesFields.GetFieldsRelation(item.TemplateID, i.FieldID) ?? new FieldsRelation();
                
                var customField = cdoc.CustomFields.NewCustomFieldsRow();
                customField.PrincipalID = i.PrincipalID;
                customField.FieldID = i.FieldID;
                customField.FieldName = field.Name;
                customField.DocID = item.DocID;
                // StringValue starts as the key for every type; the String case then replaces it
                // with Value, and the Admin and Bool cases set the key again.
                customField.StringValue = i.Key;
                customField.FieldDataType = field.DataType;

                // Int and DropDown parse the key, while Date and Double parse the value. Example:
                // a Double field with Value "2.5" gets FloatValue 2.5 under a culture with a point
                // separator, and an empty value gives 0. Non-numeric text makes the parse throw.
                switch (field.DataType)
                {
                    case DbType.Int:
                        customField.IntValue = GetInt(i.Key);
                        customField.FieldDisplayString = customField.IntValue.ToString();
                        break;
                    case DbType.Date:
                        customField.DateValue = GetDate(i.Value);
                        // The display string uses the default DateTime format, not
                        // Config.JSONDate; an empty value shows DateTime.MinValue.
                        customField.FieldDisplayString = customField.DateValue.ToString();
                        break;
                    case DbType.Double:
                        customField.FloatValue = GetDouble(i.Value);
                        customField.FieldDisplayString = customField.FloatValue.ToString();
                        break;
                    case DbType.String:
                        customField.StringValue = i.Value;
                        customField.FieldDisplayString = customField.StringValue.ToString();
                        break;
                    case DbType.DropDown:
                        customField.IntValue = GetInt(i.Key);
                        // DropDown stores the parsed key as IntValue and displays Value, or an
                        // empty string when Value is null.
                        customField.FieldDisplayString = i.Value ?? "";
                        break;
                    case DbType.Admin:
                    case DbType.Bool:
                        customField.StringValue = i.Key;
                        customField.FieldDisplayString = i.Value ?? "";
                        break;
                }
                customField.FieldUsage = fieldRelation.Usage;

                cdoc.CustomFields.AddCustomFieldsRow(customField);
            });

            item.Attachments.ForEach(i =>
            {
                var attach = cdoc.Attachments.NewAttachmentsRow();
                attach.AttachID = i.AttachID;
                attach.Name = i.Name;
                attach.AttachType = (int)i.AttachType;
                // An attachment without a date is stamped with the local current time rather than
                // MinValue.
                attach.AttachedOn = i.AttachedOn.HasValue ? i.AttachedOn.Value : DateTime.Now;
                attach.AttachedBy = i.AttachedBy;
                attach.AttachedByDelegate = i.AttachedByDelegate;
                attach.BinaryData = i.BinaryData;
                attach.DisplayText = i.DisplayText;
                
                // Each attaching principal ends up with a Users row. FindByPrincipalID looks it up
                // by key, and when it is missing a bare row is added with only the id and the User
                // principal type.
                var user = cdoc.Users.FindByPrincipalID(attach.AttachedBy);
                if (user == null)
                {
                    user = cdoc.Users.NewUsersRow();
                    user.PrincipalID = attach.AttachedBy;
                    user.PrincipalType = (int)PrincipalTypeEnum.User;
                    cdoc.Users.AddUsersRow(user);
                }
                
                // A delegate equal to the attaching principal needs no second row; any other
                // delegate is added the same way.
                if (attach.AttachedBy != attach.AttachedByDelegate)
                {
                    var userDelegate = cdoc.Users.FindByPrincipalID(attach.AttachedByDelegate);
                    if (userDelegate == null)
                    {
                        userDelegate = cdoc.Users.NewUsersRow();
                        userDelegate.PrincipalID = attach.AttachedByDelegate;
                        userDelegate.PrincipalType = (int)PrincipalTypeEnum.User;
                        cdoc.Users.AddUsersRow(userDelegate);
                    }
                }
                
                cdoc.Attachments.AddAttachmentsRow(attach);
            });
            return cdoc;
        }

        /// <summary>
        /// Parses the item's three id and name string pairs into IDValue lists and passes each list
        /// to CDocHelper.SetDocUsers with its right, in the order From, To, CC.
        /// </summary>
        public static void AddUsersFromItem(Item item, CDocDataSet cDoc)
        {
            var fromUsers = GetUsers(item.FromIds, item.From);
            var toUsers = GetUsers(item.TOIds, item.TO);
            var ccUsers = GetUsers(item.CCIds, item.CC);
            CDocHelper.SetDocUsers(cDoc, fromUsers, DocRightsEnum.From);
            CDocHelper.SetDocUsers(cDoc, toUsers, DocRightsEnum.To);
            CDocHelper.SetDocUsers(cDoc, ccUsers, DocRightsEnum.CC);
        }

        /// <summary>
        /// Pairs two comma lists by position, trimming names and skipping ids that do not parse as
        /// a long. Example: ids "5,7" with names "a, b" give (5, "a") and (7, "b"). The result is
        /// empty when either string is null or empty, or when the parsed id count differs from the
        /// name count, as with ids "5,7" and names "a".
        /// </summary>
        public static List<IDValue> GetUsers(string ids, string names)
        {
            Log.GetLog().Debug("Entering GetUsers in CDocDataSetConverter, ids: " + ids + ", names: " + names);
            List<IDValue> users = new List<IDValue>();
            if (!String.IsNullOrEmpty(ids) && !String.IsNullOrEmpty(names))
            {
                List<string> idsArray = ids.Split(new string[] { "," }, StringSplitOptions.None).ToList<string>();
                List<long> idsParsed = new List<long>();
                long longValue;
                foreach (string s in idsArray)
                {
                    if (long.TryParse(s, out longValue))
                    {
                        idsParsed.Add(longValue);
                    }
                }

                List<string> namesArray = names.Split(new string[] { "," }, StringSplitOptions.None).ToList<string>();

                if (idsParsed.Count == namesArray.Count)
                {
                    for (int i=0; i<idsParsed.Count; i++)
                    {
                        long id = idsParsed[i];
                        string name = namesArray[i].Trim();
                        users.Add(new IDValue(id, name));                        
                    }
                }
            }
            Log.GetLog().Debug("Exiting GetUsers in CDocDataSetConverter, users count: " + users.Count);
            return users;
        }

        /// <summary>
        /// Null or empty text gives DateTime.MinValue, the same value FromItem stores for missing
        /// doc dates; any other text must match Config.JSONDate exactly, or ParseExact throws
        /// FormatException.
        /// </summary>
        public static DateTime GetDate(string str)
        {
            if( String.IsNullOrEmpty(str)) return DateTime.MinValue;
            
            var res = DateTime.ParseExact(str, Config.JSONDate, null);
            return res;
        }

        /// <summary>
        /// Does the same parse as GetDate but with no empty check, so null throws
        /// ArgumentNullException and an empty string throws FormatException.
        /// </summary>
        public static DateTime GetDateTIme(string str)
        {
            var res = DateTime.ParseExact(str, Config.JSONDate, null);
            return res;
        }

        /// <summary>
        /// Null or empty text gives 0; otherwise Int32.Parse throws on text that is not an integer
        /// or is outside the Int32 range.
        /// </summary>
        public static int GetInt(string str)
        {
            var res = 0;
            if (!String.IsNullOrEmpty(str))
            {
                res = Int32.Parse(str);
            }
            return res;
        }

        /// <summary>
        /// Null or empty text gives 0.0; otherwise Double.Parse reads the text with the current
        /// culture and throws FormatException on non-numeric input.
        /// </summary>
        public static double GetDouble(string str)
        {
            var res = 0.0;
            if (!String.IsNullOrEmpty(str))
            {
                res = Double.Parse(str);
            }
            return res;
        }
    }
}
