/*
 * Publishes items, runs bulk send/receive, and prepares an item's custom fields before it is
 * saved, all on CDocDataSet objects. PublishDocs does its work in one connection transaction. It
 * applies the incoming data, then publishes each item. Items marked for splitting get their
 * recipients redirected first, then are split and timestamped. Finally it evicts cached child IDs
 * of any item whose status changed. The private helpers rewrite custom field values for a derived
 * item: they append the source ID, expand "AB_" bookmarks in the subject, set the
 * organizational-unit lookup, and map an organizational field to related items' recipients. The
 * remaining methods convert custom field rows into CustomFieldStruct values, add external users to
 * the Users table, and collect rights or parent IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Validation;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources.Enums;
using SelraNia.Shared.Web.Common.Converters;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using fastJSON;
using NetSqlAzMan.LDAP;
using Newtonsoft.Json;
using Location = SelraNia.Shared.Web.Common.Entities.Base.Location;

namespace SelraNia.Server.Logic
{
    public partial class DocLogic : StandAloneLogic, IDocLogic
    {
        /// <summary>
        /// Works on the first doc's template. For each field whose relation has IsKey above 1 and
        /// whose type is text or number, it marks the first custom field row with fromDocID. For
        /// example, with fromDocID 57, a text value "Order" becomes "Order - 57" and a number 12
        /// becomes 12 + 0.57 = 12.57.
        /// </summary>
        private void UpdateFieldsSingelValueToRecipientsBookmark(long delegateID, CDocDataSet cDoc,
            long fromDocID)
        {
            Log.GetLog().Debug("Entering UpdateFieldsSingelValueToRecipientsBookmark");

            // With no docs there is no template ID to read, so nothing is changed.
            if (cDoc.Docs.Count == 0)
            {
                return;
            }
            var template = TemplateModal.Modal.GetTemplate(delegateID, cDoc.Docs[0].CustomTemplateID, false);
            if (null == template)
            {
                return;
            }
            // ToDictionary throws if two relations share a FieldID, so FieldIDs in the template's
            // relations must be unique.
            var fieldsRelations = template.FieldRelations.ToDictionary(f => f.FieldID, f => f);
            var fields = template.Fields;
            foreach (var field in fields)
            {
                if (!fieldsRelations.ContainsKey(field.FieldID))
                {
                    continue;
                }
                var fieldRelation = fieldsRelations[field.FieldID];

                // Relations with IsKey of 0 or 1 are left as they are; only higher values get the
                // source ID appended.
                if (fieldRelation.IsKey <= 1) continue;
                if (field.DataType != (int)FieldDataTypeEnum.TextField &&
                    field.DataType != (int)FieldDataTypeEnum.Number) continue;
                // Only the first row for the field is rewritten, even if the dataset holds several
                // rows for it.
                var customFieldRow = cDoc
                    .GetCustomFieldRowsByFieldId(field.FieldID)
                    .FirstOrDefault();
                if (customFieldRow == null) continue;
                var oldValue = customFieldRow.StringValue;
                switch ((FieldDataTypeEnum)field.DataType)
                {
                    case FieldDataTypeEnum.Number:
                        var value = customFieldRow.FloatValue;
                        // A zero number is left untouched, so an unset value does not become a
                        // bare fraction such as 0.57.
                        if (value != 0)
                        {
                            // The source ID is turned into a decimal fraction by string
                            // concatenation: fromDocID 57 gives "0.57", which is parsed and added
                            // to the value.
                            var temp = "0." + fromDocID;
                            var floatTemp = float.Parse(temp);
                            customFieldRow.FloatValue = value + floatTemp;
                        }

                        break;

                    case FieldDataTypeEnum.TextField:
                        // A null or empty text stays empty rather than becoming " - 57".
                        if (!string.IsNullOrEmpty(customFieldRow.StringValue))
                        {
                            customFieldRow.StringValue += " - " + fromDocID;
                        }

                        break;
                }

                Log.GetLog().Debug("Update fieldID " + fieldRelation.FieldID + " old value:" + oldValue +
                                   " newValue:" + customFieldRow.StringValue);
            }

            Log.GetLog().Debug("Exiting UpdateFieldsSingelValueToRecipientsBookmark");
        }

        /// <summary>
        /// Runs only for new items (DocID 0 or below) that have a template. It rebuilds the subject
        /// by splitting on '[' and ']' and replacing every "AB_&lt;fieldID&gt;" piece with the
        /// first custom field value for that field. For example, "Order [AB_12] sent" splits into
        /// "Order ", "AB_12" and " sent", giving "Order " + value of field 12 + " sent". The
        /// brackets are dropped.
        /// </summary>
        private void UpdateItemDetails(long delegateID, CDocDataSet cDoc)
        {
            if (cDoc.Docs == null ||
                cDoc.Docs.Count == 0 ||
                cDoc.Docs[0].DocID > 0) return;
            var template = TemplateModal.Modal.GetTemplate(delegateID, cDoc.Docs[0].CustomTemplateID, false);
            if (null == template)
            {
                return;
            }
            var doc = cDoc.Docs[0];
            // The subject piece is upper-cased before the prefix test, so "ab_12" matches as well.
            const string IdentificationString = "AB_";
            var subject = doc.Subject;
            var newSubject = string.Empty;

            if (!string.IsNullOrEmpty(subject))
            {
                var spitedSubject = subject.Split(new[] { '[', ']' }).ToList();
                foreach (var str in spitedSubject)
                {
                    Log.GetLog().Debug(string.Format("Searching Bookmark for {0}", str));

                    if (!string.IsNullOrEmpty(str) && str.ToUpper().StartsWith(IdentificationString))
                    {
                        Log.GetLog().Debug(string.Format("{0} is an Item Bookmark", str));
                        //  Get the field ID and insert its value here.
                        var fieldId = str.ToUpper().Substring(IdentificationString.Length);

                        // A piece with a non-numeric suffix, such as "AB_X", is skipped, so it
                        // disappears from the subject instead of staying literal.
                        if (!long.TryParse(fieldId, out var lfieldId))
                        {
                            continue;
                        }

                        var customeFields = cDoc.GetCustomFieldRowsByFieldId(lfieldId);

                        // If the item has no value for the field, the bookmark piece is also
                        // dropped from the subject.
                        if (customeFields == null || customeFields.Length == 0)
                        {
                            // continue to the next value from subject items
                            continue;
                        }

                        newSubject += customeFields[0].StringValue;
                    }
                    else
                    {
                        newSubject += str;
                    }
                }
            }
            // Assigned unconditionally, so a null or empty subject ends up as an empty string.
            doc.Subject = newSubject;
        }

        /// <summary>
        /// Sets the organizational-unit field of a derived item from its source. It reads the field
        /// ID from the "OrganizationalUnitFieldID" server setting, then finds the lookup value
        /// whose Key is fromDocID as text. That lookup's ID is written into the item's first row
        /// for the field. For example, fromDocID 40 and a lookup with Key "40" and ID 9 give
        /// StringValue "9".
        /// </summary>
        private void UpdateOrgFieldsValues(long delegateID, CDocDataSet cDoc,
            long fromDocID)
        {
            Log.GetLog().Debug("Entering UpdateOrgFieldsValues");

            try
            {
                var template = TemplateModal.Modal.GetTemplates(delegateID, false);
                var orgFieldID = SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", -1L);
                // A setting of 0 or below, including the default -1, disables the update and is
                // only logged.
                if (orgFieldID <= 0)
                {
                    Log.GetLog().Debug("UpdateOrgFieldsValues - Organizational unit field ID is -1");
                }
                else
                {
                    var orgField = template.Fields.Find(f => f.FieldID == orgFieldID);
                    if (orgField == null)
                    {//field is not one of this doc's template - get it through other means
                        orgField = TemplateModal.Modal.GetField(orgFieldID);
                    }

                    if (orgField == null || orgField.LookupValues == null)
                    {
                        Log.GetLog().DebugFormat("UpdateOrgFieldsValues - Cannot retrieve field: {0}", orgFieldID);
                    }
                    else
                    {
                        // Matching is by string, so the lookup Key must equal fromDocID's decimal
                        // text exactly.
                        var orgLookupValue = orgField.LookupValues.Find(lv => lv.Key == fromDocID.ToString());
                        if (orgLookupValue == null)
                        {
                            Log.GetLog().DebugFormat("UpdateOrgFieldsValues - Cannot retrieve lookup value with key: {0}",
                                fromDocID);
                        }
                        else
                        {
                            var orgFields = cDoc.GetCustomFieldRowsByFieldId(orgFieldID);
                            if (orgFields != null && orgFields.Length != 0)
                            {
                                orgFields[0].StringValue = orgLookupValue.ID.ToString();
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("UpdateOrgFieldsValues - Cannot retrieve field value {0} from item {1}",
                                    orgFieldID, cDoc.PrimaryDoc.Reference);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged at debug level and swallowed, so the caller continues
                // with the field unchanged.
                Log.GetLog().Debug("UpdateOrgFieldsValues failed!!! for item " + cDoc.PrimaryDoc.DocID, ex);
            }

            Log.GetLog().Debug("Exiting UpdateFieldsValuesBookmarkABR");
        }

        /// <summary>
        /// splitBookmark has the form "&lt;orgFieldId&gt;_&lt;target&gt;", where target is a
        /// numeric field ID, "to" or "cc". It reads the comma-separated lookup IDs stored in the
        /// item's organizational field (data type 6). For each lookup whose Key parses as a number,
        /// it loads that related item and maps its ID to one string: the chosen field's value Key,
        /// or the comma-joined TO or CC principal IDs. For example, "15_to", with field 15 holding
        /// "3,4" whose keys are "101" and "102", gives {101: [TO ids], 102: [TO ids]}.
        /// </summary>
        private Dictionary<long, List<string>> splitTaskToRecipients_GetIdsOrganizationalField(CDocDataSet cdoc, string splitBookmark, bool isNew = true)
        {
            Dictionary<long, List<string>> ids = new Dictionary<long, List<string>>();

            // RemoveEmptyEntries drops blank pieces, so "15__to" still yields "15" and "to".
            var values = splitBookmark.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
            // A first part that does not parse leaves orgFieldId at 0.
            long.TryParse(values[0], out long orgFieldId);
            var orgFields = cdoc.GetCustomFieldRowsByFieldId(orgFieldId);

            // A null row array returns an empty map at once, skipping the recipient-count checks
            // at the end.
            if (orgFields == null)
            {
                return new Dictionary<long, List<string>>();
            }
            try
            {
                if (orgFields.Length != 0 && orgFields[0].FieldDataType == 6 &&
                    !string.IsNullOrEmpty(orgFields[0].StringValue))
                {
                    var lookupIDs = orgFields[0].StringValue.Split(',').Select(i => long.Parse(i)).ToList();

                    // For an existing item, the stored value (user 0) is read from the cached doc,
                    // and only lookup IDs not already present are kept. So a change from "3,4" to
                    // "3,4,5" splits only for 5.
                    if (!isNew)
                    {
                        var doc = DocCache.GetDoc(cdoc.Docs[0].DocID);
                        DocCustomField orgCustomField = doc.DocCustomFieldForUserAndField(0L, orgFieldId);
                        if (orgCustomField != null && orgCustomField.StringValue != null)
                        {
                            var oldLookupIDs = orgCustomField.StringValue.Split(',').Select(i => long.Parse(i))
                                .ToList();
                            lookupIDs = lookupIDs.Where(id => !oldLookupIDs.Contains(id)).ToList();
                        }
                    }

                    foreach (var lookupID in lookupIDs)
                    {
                        var lookup = LookupValueCache.GetLookupValue(lookupID);

                        if (lookup != null)
                        {
                            var key = lookup.Key;
                            if (long.TryParse(key, out long id))
                            {
                                Log.GetLog().Debug("Getting item " + id);
                                // The related item is read with principal 1 in the Admin role, so
                                // the current user's rights on it are not applied here.
                                var principal = new PrincipalItem
                                {
                                    PrincipalID = 1L,
                                    Role = UserRoleEnum.Admin.ToString()
                                };

                                Item orgItem = WebModal.Modal.GetItem(principal, 1L, id, true);

                                Log.GetLog().Debug("Getting value from related item " + id);
                                if (long.TryParse(values[1], out var fieldID))
                                {
                                    try
                                    {
                                        var val = orgItem.FieldsValues
                                            .Where(i => i.FieldID == fieldID)
                                            .FirstOrDefault();
                                        // If the related item has no value for fieldID, val is
                                        // null; the resulting exception is logged by the catch
                                        // below and that item is skipped.
                                        if (!string.IsNullOrEmpty(val.Key))
                                        {
                                            ids.Add(id, new List<string> { val.Key });
                                        }
                                        continue;
                                    }
                                    catch (Exception e)
                                    {
                                        Log.GetLog().Error("Failed to split recipients according the field " + fieldID +
                                                            " from the related item " + id
                                                            , e);
                                        // Only LogicException escapes the per-item handler; any
                                        // other failure just skips that related item.
                                        if (e is LogicException)
                                        {
                                            throw e;
                                        }
                                        continue;
                                    }
                                }
                                else if (values[1].ToLower() == "to")
                                {
                                    ids.Add(id, new List<string> { string.Join(",", orgItem.TO.Select(x => x.ID)) });
                                }
                                else if (values[1].ToLower() == "cc")
                                {
                                    // In case cc is null e.g., manager is not define to the item.
                                    if (orgItem.CC != null && orgItem.CC.Count > 0) ids.Add(id, new List<string> { string.Join(",", orgItem.CC.Select(x => x.ID)) });
                                }
                                else
                                {
                                    // An unknown target throws a LogicException, which the outer
                                    // handler rethrows to the caller.
                                    throw new LogicException(ValidationError.SplitRecipientError1, ServerErrorCodes.SplitRecipientError);
                                }
                            }
                        }
                    }


                }
            }
            catch (Exception e)
            {
                Log.GetLog().Error("Failed to split recipients according the related field " + splitBookmark, e);
                // Non-logic exceptions are swallowed here, so the method goes on with whatever
                // entries were collected before the failure.
                if (e is LogicException)
                {
                    throw e;
                }
            }

            // If size = 1, the recipients are all under the same OU.
            // This is considered as an regular business procedure. Nothing wrong with that.
            // Therefore, we should throw an exception, just to know its OU.

            if (isNew && ids.Keys.Count < 2)
            {
                // For a new item, fewer than two distinct related items mean there is nothing to
                // split, so the split is rejected with a message that names the bookmark.
                string errorMessage = Strings.SplitToRecipientsOneRecipient + " (" + Strings.SplitByField + " " +
                                      splitBookmark + ")";
                throw new LogicException(errorMessage, ServerErrorCodes.SplitRecipientError);
            }
            else
            {
                // Checks for receipients without relation (email)
                foreach (var key in ids.Keys)
                {
                    // Any entry whose string is empty is rejected with the same error. An example
                    // is a related item with an empty TO list, which string.Join turns into "".
                    if (String.IsNullOrEmpty(ids[key][0]))
                    {
                        string errorMessage = Strings.SplitToRecipientsOneRecipient + " (" + Strings.SplitByField +
                            " " + splitBookmark + ")";
                        throw new LogicException(errorMessage, ServerErrorCodes.SplitRecipientError);
                    }
                }
            }

            return ids;
        }

        /// <summary>
        /// Runs the whole publish in one transaction. A LogicException is rethrown without
        /// HandleExceptionWithinContext. Any other exception is passed to that handler and then
        /// rethrown. The connection is closed in every case.
        /// </summary>
        public CDocDataSet[] PublishDocs(long accountID, CDocDataSet[] docs, bool performDistribution)
        {
            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    ctx.Open();
                    ctx.BeginTransaction("PublishDocs");

                    // The cached docs are fetched before UpdateDocs and publishing, so their
                    // Status values are the pre-publish ones used for comparison below.
                    long[] docIDs = Array.ConvertAll(docs, x => x.PrimaryDoc.DocID);
                    List<Doc> oldDocs = DocCache.GetDocs(docIDs);
                    List<Doc> newDocs = new List<Doc>(docIDs.Length);

                    // Update docs with all new data (details, recipients, fields, files, alerts, etc)
                    UpdateDocs(docs);

                    foreach (CDocDataSet doc in docs)
                    {
                        // For split items the recipients are changed before PublishDoc, and the
                        // split itself happens only after the item has been published.
                        if (SplitItem.Yes == doc.SplitToRecipients)
                            changeRecipientsToFromUser(doc);
                        Doc publishDoc = PublishDoc(doc.PrimaryDoc.DocID, performDistribution);

                        if (SplitItem.Yes == doc.SplitToRecipients)
                        {
                            splitTaskToRecipients(accountID, publishDoc.EntityID, doc);
                            DocCommands.UpdateDetailsTimestamp(publishDoc.EntityID);
                        }

                        newDocs.Add(publishDoc);
                    }

                    foreach (Doc newDoc in newDocs)
                    {
                        // A status change during publishing evicts the doc's ChildDocIDs from the
                        // account cache.
                        Doc oldDoc = oldDocs.Find(x => x.EntityID == newDoc.EntityID);
                        if (newDoc.Status != oldDoc.Status) //mark parent for removal 
                            DocCache.Wrapper.AccountCache.Remove(newDoc.ChildDocIDs);
                    }
                    ctx.Commit();

                    // The result is built from the published docs, in the same order as the input
                    // array.
                    return DataUtil.ConvertToClientDocDataSet(newDocs);
                }
                catch (LogicException)
                {
                    throw; //leave the exception as nicely decorated as it is, for the client's sake
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(ctx, ex);
                    throw;
                }
                finally
                {
                    ctx.Close();
                }
            }
        }

        /// <summary>
        /// Calls DocumentsSendReceive, then loads each returned entity ID as a client dataset. IDs
        /// whose load fails or has no docs are left out, and a null result gives an empty array.
        /// </summary>
        public CDocDataSet[] DocumentsSendReceiveThick(long accountID, SelraNia.Common.DataSets.EntityIDDataSet ds)
        {
            SelraNia.Common.DataSets.EntityIDDataSet idDS = this.DocumentsSendReceive(accountID, ds);
            List<CDocDataSet> list = new List<CDocDataSet>();

            if (null != idDS)
            {
                for (int i = 0; i < idDS.IDS.Count; i++)
                {
                    SelraNia.Common.ClientDataSets.CDocDataSet doc = GetClientDocDataSetByID(idDS.IDS[i].EntityID);

                    if (doc.Docs.Count > 0)
                    {
                        list.Add(doc);
                    }
                }
            }

            CDocDataSet[] outputDocs = new CDocDataSet[list.Count];
            list.CopyTo(outputDocs);
            return outputDocs;
        }

        /// <summary>
        /// Any failure while loading or converting returns an empty dataset, which the caller
        /// filters out by its doc count.
        /// </summary>
        private SelraNia.Common.ClientDataSets.CDocDataSet GetClientDocDataSetByID(long entityID)
        {
            try
            {
                return DataUtil.ConvertToClientDocDataSet(DocCache.GetDocs(new long[] { entityID }))[0];
            }
            catch
            {
                return new SelraNia.Common.ClientDataSets.CDocDataSet();
            }
        }

        /// <summary>
        /// Runs the bulk operation for the current thread session's user, then records a Bulk_Send
        /// feature use with the result serialized as JSON.
        /// </summary>
        public SelraNia.Common.DataSets.EntityIDDataSet DocumentsSendReceive(long accountID, SelraNia.Common.DataSets.EntityIDDataSet ds)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            EntityIDDataSet result = DocCommands.DocumentsSendReceive(
                accountID,
                session.UserID,
                ds);
            FeatureLogic.Instance.LogFeatureUsage(FeatureCode.Bulk_Send, accountID, JSONHelper.ToJSON(result));
            return result;
        }

        static private void AddNewCustomFieldUsersToUserTable(ref CDocDataSet ds)
        {
            // Temporary IDs start at -257010 and go down by one per added user, so they stay
            // negative and distinct within this call.
            int userID = -257010;
            foreach (CDocDataSet.CustomFieldsRow customFieldRow in ds.CustomFields)
            {
                if (customFieldRow.FieldDataType == 7 && customFieldRow.StringValue != null)
                {
                    string[] members = customFieldRow.StringValue.Split(',');

                    if (customFieldRow.IsFieldDisplayStringNull())
                    {
                        // This returns from the whole method, not just this row, so later rows are
                        // not processed either.
                        return; // We don't have names, so never mind
                    }

                    string displayString = customFieldRow.FieldDisplayString.Trim();
                    // A trailing ";" is removed first so it does not create an extra empty name
                    // and break the count check below.
                    if (displayString.EndsWith(";"))
                    {
                        //remove trailing ";"
                        displayString = displayString.Substring(0, displayString.Length - 1);
                    }

                    string[] memberNames = displayString.Split(';');
                    if (members.Length != memberNames.Length)
                    {
                        Log.ServerLog.WarnFormat("List of users '{0}' does not contain the same amount of elements as the list of names ('{1}')",
                            customFieldRow.StringValue, customFieldRow.FieldDisplayString);
                        // Mismatched counts also end the whole method after a warning, leaving
                        // later rows unprocessed.
                        return;
                    }

                    for (int i = 0; i <= members.Length - 1; i++)
                    {
                        string member = members[i].Trim();
                        if (member == string.Empty) continue;

                        long memberID;
                        // Numeric members are existing principals and need no new Users row.
                        if (long.TryParse(member, out memberID)) continue;
                        //we only handle adding external users not in the database

                        string email = member;
                        string name = memberNames[i];
                        // The email is passed through FixApostrophes before being put into the
                        // DataTable filter expression. A user whose Email already matches is not
                        // added again.
                        string selectCommand = string.Format("Email = '{0}'", EmailValidator.FixApostrophes(email));
                        DataRow[] existingUsers = ds.Users.Select(selectCommand);
                        if (existingUsers.Length == 0)
                        {
                            CDocDataSet.UsersRow newUser = (CDocDataSet.UsersRow)ds.Users.NewRow();
                            newUser.Email = email;
                            newUser.PrincipalName = name;
                            // Post-decrement: the first new user gets -257010 and the next gets
                            // -257011.
                            newUser.PrincipalID = userID--;

                            ds.Users.AddUsersRow(newUser);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the PrincipalIDs of the Rights rows whose Right equals the enum's integer value,
        /// ordered by SortIndex.
        /// </summary>
        public long[] GetPrivilegedUsers(CDocDataSet ds, DocRightsEnum right)
        {
            DataView usersView = new DataView(ds.Rights);
            usersView.Sort = "SortIndex";
            usersView.RowFilter = "Right = '" + (Int32)right + "'";
            // CurrentRows covers added, modified and unchanged rows, so rights deleted in the
            // dataset are excluded.
            usersView.RowStateFilter = DataViewRowState.CurrentRows;

            long[] users = new long[usersView.Count];
            for (int i = 0; i < users.Length; i++)
            {
                users[i] = (long)usersView[i][(int)CDocDataSet.RightsRow.Columns.PrincipalID];
            }
            return users;
        }

        /// <summary>
        /// Collects each non-empty parent reference once, in the order of the DocParents rows.
        /// </summary>
        private string[] GetDocParentReferences(CDocDataSet ds)
        {
            List<string> referencesDic = new List<string>();
            foreach (CDocDataSet.DocParentsRow docParentsRow in ds.DocParents)
            {
                if (!string.IsNullOrEmpty(docParentsRow.Reference) && !referencesDic.Contains(docParentsRow.Reference))
                    referencesDic.Add(docParentsRow.Reference);
            }

            return referencesDic.ToArray();
        }

        /// <summary>
        /// Positive ParentIDs are used as they are. Negative ones with a reference are resolved
        /// through DocIDsByReferences, each reference once, and rows with ParentID 0 are ignored.
        /// Resolved IDs come after the direct ones.
        /// </summary>
        private long[] GetDocParentIDs(CDocDataSet ds)
        {
            List<long> parentIDs = new List<long>();
            List<string> referencesDic = new List<string>();

            foreach (CDocDataSet.DocParentsRow docParentsRow in ds.DocParents)
            {
                if (docParentsRow.ParentID > 0)
                {
                    parentIDs.Add(docParentsRow.ParentID);
                }
                else if (docParentsRow.ParentID < 0 && !string.IsNullOrEmpty(docParentsRow.Reference) &&
                         !referencesDic.Contains(docParentsRow.Reference))
                {
                    referencesDic.Add(docParentsRow.Reference);
                }
            }

            if (referencesDic.Count > 0)
            {
                EntityIDDataSet referenceIDs = DocIDsByReferences(referencesDic.ToArray());

                foreach (EntityIDDataSet.IDSRow idsRow in referenceIDs.IDS)
                {
                    parentIDs.Add(idsRow.EntityID);
                }
            }

            return parentIDs.ToArray();
        }

        /// <summary>
        /// The Obsolete attribute has error set to true, so any call to this method fails to
        /// compile.
        /// </summary>
        [Obsolete("Use GetDocParentIDs method instead of GetSingleDocParentID.", true)]
        private long GetSingleDocParentID(CDocDataSet ds)
        {
            if (ds.DocParents == null || ds.DocParents.Rows.Count == 0)
            {
                return 0;
            }
            if (ds.DocParents.Rows.Count > 1)
            {
                // Exactly zero or one parent row is allowed; more than one throws.
                throw new ArgumentException("Only a single parent can be set on a new Doc");
            }
            return ((CDocDataSet.DocParentsRow)ds.DocParents.Rows[0]).ParentID;
        }

        /// <summary>
        /// For an existing item, the entity is loaded through GetValidEntity before anything else.
        /// Required-field rules are then applied, and the custom field rows for the shared
        /// principal (0 or null) or the session account are converted. Returns null when no rows
        /// match.
        /// </summary>
        private CustomFieldStruct[] GetCustomFieldsDetailsAfterValidations(CDocDataSet ds, FullTemplate template = null)
        {
            Doc doc = null;

            if (ds.PrimaryDoc.DocID > 0)
            {
                doc = GetValidEntity<Doc>(ds.PrimaryDoc.DocID);
            }

            RunValidations(ds);

            if (null == ds.CustomFields || 0 == ds.CustomFields.Rows.Count)
                return null;

            // select all custom fields whose principal ID is either 0 or the logged in user's
            string selectFilter =
                $"{ds.CustomFields.PrincipalIDColumn.ColumnName} = 0 Or {ds.CustomFields.PrincipalIDColumn.ColumnName} = { CommonSessionInfo.GetThreadSession().AccountID } Or {ds.CustomFields.PrincipalIDColumn.ColumnName} Is Null";

            var rows = ds.CustomFields.Select(selectFilter);
            if (rows.Length == 0) return null;

            List<CustomFieldStruct> result = new List<CustomFieldStruct>();
            for (int i = 0; i < rows.Length; i++)
            {
                var row = (CDocDataSet.CustomFieldsRow)rows[i];
                CustomFieldStruct item = GetCustomFieldStruct(row, ds.PrimaryDoc.DocID <= 0);

                if (null != template)
                {
                    FieldsRelation fieldRelation = template.FieldRelations.Where(fr => fr.FieldID == row.FieldID).FirstOrDefault();
                    if (fieldRelation != null && !string.IsNullOrEmpty(fieldRelation.Formula))
                    {
                        // Formula fields are left out entirely for new items.
                        if (ds.PrimaryDoc.DocID <= 0)
                        {//formula is valid only for old items, skip them
                            continue;
                        }

                        if (doc != null)
                        {
                            DocCustomField docCustomField = doc.DocCustomFieldForUserAndField(0, fieldRelation.FieldID);

                            // A formula value that was stored as manually calculated keeps that
                            // flag, so the submitted value is not treated as a computed one.
                            if (docCustomField != null && docCustomField.IsManualCalc)
                            {
                                item.IsManualCalc = true;
                            }
                        }
                    }
                }
                result.Add(item);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Loads the template as principal 1 in the Admin role, converts the dataset to an item and
        /// applies the template's required-field rules. Only an item with a positive
        /// CustomTemplateID is checked.
        /// </summary>
        private void RunValidations(CDocDataSet ds)
        {
            Log.GetLog().DebugFormat("Entering RunValidations DocID: {0}", ds.PrimaryDoc.DocID);

            try
            {
                if (ds.PrimaryDoc != null && ds.PrimaryDoc.CustomTemplateID > 0)
                {
                    var principal = new PrincipalItem { PrincipalID = 1, Role = UserRoleEnum.Admin.ToString() };
                    var template = TemplateModal.Modal.GetTemplate(principal, 1L, ds.PrimaryDoc.CustomTemplateID);
                    if (template != null && template.Rules != null)
                    {
                        var item = CDocDataSetConverter.ToItem(ds, false);
                        CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
                        RulesHelper.Instance.ApplyRequiredFieldsRules(session.AccountID, item, template);
                    }
                }
            }
            catch (LogicException ex)
            {
                // LogicException, the validation error type, is rethrown to reach the caller.
                // Other failures are only logged, and saving continues without validation.
                throw ex;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetCustomFieldsDetails - ApplyRequiredFieldsRules failed!!", ex);
            }

            Log.GetLog().Debug("Exiting RunValidations");
        }

        /// <summary>
        /// Null columns become sentinels: Entity.NULL_DATE, float.MinValue and long.MinValue. A
        /// negative IntValue is also mapped to long.MinValue, so -5 becomes long.MinValue.
        /// </summary>
        private CustomFieldStruct GetCustomFieldStruct(CDocDataSet.CustomFieldsRow row, bool isNewDocument)
        {
            CustomFieldStruct fieldStruct = new CustomFieldStruct();

            fieldStruct.DateValue = row.IsDateValueNull() ? Entity.NULL_DATE : row.DateValue;
            fieldStruct.FieldID = row.FieldID;
            fieldStruct.DocID = row.DocID;
            fieldStruct.FloatValue = row.IsFloatValueNull() ? float.MinValue : row.FloatValue;
            fieldStruct.IntValue = row.IsIntValueNull() ? long.MinValue : (row.IntValue < 0 ? long.MinValue : row.IntValue);
            fieldStruct.StringValue = row.IsStringValueNull() ? null : GetStringValue(row);
            if (fieldStruct.StringValue != null)
            {
                // ExtraValue receives the same text as StringValue and stays unset when
                // StringValue is null.
                fieldStruct.ExtraValue = fieldStruct.StringValue;
            }
            fieldStruct.DisplayStringValue = row.IsFieldDisplayStringNull() ? null : row.FieldDisplayString;
            // A row counts as unchanged only for an existing item whose row state is Unchanged. On
            // a new item every field is treated as changed.
            fieldStruct.Unchanged = (false == isNewDocument &&
                (DataRowState.Unchanged == row.RowState));

            return fieldStruct;
        }
    }
}
