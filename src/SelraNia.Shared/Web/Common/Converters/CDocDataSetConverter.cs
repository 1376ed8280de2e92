/*
 * Translates an item between the web client's Item shape and the item data set, in both
 * directions. ToItem maps the primary row, resolves user names once from the Users rows, groups
 * the Rights rows by right kind, then gathers custom field rows, parent IDs and the child item
 * rows. FromItem works on a copy of the given set (or a new one), overwrites the primary row,
 * rewrites each right kind through SetUsers and replaces the primary item's custom rows through
 * AddCustomField. A missing date is null on the Item and DateTime.MinValue in the rows, and each
 * direction converts between the two. A field value carries a Key, the stored value as an
 * invariant-culture string, and a Value, the display text; AddCustomField turns them back into
 * typed columns using the templates' field definitions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using DbType = SelraNia.Common.Types.DbType;

namespace SelraNia.Shared.Web.Common.Converters
{
    /// <summary>
    /// Converts between the web client's Item and the item data set (CDocDataSet) the logic layer works on:
    /// the primary item row, its From / To / CC users (Users and Rights), its custom field values, its parents,
    /// and its sub-items (the other item rows).
    /// </summary>
    public static class CDocDataSetConverter
    {
        public static Item ToItem(CDocDataSet cDoc)
        {
            return ToItem(cDoc, true, true);
        }

        /// <summary>
        /// Parents are always included by this overload.
        /// </summary>
        public static Item ToItem(CDocDataSet cDoc, bool includeSubItems)
        {
            return ToItem(cDoc, includeSubItems, true);
        }

        /// <summary>
        /// The Item of the data set's primary item; with includeSubItems its other item rows become SubItems,
        /// with includeParents its parent rows become ParentIDs.
        /// </summary>
        public static Item ToItem(CDocDataSet cDoc, bool includeSubItems, bool includeParents)
        {
            // A null data set throws, but a set without a primary row gives null instead.
            if (cDoc == null)
            {
                throw new ArgumentNullException("cDoc");
            }

            CDocDataSet.DocsRow doc = cDoc.PrimaryDoc;
            if (doc == null)
            {
                return null;
            }

            Item item = ToItem(cDoc, doc);

            // Names are collected once so each right kind can map PrincipalID to a name without
            // scanning Users again; a principal with no Users row gets a null Name.
            Dictionary<long, string> names = GetUserNames(cDoc);
            List<IDNameItem> from = GetUsers(cDoc, names, DocRightsEnum.From);
            // Only the first From right by SortIndex is kept; with none, From is null.
            item.From = from.Count > 0 ? from[0] : null;
            // Each To user also carries the UserStatus of its To right row, which is 0 when the
            // row or the value is missing.
            item.TO = GetUsers(cDoc, names, DocRightsEnum.To)
                .Select(u => new IDNameItemWithStatus { ID = u.ID, Name = u.Name, Status = GetUserStatus(cDoc, u.ID, DocRightsEnum.To) })
                .ToList();
            item.CC = GetUsers(cDoc, names, DocRightsEnum.CC);

            item.FieldsValues = new List<FieldValue>();
            // Rows with no DocID, with the primary's DocID or with a DocID of 0 or below all count
            // as the primary item's values; FromItem deletes rows chosen by the same filter.
            foreach (CDocDataSet.CustomFieldsRow customField in cDoc.CustomFields.Rows.Cast<CDocDataSet.CustomFieldsRow>()
                .Where(r => r.RowState != DataRowState.Deleted && (r.IsNull("DocID") || r.DocID == doc.DocID || r.DocID <= 0)))
            {
                // The primary's DocID is passed so that rows with a null DocID report it.
                item.FieldsValues.Add(ToFieldValue(customField, doc.DocID));
            }

            item.ParentIDs = new List<long>();
            if (includeParents)
            {
                // Deleted rows are skipped here and in every other loop, since reading the current
                // values of a Deleted DataRow throws.
                foreach (CDocDataSet.DocParentsRow parent in cDoc.DocParents.Rows.Cast<CDocDataSet.DocParentsRow>().Where(r => r.RowState != DataRowState.Deleted))
                {
                    item.ParentIDs.Add(parent.ParentID);
                }
            }

            item.SubItems = new List<Item>();
            if (includeSubItems)
            {
                // A sub-item's ParentIDs is only the primary's ID, whatever includeParents says.
                // Its field values are only rows whose DocID equals the child's exactly, so
                // null-DocID rows stay with the primary. Sub-items get no From, TO or CC.
                foreach (CDocDataSet.DocsRow child in cDoc.GetChildDocRows().Where(r => r.RowState != DataRowState.Deleted))
                {
                    Item subItem = ToItem(cDoc, child);
                    subItem.ParentIDs = new List<long> { doc.DocID };
                    subItem.FieldsValues = cDoc.CustomFields.Rows.Cast<CDocDataSet.CustomFieldsRow>()
                        .Where(r => r.RowState != DataRowState.Deleted && !r.IsNull("DocID") && r.DocID == child.DocID)
                        .Select(r => ToFieldValue(r, child.DocID))
                        .ToList();
                    item.SubItems.Add(subItem);
                }
            }

            return item;
        }

        /// <summary>
        /// A new data set with the item as its primary item. The templates' fields give the custom values their types.
        /// </summary>
        public static CDocDataSet FromItem(Item item, TemplatesFields templatesFields)
        {
            return FromItem(null, item, templatesFields);
        }

        /// <summary>
        /// The item written into a copy of the original data set (or a new one): the primary row's values, the
        /// From / To / CC users and the custom field values are replaced by the item's.
        /// </summary>
        public static CDocDataSet FromItem(CDocDataSet original, Item item, TemplatesFields templatesFields)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Copy leaves the caller's set unchanged. Constraint checks are switched off for the
            // rewrite and are not switched back on here, so the returned set has them disabled.
            CDocDataSet cdoc = original == null ? new CDocDataSet() : (CDocDataSet)original.Copy();
            cdoc.EnforceConstraints = false;

            CDocDataSet.DocsRow doc = cdoc.PrimaryDoc;
            // Without a primary row, a new one is made with the item's DocID and marked primary.
            if (doc == null)
            {
                doc = cdoc.Docs.NewDocsRow();
                doc.DocID = item.DocID;
                doc.IsPrimary = true;
                cdoc.Docs.AddDocsRow(doc);
            }

            doc.Subject = item.Subject;
            doc.Status = item.Status;
            doc.Priority = item.Priority;
            doc.DocType = item.DocType;
            doc.CustomTemplateID = item.TemplateID;
            doc.DescriptionHTML = item.Description;
            // Plain text is taken from the item when it is given or when there is no HTML;
            // otherwise the HTML is stripped of tags. Example: DescriptionText null and
            // Description "<b>Hi</b>" gives stripped text; an empty Description copies
            // DescriptionText even when it is null.
            if (item.DescriptionText != null || string.IsNullOrEmpty(item.Description))
            {
                doc.DescriptionText = item.DescriptionText;
            }
            else
            {
                doc.DescriptionText = HtmlHelper.HtmlStripTags(item.Description, true, true);
            }

            doc.Reference = item.Reference;
            // Null dates are stored as MinValue, which Date reads back as null, so a missing date
            // survives the round trip.
            doc.InitiatorReminder = item.ReminderMe ?? DateTime.MinValue;
            doc.UserReminder = item.ReminderAll ?? DateTime.MinValue;
            doc.StartDate = item.StartDate ?? DateTime.MinValue;
            doc.DueDate = item.DueDate ?? DateTime.MinValue;
            doc.OriginalDueDate = item.OriginalDueDate ?? DateTime.MinValue;
            doc.CreatedOn = item.CreatedOn ?? DateTime.MinValue;
            doc.ModifiedOn = item.ModifiedOn ?? DateTime.MinValue;
            doc.StatusDate = item.StatusDate ?? DateTime.MinValue;

            // Each right kind is cleared and rewritten, and a null list just clears it. Only the
            // ID and Name of To users are kept, so the new To rows get no UserStatus.
            SetUsers(cdoc, item.From == null ? new List<IDNameItem>() : new List<IDNameItem> { item.From }, DocRightsEnum.From);
            SetUsers(cdoc, item.TO == null ? new List<IDNameItem>() : item.TO.Select(u => new IDNameItem { ID = u.ID, Name = u.Name }).ToList(), DocRightsEnum.To);
            SetUsers(cdoc, item.CC ?? new List<IDNameItem>(), DocRightsEnum.CC);

            // A null FieldsValues leaves the existing custom rows as they are; an empty list
            // deletes the primary's rows and adds none.
            if (item.FieldsValues != null)
            {
                // ToList is needed because deleting a row still in the Added state removes it from
                // Rows, which would break a live enumeration.
                foreach (CDocDataSet.CustomFieldsRow old in cdoc.CustomFields.Rows.Cast<CDocDataSet.CustomFieldsRow>()
                    .Where(r => r.RowState != DataRowState.Deleted && (r.IsNull("DocID") || r.DocID == doc.DocID || r.DocID <= 0)).ToList())
                {
                    old.Delete();
                }

                foreach (FieldValue value in item.FieldsValues)
                {
                    AddCustomField(cdoc, item, doc.DocID, value, templatesFields);
                }
            }

            return cdoc;
        }

        #region Private

        /// <summary>
        /// Null numeric columns become 0. Only the row's own columns are mapped; callers fill in
        /// users, fields, parents and sub-items.
        /// </summary>
        private static Item ToItem(CDocDataSet cDoc, CDocDataSet.DocsRow doc)
        {
            return new Item
            {
                DocID = doc.DocID,
                Subject = doc.Subject,
                Status = doc.IsNull("Status") ? 0 : doc.Status,
                Priority = doc.IsNull("Priority") ? 0 : doc.Priority,
                DocType = doc.IsNull("DocType") ? 0 : doc.DocType,
                TemplateID = doc.IsNull("CustomTemplateID") ? 0 : doc.CustomTemplateID,
                Description = doc.DescriptionHTML,
                DescriptionText = doc.DescriptionText,
                Reference = doc.Reference,
                ReminderMe = Date(doc, "InitiatorReminder"),
                ReminderAll = Date(doc, "UserReminder"),
                StartDate = Date(doc, "StartDate"),
                DueDate = Date(doc, "DueDate"),
                OriginalDueDate = Date(doc, "OriginalDueDate"),
                CreatedOn = Date(doc, "CreatedOn"),
                ModifiedOn = Date(doc, "ModifiedOn"),
                StatusDate = Date(doc, "StatusDate"),
                TStamp = doc.IsNull("TStamp") ? 0 : doc.TStamp
            };
        }

        /// <summary>
        /// The result is null when the column is absent from the table, null, or MinValue, the
        /// value FromItem writes for a missing date.
        /// </summary>
        private static DateTime? Date(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row.IsNull(column))
            {
                return null;
            }

            DateTime value = (DateTime)row[column];
            return value == DateTime.MinValue ? (DateTime?)null : value;
        }

        /// <summary>
        /// When a PrincipalID repeats, the first name found wins.
        /// </summary>
        private static Dictionary<long, string> GetUserNames(CDocDataSet cDoc)
        {
            var names = new Dictionary<long, string>();
            foreach (CDocDataSet.UsersRow user in cDoc.Users.Rows.Cast<CDocDataSet.UsersRow>().Where(r => r.RowState != DataRowState.Deleted))
            {
                if (!names.ContainsKey(user.PrincipalID))
                {
                    names.Add(user.PrincipalID, user.PrincipalName);
                }
            }

            return names;
        }

        /// <summary>
        /// Rows are sorted by SortIndex, with null as 0; OrderBy is stable, so ties keep the table
        /// order.
        /// </summary>
        private static List<IDNameItem> GetUsers(CDocDataSet cDoc, Dictionary<long, string> names, DocRightsEnum right)
        {
            return cDoc.Rights.Rows.Cast<CDocDataSet.RightsRow>()
                .Where(r => r.RowState != DataRowState.Deleted && r.Right == (int)right)
                .OrderBy(r => r.IsNull("SortIndex") ? 0 : r.SortIndex)
                .Select(r => new IDNameItem { ID = r.PrincipalID, Name = names.ContainsKey(r.PrincipalID) ? names[r.PrincipalID] : null })
                .ToList();
        }

        /// <summary>
        /// The row is found by the principal and right pair; a missing row or status gives 0.
        /// </summary>
        private static int GetUserStatus(CDocDataSet cDoc, long principalID, DocRightsEnum right)
        {
            CDocDataSet.RightsRow row = cDoc.Rights.FindByPrincipalIDRight(principalID, (int)right);
            return row == null || row.IsNull("UserStatus") ? 0 : row.UserStatus;
        }

        /// <summary>
        /// All rows of this right are deleted, then one row is added per non-null user with
        /// SortIndex 0, 1, 2… in list order; for [A, B], A gets 0 and B gets 1. A Users row is
        /// added only when the principal has none, so existing names are not updated, and Users
        /// rows no longer referenced stay.
        /// </summary>
        private static void SetUsers(CDocDataSet cDoc, List<IDNameItem> users, DocRightsEnum right)
        {
            foreach (CDocDataSet.RightsRow old in cDoc.Rights.Rows.Cast<CDocDataSet.RightsRow>()
                .Where(r => r.RowState != DataRowState.Deleted && r.Right == (int)right).ToList())
            {
                old.Delete();
            }

            int index = 0;
            // Null entries are skipped and do not use up an index.
            foreach (IDNameItem user in users.Where(u => u != null))
            {
                CDocDataSet.UsersRow userRow = cDoc.Users.FindByPrincipalID(user.ID);
                if (userRow == null)
                {
                    userRow = cDoc.Users.NewUsersRow();
                    userRow.PrincipalID = user.ID;
                    userRow.PrincipalName = user.Name;
                    userRow.PrincipalType = (int)PrincipalTypeEnum.User;
                    cDoc.Users.AddUsersRow(userRow);
                }

                CDocDataSet.RightsRow rightRow = cDoc.Rights.NewRightsRow();
                rightRow.PrincipalID = user.ID;
                rightRow.Right = (int)right;
                rightRow.SortIndex = index++;
                cDoc.Rights.AddRightsRow(rightRow);
            }
        }

        /// <summary>
        /// Value is the Key for Date, Double and String fields or when there is no display string;
        /// otherwise it is the display string. Example: a DropDown with IntValue 3 and display
        /// "High" gives Key "3" and Value "High".
        /// </summary>
        private static FieldValue ToFieldValue(CDocDataSet.CustomFieldsRow customField, long docID)
        {
            string key = GetFieldKey(customField);
            return new FieldValue
            {
                DocID = customField.IsNull("DocID") ? docID : customField.DocID,
                FieldID = customField.FieldID,
                PrincipalID = customField.IsNull("PrincipalID") ? 0 : customField.PrincipalID,
                Key = key,
                Value = customField.IsNull("FieldDisplayString") || customField.FieldDataType == DbType.Date
                    || customField.FieldDataType == DbType.Double || customField.FieldDataType == DbType.String
                    ? key : customField.FieldDisplayString
            };
        }

        /// <summary>
        /// A Date of MinValue counts as empty. String and any other type return StringValue
        /// unchanged.
        /// </summary>
        private static string GetFieldKey(CDocDataSet.CustomFieldsRow customField)
        {
            switch (customField.FieldDataType)
            {
                case DbType.Int:
                case DbType.DropDown:
                    return customField.IsNull("IntValue") ? null : customField.IntValue.ToString(CultureInfo.InvariantCulture);
                case DbType.Date:
                    return customField.IsNull("DateValue") || customField.DateValue == DateTime.MinValue
                        ? null : customField.DateValue.ToString(JSONHelper.JSONDate, CultureInfo.InvariantCulture);
                case DbType.Double:
                    return customField.IsNull("FloatValue") ? null : customField.FloatValue.ToString(CultureInfo.InvariantCulture);
                default:
                    return customField.StringValue;
            }
        }

        /// <summary>
        /// The field definition is looked up by FieldID; an unknown field is treated as a String
        /// with no name.
        /// </summary>
        private static void AddCustomField(CDocDataSet cdoc, Item item, long docID, FieldValue value, TemplatesFields templatesFields)
        {
            Field field = null;
            if (templatesFields != null && templatesFields.FieldsDic != null)
            {
                templatesFields.FieldsDic.TryGetValue(value.FieldID, out field);
            }

            CDocDataSet.CustomFieldsRow customField = cdoc.CustomFields.NewCustomFieldsRow();
            customField.DocID = docID;
            customField.FieldID = value.FieldID;
            customField.PrincipalID = value.PrincipalID;
            customField.FieldName = field == null ? null : field.Name;
            // Key is written first as the string value; the String case below replaces it with
            // Value when one is given.
            customField.StringValue = value.Key;

            int dataType = field == null ? DbType.String : field.DataType;
            customField.FieldDataType = dataType;
            switch (dataType)
            {
                case DbType.Int:
                    bool flag;
                    // "true" or "false", in any case, give 1 or 0. Any other text is parsed as a
                    // number and truncated toward zero, so "2.9" gives 2, and unparseable text
                    // gives 0.
                    customField.IntValue = bool.TryParse(value.Key, out flag) ? (flag ? 1 : 0) : (int)ParseDouble(value.Key);
                    customField.FieldDisplayString = customField.IntValue.ToString(CultureInfo.InvariantCulture);
                    break;
                case DbType.Date:
                    // The date is parsed from the display Value, falling back to Key, while the
                    // display string keeps Value as given, null included.
                    customField.DateValue = ParseDate(value.Value ?? value.Key);
                    customField.FieldDisplayString = value.Value;
                    break;
                case DbType.Double:
                    customField.FloatValue = ParseDouble(value.Value ?? value.Key);
                    customField.FieldDisplayString = customField.FloatValue.ToString(CultureInfo.InvariantCulture);
                    break;
                case DbType.String:
                    customField.StringValue = value.Value ?? value.Key;
                    customField.FieldDisplayString = customField.StringValue;
                    break;
                case DbType.DropDown:
                    // The drop-down's ID comes from Key and its label from Value.
                    customField.IntValue = (int)ParseDouble(value.Key);
                    customField.FieldDisplayString = value.Value ?? string.Empty;
                    break;
                default:
                    customField.FieldDisplayString = value.Value ?? string.Empty;
                    break;
            }

            // The usage comes from the relation keyed "templateID_fieldID", so template 12 and
            // field 7 look up "12_7". With no relation, FieldUsage stays unset.
            FieldsRelation relation = FindRelation(templatesFields, item.TemplateID, value.FieldID);
            if (relation != null)
            {
                customField.FieldUsage = relation.Usage;
            }

            cdoc.CustomFields.AddCustomFieldsRow(customField);
        }

        private static FieldsRelation FindRelation(TemplatesFields templatesFields, long templateID, long fieldID)
        {
            if (templatesFields == null || templatesFields.FieldsRelationsDic == null)
            {
                return null;
            }

            FieldsRelation relation;
            if (templatesFields.FieldsRelationsDic.TryGetValue(templateID + "_" + fieldID, out relation))
            {
                return relation;
            }

            return null;
        }

        /// <summary>
        /// The JSON formats and "yyyy-MM-dd" are tried exactly, then a general invariant-culture
        /// parse. Empty or unparseable text gives MinValue, which ToItem reads as no date.
        /// </summary>
        private static DateTime ParseDate(string text)
        {
            DateTime value;
            if (string.IsNullOrEmpty(text))
            {
                return DateTime.MinValue;
            }

            if (DateTime.TryParseExact(text, new[] { JSONHelper.JSONDate, JSONHelper.JSONDateNoT, "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                return value;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse as 1.5 whatever the server's culture is. Null or
        /// unparseable text gives 0.
        /// </summary>
        private static double ParseDouble(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        #endregion
    }
}
