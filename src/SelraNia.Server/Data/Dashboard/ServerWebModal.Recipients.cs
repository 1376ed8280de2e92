/*
 * Works out who a data item is sent to, or how it is split into several sends, from the split
 * bookmark of the item's template. The GetRecipientIDsToItem* methods read that bookmark from
 * templatesFields.TemplatesDic and split it on '_'. They then hand off to
 * GetRecipientsFromBookmark, ReturnIdsOrganizationalField or ReturnIdsABR, which collect principal
 * IDs from the item itself or from related items. Each collected ID then goes through
 * GetGroupMembers, which replaces group principals with their members from PrincipalCache. With
 * toThrowException set, fewer than two resulting entries raise a LogicException.
 * GetGroupMembersByMail and AddPDFPreviewAttachment are separate helpers: one queries group
 * members' emails by a group address, the other attaches a PDF preview for templates listed in a
 * server setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Web;
using NPoco;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Shared.Resources;
using SelraNia.Server.Common;
using SelraNia.Server.Calculations;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Resources;
using SelraNia.Shared.Resources.Enums;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using LookupValue = SelraNia.Common.Entities.LookupValue;
using Attachment = SelraNia.Shared.Web.Common.Entities.Attachment;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Gets the recipients from bookmark.
        /// </summary>
        /// <param name="Bookmark">The bookmark.</param>
        /// <param name="item">The item.</param>
        /// <param name="templateFields">The tempalteFields.</param>
        /// <returns></returns>
        private string GetRecipientsFromBookmark(string Bookmark, Item item, TemplatesFields templateFields)
        {
            string recipients = "";
            // The bookmark is expected in brackets: Substring drops the first and last character,
            // so "[ab_123]" becomes "ab_123" and splits to ["ab","123"]. A bookmark of fewer than
            // two characters makes Substring throw.
            string[] arr = Bookmark.Substring(1, Bookmark.Length - 2).Split(new char[] { '_' });
            // With one part or fewer nothing is read, recipients stays empty and the check at the
            // end throws SplitRecipientError1.
            if (arr.Length > 1)
            {
                long fieldID;
                switch (arr[0].ToLower())
                {
                    // ab_<number> reads a multiple-resources field of the item, and ab_to and
                    // ab_cc read its TO and CC lists. Any other second part leaves recipients
                    // empty and ends in SplitRecipientError1.
                    case "ab":
                        if (long.TryParse(arr[1], out fieldID))
                        {
                            try
                            {
                                // The field has to be defined in templateFields and have a value
                                // on the item. If either is missing, or the field has another data
                                // type, SplitRecipientError3 is thrown.
                                Field field = templateFields.FieldsDic.ContainsKey(fieldID) ? templateFields.FieldsDic[fieldID] : null;
                                FieldValue fv = item.FieldsValues.Where(i => i.FieldID == fieldID).FirstOrDefault();
                                if (fv != null && field != null && field.DataType == (short)SelraNia.Shared.Web.Resources.Enums.FieldDataType.MultipleResourcesField)
                                {
                                    if (!string.IsNullOrEmpty(fv.Key))
                                    {
                                        // The stored Key is a comma-separated ID list, rewritten
                                        // with ';' to match SplitRecipients, e.g. "5,7" becomes
                                        // "5;7". An empty Key leaves recipients empty, which later
                                        // throws SplitRecipientError1.
                                        recipients = string.Join(";", fv.Key.Split(','));
                                    }
                                }
                                else
                                {
                                    throw new LogicException(ValidationError.SplitRecipientError3, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                                }
                            }
                            catch (Exception e)
                            {
                                // Only LogicException is rethrown. Other failures are logged and
                                // swallowed, leaving recipients empty so the final check raises
                                // SplitRecipientError1 instead.
                                Log.Error("Failed to split recipients according the field " + fieldID, e);
                                if (e is LogicException)
                                {
                                    throw e;
                                }
                            }
                        }
                        else if (arr[1].ToLower() == "to")
                        {
                            // IDs are joined with ';', e.g. TO principals 5 and 7 give "5;7".
                            recipients = string.Join(";", item.TO.Select(x => x.ID));
                        }
                        else if (arr[1].ToLower() == "cc")
                        {
                            // An item with no CC entries leaves recipients empty, which ends in
                            // SplitRecipientError1.
                            if (item.CC != null && item.CC.Count > 0)
                            {
                                recipients = string.Join(";", item.CC.Select(x => x.ID));
                            }
                        }
                        break;
                    // A prefix other than "ab" (compared case-insensitively) is rejected with
                    // SplitRecipientError2.
                    default:
                        throw new LogicException(ValidationError.SplitRecipientError2, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                }
            }
            // Callers always get a non-empty ';'-separated string, because every path that found
            // nothing ends here.
            if (string.IsNullOrEmpty(recipients))
            {
                throw new LogicException(ValidationError.SplitRecipientError1, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
            }
            return recipients;
        }

        /// <summary>
        /// Returns the ids organizational field.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="linkFieldID">The link field id.</param>
        /// <param name="field">The field.</param>
        /// <param name="templateFields">The template fields.</param>
        /// <returns></returns>
        Dictionary<long, string> ReturnIdsOrganizationalField(Item item, long linkFieldID, string field, TemplatesFields templateFields)
        {
            // Maps each related item ID to a comma-separated list of principal IDs read from that
            // item.
            Dictionary<long, string> dic = new Dictionary<long, string>();
            // The Key of linkFieldID's value on the item holds comma-separated lookup value IDs,
            // and each lookup value's own Key is the ID of a related item. For example Key "10,11"
            // leads to lookup values 10 and 11; if their Keys are "501" and "502", items 501 and
            // 502 are read.
            FieldValue fieldV = item.FieldsValues.Where(i => i.FieldID == linkFieldID).FirstOrDefault();
            try
            {
                if (fieldV != null && !string.IsNullOrEmpty(fieldV.Key))
                {
                    // Empty entries are dropped. Entries that are not numbers, lookup values not
                    // found in LookupValueCache, and lookup Keys that are not numbers are all
                    // skipped without error.
                    string[] str = fieldV.Key.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var item1 in str)
                    {
                        long l;
                        if (long.TryParse(item1, out l))
                        {
                            LookupValue lookupValue = LookupValueCache.GetLookupValue(l);
                            if (lookupValue != null)
                            {
                                string itemId = lookupValue.Key;
                                long l1;
                                if (long.TryParse(itemId, out l1))
                                {
                                    Log.Debug("Getting item " + l1);
                                    // The related item is loaded through the shared WebModal
                                    // instance with a fixed principal and role, not one passed in
                                    // by the caller.
                                    Item i =  WebModal.Modal.GetItem(new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.ABUser.ToString() }, 1, l1, true, -1, false, null, null);
                                    Log.Debug("Getting value from related item " + l1);
                                    long fieldID;
                                    // field selects what to read on the related item: a numeric
                                    // field ID, "to" or "cc". Any other text throws
                                    // SplitRecipientError1.
                                    if (long.TryParse(field, out fieldID))
                                    {
                                        try
                                        {
                                            // The field must be a multiple-resources field in
                                            // templateFields, or SplitRecipientError3 is thrown.
                                            // If the related item has no value for the field, fv
                                            // is null, reading fv.Key throws, and the catch below
                                            // logs it before the loop moves on.
                                            Field field1 = templateFields.FieldsDic.ContainsKey(fieldID) ? templateFields.FieldsDic[fieldID] : null;
                                            FieldValue fv = i.FieldsValues.Where(x => x.FieldID == fieldID).FirstOrDefault();
                                            if (field1 != null && field1.DataType == (short)SelraNia.Shared.Web.Resources.Enums.FieldDataType.MultipleResourcesField)
                                            {
                                                if (!string.IsNullOrEmpty(fv.Key))
                                                {
                                                    // Dictionary.Add throws when the item ID is already
                                                    // present. Here that lands in the inner catch, is
                                                    // logged, and that entry is skipped.
                                                    dic.Add(l1, fv.Key);
                                                }
                                            }
                                            else
                                            {
                                                throw new LogicException(ValidationError.SplitRecipientError3, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                                            }

                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("Failed to split recipients according the field " + fieldID + " from the related item " + l1, e);
                                            // LogicException propagates to the outer catch, which
                                            // rethrows it. Other exceptions only skip this related
                                            // item.
                                            if (e is LogicException)
                                            {
                                                throw e;
                                            }
                                        }
                                    }
                                    else if (field.ToLower() == "to")
                                    {
                                        // TO IDs are joined with ',' here, unlike the ';' in
                                        // GetRecipientsFromBookmark, because callers split these
                                        // values on ','. A repeated item ID makes Add throw
                                        // outside the inner try, so the outer catch logs it and
                                        // returns the entries gathered so far.
                                        dic.Add(l1, string.Join(",", i.TO.Select(x => x.ID)));
                                    }
                                    else if (field.ToLower() == "cc")
                                    {
                                        // A related item with no CC entries adds nothing for that
                                        // item.
                                        if (i.CC != null && i.CC.Count > 0)
                                        {
                                            dic.Add(l1, string.Join(",", i.CC.Select(x => x.ID)));
                                        }
                                    }
                                    else
                                    {
                                        throw new LogicException(ValidationError.SplitRecipientError1, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A non-logic failure ends the whole loop, and the method returns whatever the
                // dictionary holds at that point.
                Log.Error("Failed to split recipients according the related field " + linkFieldID, e);
                if (e is LogicException)
                {
                    throw e;
                }
            }
            return dic;
        }

        /// <summary>
        /// Returns the IDs ABR
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="linkFieldID">The link field id.</param>
        /// <param name="field">The field.</param>
        /// <param name="templateFields">The template fields.</param>
        /// <returns></returns>
        Dictionary<long, string> ReturnIdsABR(Item item, long linkFieldID, string field, TemplatesFields templateFields)
        {
            // Returns the same shape as ReturnIdsOrganizationalField. The related item IDs come
            // from the display Value of linkFieldID instead of from lookup values.
            Dictionary<long, string> dic = new Dictionary<long, string>();
            FieldValue fieldV = item.FieldsValues.Where(i => i.FieldID == linkFieldID).FirstOrDefault();
            try
            {
                if (fieldV != null && !string.IsNullOrEmpty(fieldV.Value))
                {
                    // The Value is split on "||" into entries, and each entry on '|', with the
                    // second part taken as the item ID: "A|501||B|502" yields items 501 and 502.
                    // Entries without a '|' or with a non-numeric second part are skipped.
                    string[] strArr = fieldV.Value.Split(new string[] { "||" }, StringSplitOptions.None);
                    foreach (string str in strArr)
                    {
                        string[] arr = str.Split('|');
                        if (arr.Length > 1)
                        {
                            string itemId = arr[1];
                            long l1;
                            if (long.TryParse(itemId, out l1))
                            {
                                Log.Debug("Getting item " + l1);
                                // The item is loaded with the same fixed principal and role as in
                                // ReturnIdsOrganizationalField. The field handling that follows
                                // matches that method, including the behaviour on a null fv and on
                                // a repeated item ID.
                                Item i = WebModal.Modal.GetItem(new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.ABUser.ToString() }, 1, l1, true, -1, false, null, null);
                                Log.Debug("Getting value from related item " + l1);
                                long fieldID;
                                if (long.TryParse(field, out fieldID))
                                {
                                    try
                                    {
                                        Field field1 = templateFields.FieldsDic.ContainsKey(fieldID) ? templateFields.FieldsDic[fieldID] : null;
                                        FieldValue fv = i.FieldsValues.Where(x => x.FieldID == fieldID).FirstOrDefault();
                                        if (field1 != null && field1.DataType == (short)SelraNia.Shared.Web.Resources.Enums.FieldDataType.MultipleResourcesField)
                                        {
                                            if (!string.IsNullOrEmpty(fv.Key))
                                            {
                                                dic.Add(l1, fv.Key);
                                            }
                                        }
                                        else
                                        {
                                            throw new LogicException(ValidationError.SplitRecipientError3, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("Failed to split recipients according the field " + fieldID + " from the related item " + l1, e);
                                        if (e is LogicException)
                                        {
                                            throw e;
                                        }
                                    }
                                }
                                else if (field.ToLower() == "to")
                                {
                                    // Joined with ',' because GetRecipientIDsToItemBookmarkABR
                                    // splits these values on ','.
                                    dic.Add(l1, string.Join(",", i.TO.Select(x => x.ID)));
                                }
                                else if (field.ToLower() == "cc")
                                {
                                    if (i.CC != null && i.CC.Count > 0)
                                    {
                                        dic.Add(l1, string.Join(",", i.CC.Select(x => x.ID)));
                                    }
                                }
                                else
                                {
                                    throw new LogicException(ValidationError.SplitRecipientError1, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to split recipients according the related field " + linkFieldID, e);
                if (e is LogicException)
                {
                    throw e;
                }
            }
            return dic;
        }

        /// <summary>
        /// Splits the recipients.
        /// </summary>
        /// <param name="str">The STR.</param>
        /// <returns></returns>
        private string[] SplitRecipients(string str)
        {
            // RemoveEmptyEntries drops blanks left by repeated or trailing separators, so "5;;7;"
            // gives ["5","7"]. Only ';' separates entries; commas inside an entry are left for
            // GetGroupMembers(string).
            List<string> list = str.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return list.ToArray();
        }

        /// <summary>
        /// Builds one entry per related item for a split by an organizational unit field: the key
        /// is the related item ID and the value the comma-separated, group-expanded principal IDs.
        /// Entries are produced only when the bookmark has three parts and its second part equals
        /// the OrganizationalUnitFieldID server setting; otherwise the result is empty.
        /// </summary>
        private Dictionary<long, string> GetRecipientIDsToItemBookmarkOrganizationalField(Item item, TemplatesFields templatesFields, bool toThrowException = true)
        {
            Dictionary<long, string> LLV = new Dictionary<long, string>();
            // field names the bookmark part shown in the error message. It stays "to" if parsing
            // fails.
            string field = "to";
            try
            {
                // Templates absent from TemplatesDic fall back to "[ab_to]". That bookmark has
                // only two parts, so it yields no entries here.
                string bk = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";
                string[] arr = bk.Substring(1, bk.Length - 2).Split(new char[] { '_' });
                // Example: "[ab_45_67]" gives ["ab","45","67"]. If OrganizationalUnitFieldID is
                // 45, lookup values in field 45 point to related items, and field 67 of each is
                // read.
                if (arr.Length > 2)
                {
                    string linkFieldID = arr[1];
                    field = arr[1];
                    // The setting is compared as text, so its value must print exactly as the
                    // bookmark part, e.g. "45".
                    if (SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", -1L).ToString() == linkFieldID)
                    {
                        field = field + "_" + arr[2];
                        LLV = ReturnIdsOrganizationalField(item, long.Parse(arr[1]), arr[2], templatesFields);
                    }
                }
            }
            catch (Exception e)
            {
                // Only LogicException escapes. Other failures while parsing, such as a null or
                // one-character SplitBookmark, leave LLV empty.
                if (e is LogicException)
                {
                    throw e;
                }
            }
            var dic = new Dictionary<long, string>();
            foreach (var kvp in LLV.Keys)
            {
                // A related item with an empty value fails the whole split rather than being
                // skipped.
                if (string.IsNullOrEmpty(LLV[kvp]))
                {
                    string replyRecipientInvalidInputValue = Strings.SplitToRecipientsOneRecipient + " (" + Strings.SplitByField + " " + field + ")";
                    throw new LogicException(replyRecipientInvalidInputValue, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                }
                // Each comma-separated ID is expanded on its own, and GetGroupMembers returns its
                // own comma list. Joining these gives a flat list: IDs 5 and 9, where 9 is a group
                // with members 12 and 13, give "5,12,13".
                string[] v = LLV[kvp].Split(',');
                var members = new List<string>();
                foreach (string id in v)
                {
                    members.Add(GetGroupMembers(id));
                }
                if (members.Count > 0)
                {
                    dic.Add(kvp, string.Join(",", members));
                }
            }
            // A split needs at least two related items. Passing toThrowException as false lets
            // callers accept zero or one.
            if (toThrowException && dic.Count < 2)
            {
                string replyRecipientInvalidInputValue = Strings.SplitToRecipientsOneRecipient + " (" + Strings.SplitByField + " " + field + ")";
                throw new LogicException(replyRecipientInvalidInputValue, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
            }
            return dic;
        }

        /// <summary>
        /// Gets the recipient I ds to item bookmark ABR.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="templatesFields">The templates fields.</param>
        /// <param name="toThrowException">if set to <c>true</c> [to throw exception].</param>
        /// <returns></returns>
        private Dictionary<long, string> GetRecipientIDsToItemBookmarkABR(Item item, TemplatesFields templatesFields, bool toThrowException = true)
        {
            // Works like the organizational variant, but does not check the link field against a
            // setting: any bookmark of the form "[ab_<linkFieldID>_<field>]" is read through
            // ReturnIdsABR.
            Dictionary<long, string> LLV = new Dictionary<long, string>();
            string field = "to";
            try
            {
                string bk = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";
                string[] arr = bk.Substring(1, bk.Length - 2).Split(new char[] { '_' });
                // There is no length check here. With "[ab_to]", long.Parse("to") throws; with a
                // two-part bookmark, arr[2] throws. Both are caught below and leave LLV empty.
                field = arr[1];
                LLV = ReturnIdsABR(item, long.Parse(arr[1]), arr[2], templatesFields);
            }
            catch (Exception e)
            {
                if (e is LogicException)
                {
                    throw e;
                }
            }
            string fieldNameForException = field;
            long _lookupAttributeId;
            // When field is numeric, its template field Name is used in the error text. Otherwise
            // the raw bookmark part is shown.
            if (long.TryParse(field, out _lookupAttributeId))
            {
                var lookupField = TemplateModal.Modal.GetField(_lookupAttributeId, null);
                if (lookupField != null)
                {
                    fieldNameForException = lookupField.Name;
                }
            }
            var dic = new Dictionary<long, string>();
            foreach (var kvp in LLV.Keys)
            {
                if (string.IsNullOrEmpty(LLV[kvp]))
                {
                    string replyRecipientInvalidInputValue = Strings.SplitToRecipientsOneRecipient + " (" + Strings.SplitByField + " " + fieldNameForException + ")";
                    throw new LogicException(replyRecipientInvalidInputValue, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
                }
                string[] v = LLV[kvp].Split(',');
                var members = new List<string>();
                foreach (string id in v)
                {
                    members.Add(GetGroupMembers(id));
                }
                // Keys stay the related item IDs from ReturnIdsABR, so one split part is produced
                // per related item.
                dic.Add(kvp, string.Join(",", members));
            }
            // The same two-entry minimum and opt-out apply as in the organizational variant.
            if (toThrowException && dic.Count < 2)
            {
                string replyRecipientInvalidInputValue = Strings.SplitToRecipientsOneRecipient + " (" + Strings.SplitByField + " " + fieldNameForException + ")";
                throw new LogicException(replyRecipientInvalidInputValue, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
            }
            return dic;
        }

        /// <summary>
        /// Gets the Recipient's PrincipalID to the Dataitem.
        /// </summary>
        /// <param name="item">The dataitem.</param>
        /// <returns></returns>
        private List<string> GetRecipientIDsToItem(Item item, TemplatesFields templatesFields, bool toThrowException = true)
        {
            // Each list element holds the expanded, comma-joined IDs of one bookmark entry. A
            // group therefore contributes one element, however many members it has.
            List<string> recipientIDs = new List<string>();
            // If the try block fails with a non-logic exception, recipients keeps this
            // comma-joined TO list. SplitRecipients splits only on ';', so the list then reaches
            // GetGroupMembers as a single entry.
            string recipients = string.Join(",", item.TO.Select(x => x.ID));
            string field = "to";
            try
            {
                string bk = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";

                // A template with a SplitBookmark reads recipients through
                // GetRecipientsFromBookmark, which throws LogicException when it finds none.
                // Otherwise the item's TO list is used.
                if (templatesFields.TemplatesDic.ContainsKey(item.Template.ID) && !string.IsNullOrEmpty(templatesFields.TemplatesDic[item.Template.ID].SplitBookmark))
                {
                    string[] arr = bk.Substring(1, bk.Length - 2).Split(new char[] { '_' });
                    // The second bookmark part, e.g. "123", "to" or "cc", is kept only to name the
                    // field in the error message.
                    field = arr[1];
                    recipients = GetRecipientsFromBookmark(templatesFields.TemplatesDic[item.Template.ID].SplitBookmark, item, templatesFields);
                }
                else //it's template that doesn't has it's own bookmark
                {
                    recipients = string.Join(";", item.TO.Select(x => x.ID));
                }
            }
            catch (Exception e)
            {
                if (e is LogicException)
                {
                    throw e;
                }
            }
            string fieldNameForException = field;
            long _lookupAttributeId;
            // Numeric parts show the template field's Name, and "to" and "cc" show the localized
            // TO and CC labels.
            if (long.TryParse(field, out _lookupAttributeId))
            {
                var lookupField = TemplateModal.Modal.GetField(_lookupAttributeId, null);
                if (lookupField != null)
                {
                    fieldNameForException = lookupField.Name;
                }
            }
            else if (field.ToLower() == "to")
            {
                fieldNameForException = Strings.TO;
            }
            else if (field.ToLower() == "cc")
            {
                fieldNameForException = Strings.CC;
            }
            // Each ';'-separated ID becomes one element. An ID that is not a number makes
            // long.Parse inside GetGroupMembers throw, and that exception is not caught here.
            foreach (string id in SplitRecipients(recipients))
            {
                recipientIDs.Add(GetGroupMembers(id));
            }
            // The minimum of two counts entries, not people. TO "5;7" passes even if both are
            // groups, while a single group of many members fails.
            if (toThrowException && recipientIDs.Count < 2)
            {
                string replyRecipientInvalidInputValue = Strings.SplitToRecipientsOneRecipient + " (" + Strings.SplitByField + " " + fieldNameForException + ")";
                throw new LogicException(replyRecipientInvalidInputValue, ServerErrorCodes.DataBinding_FailedExtractingRecipients);
            }
            Log.Debug("RecipientIDsToItem -  recipientIDs: " + string.Join(",", recipientIDs) + ", docID: " + item.DocID);
            return recipientIDs;
        }

        /// <summary>
        /// Returns the email addresses of the members of each group whose own email equals mail. A
        /// database error is logged and yields an empty list.
        /// </summary>
        public List<string> GetGroupMembersByMail(string mail)
        {
            Log.DebugFormat("Entering GetGroupMembersByMail, mail: {0}", mail);
            List<string> members = new List<string>();
            try
            {
                Database db = GetDB(false);
                // The address is passed as the @GroupMail parameter rather than concatenated into
                // the SQL.
                var parameters = new { GroupMail = mail };

                // Finds group principals by email in ABEmails, then their member IDs in
                // ABGroupMembers, then those members' emails. A member with several emails returns
                // a row for each, and only one level of membership is followed.
                const string query = @"SELECT E.Email
FROM ABPrincipals P
INNER JOIN ABEmails E ON E.PrincipalID = P.PrincipalID
WHERE P.PrincipalID IN
(
	SELECT MemberID FROM ABGroupMembers WHERE GroupID IN
	(
		SELECT PrincipalID FROM ABEmails WHERE Email = @GroupMail
	)
)";

                // NPoco maps the single selected column of each row to a string.
                members = db.Fetch<string>(query, parameters);
            }
            catch (Exception e)
            {
                Log.Error("Error in GetGroupMembersByMail", e);
            }
            Log.DebugFormat("Exiting GetGroupMembersByMail, result: {0}", "[" + string.Join(",", members) + "]");
            return members;
        }

        /// <summary>
        /// Fetches the group members.
        /// </summary>
        /// <param name="recipientID">The recipient I ds.</param>
        /// <returns></returns>
        public string GetGroupMembers(string recipientID)
        {
            // Input is a comma-separated ID list, e.g. "5,9". Blanks are dropped, and each
            // remaining part must parse as a long or long.Parse throws FormatException. The
            // expanded IDs are returned joined with ','.
            List<long> expandedIDs = new List<long>();
            List<string> ids = recipientID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<long> recipientIDs = ids.ConvertAll(new Converter<string, long>(long.Parse));

            expandedIDs = GetGroupMembers(recipientIDs);
            return string.Join(",", expandedIDs);
        }

        /// <summary>
        /// Fetches the group members.
        /// </summary>
        /// <param name="principalIDs">The principal I ds.</param>
        /// <returns></returns>
        public List<long> GetGroupMembers(List<long> principalIDs)
        {
            // Order follows the input, with each group replaced in place by its members.
            // Duplicates are skipped for members and for individual principals.
            List<long> expandedIDs = new List<long>();

            // Example: IDs [5, 9, 5], where group 9 holds 5 and 12, give [5, 12]: the second 5 and
            // the member 5 are already present.
            foreach (var principalID in principalIDs)
            {
                // The ALL system user is passed through as is, with no cache lookup and no
                // duplicate check.
                if (principalID == SystemUsersEnum.ALL.GetHashCode())
                {
                    expandedIDs.Add(principalID);
                    continue;
                }

                // Only one level of membership is expanded. Each member is added by its EntityID
                // even if that member is itself a group.
                Principal p = PrincipalCache.GetPrincipal(principalID);
                if (p.PrincipalType == PrincipalTypeEnum.Group)
                {
                    List<Principal> principalIdMembers = (p as Group).Members;
                    foreach (Principal member in principalIdMembers)
                    {
                        if (!expandedIDs.Contains(member.EntityID))
                        {
                            expandedIDs.Add(member.EntityID);
                        }
                    }
                }
                else
                {
                    if (!expandedIDs.Contains(principalID))
                    {
                        expandedIDs.Add(principalID);
                    }
                }
            }
            return expandedIDs;
        }

        /// <summary>
        /// Adds a PDF itesm attachment.
        /// </summary>
        /// <param name="accountID">The account id.</param>
        /// <param name="docID">The doc id.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="templateID">The template id.</param>
        public void AddPDFPreviewAttachment(long accountID, long docID, string subject, long templateID)
        {
            // A PDF preview of the document is attached only when templateID appears in the
            // comma-separated AttachPDFAfterDocSave setting. An empty or missing setting does
            // nothing.
            Log.Debug("Entering AddPDFPreviewAttachment, accountID: " + accountID + ", docID: " + docID + ", subject: " + subject + ", templateID: " + templateID);
            string AttachPDFAfterDocSave = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("AttachPDFAfterDocSave", "");
            if (!string.IsNullOrEmpty(AttachPDFAfterDocSave))
            {
                // Each entry is keyed by itself for lookup. A template ID listed twice makes
                // ToDictionary throw an ArgumentException. IDs match as exact text, so " 12" with
                // a space does not match 12.
                Dictionary<string, string> attachPDFAfterDocSaveDic = AttachPDFAfterDocSave.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToDictionary(t =>t);
                if (attachPDFAfterDocSaveDic.ContainsKey(templateID.ToString()))
                {
                    Log.Debug("AddPDFPreviewAttachment - templateID: " + templateID + " exists in AttachPDFAfterDocSave setting, adding PDF");
                    PrintPreviewAspose printPreview = new PrintPreviewAspose(accountID, docID, SelraNia.Common.Types.AttachmentTypeEnum.ItemPDF, null, "");
                    // The preview renders the document as an ItemPDF, and GetOutputPDF returns it
                    // as an Attachment, which is renamed and typed as FILE below before
                    // AddAttachments stores it.
                    Attachment attachment = printPreview.GetOutputPDF(false);
                    // The name adds the local time in "dd/MM/yy_HH:mm". In a custom format '/' is
                    // the culture's date separator and ':' its time separator, so the exact
                    // characters depend on the server culture.
                    attachment.Name = subject + "_" + DateTime.Now.ToString("dd/MM/yy_HH:mm") + ".pdf";
                    attachment.AttachID = -1;
                    attachment.AttachType = AttachmentTypeEnum.FILE;
                    AddAttachments(accountID, docID, new List<Attachment>() { attachment }, "", 0);
                }
            }
            Log.Debug("Exiting AddPDFPreviewAttachment");
        }

    }
}
