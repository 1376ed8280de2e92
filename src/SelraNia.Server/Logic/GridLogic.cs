/*
 * Builds the data behind a grid of document items and the SQL Server batches that add extra
 * columns to it. SetItemInfo groups the optional side lists by doc id and then fills each grid
 * item from them, and GetFieldValue turns each raw field row into a display string according to
 * its data type. GetDocIDsByView runs a view query through Dapper and returns the matching doc
 * ids. The Get...Sql builders splice a comma-separated doc id list, first passed through
 * SanitizeIdList, into a batch that loads it into #Temp, filters on it and drops it.
 * AddExtraColumnInfoToItems runs nine enrichment steps in a fixed order, and SortItems orders and
 * trims the items using the view's sort field, its TOPX and a count.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using Dapper;
using Microsoft.JScript;
using NetSqlAzMan.Cache;
using NetSqlAzMan.Interfaces;
using Nest;
using NPoco;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Web;
using static Dapper.SqlMapper;
using ParentType = SelraNia.Shared.Web.Common.Entities.Enums.ParentType;

namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    {
        /// <summary>
        /// Works in two phases. First, each optional list is grouped into a dictionary keyed by doc
        /// id; property rows are keyed by their ParentDocID instead. Then every grid item is filled
        /// from those dictionaries, so each lookup is a hash hit rather than a rescan. A null
        /// optional list leaves its dictionary empty and the matching item members unset. The
        /// required fields list is still scanned once per item, so the cost grows with items times
        /// field rows.
        /// </summary>
        public void SetItemInfo<T>(long delegateID, List<T> gridItems, List<ItemProperties> itemProperties, List<RawFieldValue> fields, List<RawFieldKeyValue> lookupValues, List<ParentItem> parentItems = null, List<ParentFieldValue> parentFields = null, List<ItemDocRight> docRights = null, List<ItemUniqueData> itemUniqueData = null, List<ItemAdditionalData> itemsAdditionalData = null, List<ABTrackChange> trackedFields = null, bool isTreeView = false) where T : SelraNia.Shared.Web.Common.Entities.Item
        {
            var itemPropertiesDic = new Dictionary<long, List<ItemProperties>>();
            var parentItemDic = new Dictionary<long, List<ParentItem>>();
            var parentFieldsDic = new Dictionary<long, List<ParentFieldValue>>();
            var docRightsFromDic = new Dictionary<long, List<ItemDocRight>>();
            var docRightsTODic = new Dictionary<long, List<ItemDocRight>>();
            var docRightsCCDic = new Dictionary<long, List<ItemDocRight>>();
            var itemUniqueDataDic = new Dictionary<long, ItemUniqueData>();
            var itemsAdditionalDataDic = new Dictionary<long, ItemAdditionalData>();
            // Nested as doc id, then field id, then rows, so GetFieldValue can reach the lookup
            // rows of one field of one doc directly.
            var lookupValuesDic = new Dictionary<long, Dictionary<long, List<RawFieldKeyValue>>>();
            var trackedFieldsDic = new Dictionary<long, List<ABTrackChange>>();
            // A value of -1 means no tree-view main doc was seen. The parent re-linking at the end
            // only runs when a main doc has been found.
            long treeViewMainDocID = -1;

            if (itemProperties != null)
            {
                lock (itemPropertiesDic)
                {
                    itemProperties.ForEach(item =>
                    {
                        var parentDocID = item.ParentDocID;

                       
                        // The isTreeView argument is replaced by indexManager's answer once per
                        // property row, so the passed-in value only takes effect when
                        // itemProperties is null.
                        isTreeView = indexManager.isTreeView();
                        // Each qualifying row overwrites the previous one, so the last property
                        // row with a non-empty ProcessID decides the main doc id.
                        if (isTreeView && item.ProcessID != Guid.Empty)
                            treeViewMainDocID = item.DocID;

                        if (!itemPropertiesDic.ContainsKey(parentDocID)){
                            itemPropertiesDic.Add(parentDocID, new List<ItemProperties>());
                        }

                        itemPropertiesDic[parentDocID].Add(item);
                    });
                }
            }

            if (itemUniqueData != null)
            {
                foreach (var item in itemUniqueData)
                {
                    // Only the first row per DocID is kept; later duplicates are silently dropped.
                    if (!itemUniqueDataDic.ContainsKey(item.DocID))
                    {
                        itemUniqueDataDic.Add(item.DocID, item);
                    }
                }
            }

            if (itemsAdditionalData != null)
            {
                foreach (var item in itemsAdditionalData)
                {
                    // As with unique data, the first additional-data row per DocID wins.
                    if (!itemsAdditionalDataDic.ContainsKey(item.DocID))
                    {
                        itemsAdditionalDataDic.Add(item.DocID, item);
                    }
                }
            }

            // Parent data is indexed only when both lists are supplied; if either one is null, no
            // item receives ParentItems.
            if (parentItems != null && parentFields != null)
            {
                lock (parentFieldsDic)
                {
                    parentFields.ForEach(item =>
                    {
                        // Parent field rows are keyed by their own DocID, which is then matched
                        // against a parent item's ParentDocID when fields are attached.
                        if (!parentFieldsDic.ContainsKey(item.DocID))
                        {
                            parentFieldsDic.Add(item.DocID, new List<ParentFieldValue>());
                        }

                        parentFieldsDic[item.DocID].Add(item);
                    });
                }

                lock (parentItemDic)
                {
                    parentItems.ForEach(item =>
                    {
                        if (!parentItemDic.ContainsKey(item.DocID))
                        {
                            parentItemDic.Add(item.DocID, new List<ParentItem>());
                        }

                        parentItemDic[item.DocID].Add(item);
                    });
                }
            }

            if (docRights != null)
            {
                foreach (var item in docRights)
                {
                    // Rights are split into three dictionaries by AccessRight; any AccessRight
                    // other than From, To or CC is ignored.
                    switch (item.AccessRight)
                    {
                        case DocAccessRight.From:
                            if (!docRightsFromDic.ContainsKey(item.DocID))
                            {
                                docRightsFromDic.Add(item.DocID, new List<ItemDocRight>());
                            }

                            docRightsFromDic[item.DocID].Add(item);
                            break;
                        case DocAccessRight.To:
                            if (!docRightsTODic.ContainsKey(item.DocID))
                            {
                                docRightsTODic.Add(item.DocID, new List<ItemDocRight>());
                            }

                            docRightsTODic[item.DocID].Add(item);
                            break;
                        case DocAccessRight.CC:
                            if (!docRightsCCDic.ContainsKey(item.DocID))
                            {
                                docRightsCCDic.Add(item.DocID, new List<ItemDocRight>());
                            }

                            docRightsCCDic[item.DocID].Add(item);
                            break;
                    }
                }
            }

            if (lookupValues != null) {
                foreach (var lookup in lookupValues) {
                    if (!lookupValuesDic.ContainsKey(lookup.DocID)) {
                        lookupValuesDic[lookup.DocID] = new Dictionary<long, List<RawFieldKeyValue>>();
                    }

                    if (!lookupValuesDic[lookup.DocID].ContainsKey(lookup.FieldID)) {
                        lookupValuesDic[lookup.DocID][lookup.FieldID] = new List<RawFieldKeyValue>();
                    }

                    lookupValuesDic[lookup.DocID][lookup.FieldID].Add(lookup);
                }
            }

            if (trackedFields != null)
            {
                foreach (var item in trackedFields)
                {
                    // Every tracked change must carry a DocID. A null one makes .Value throw,
                    // which ends the whole method.
                    if (!trackedFieldsDic.ContainsKey(item.DocID.Value))
                    {
                        trackedFieldsDic[item.DocID.Value] = new List<ABTrackChange>();
                    }

                    trackedFieldsDic[item.DocID.Value].Add(item);
                }
            }

            var itemsDic = new Dictionary<long, List<Item>>();
            gridItems.ForEach(item =>
            {
                // A linear filter over all field rows for this item's doc.
                var itemFields = fields.Where(f => f.DocID == item.DocID).ToList();
                // Each raw row becomes a FieldValue. Lookup-like types read their keys and values
                // from lookupValuesDic inside GetFieldValue.
                item.Fields = itemFields.ConvertAll(f => GetFieldValue(f, lookupValuesDic));

                // add properties
                if (itemPropertiesDic.ContainsKey(item.DocID))
                {
                    // The property dictionary is keyed by ParentDocID but looked up by the item's
                    // DocID. Only the first row for the current delegate is used, and the result
                    // is null if none matches.
                    item.ItemProperties = itemPropertiesDic[item.DocID].Find(x => x.DelegateID == delegateID);
                }

                // add Unique data
                if (itemUniqueDataDic.ContainsKey(item.DocID))
                {
                    item.UniqueValue = itemUniqueDataDic[item.DocID].UniqueValue;
                }
                else
                {
                    // The string "-1" marks an item that has no unique-data row.
                    item.UniqueValue = "-1";
                }

                // add Additional data
                if (itemsAdditionalDataDic.ContainsKey(item.DocID))
                {
                    item.AdditionalData = new Dictionary<string, string>();
                    var val = itemsAdditionalDataDic[item.DocID].DataValue;
                }

                // handle TopSql Where clause
                if (trackedFieldsDic.ContainsKey(item.DocID))
                {
                    item.TrackedFields = new List<ABTrackChange>();
                    var arr = trackedFieldsDic[item.DocID];
                    // The item holds the grouped list itself, so every item with the same DocID
                    // shares one list instance.
                    item.TrackedFields = arr;
                }

                // add doc rights
                if (docRightsFromDic.ContainsKey(item.DocID))
                {
                    item.DocFromItem = docRightsFromDic[item.DocID].ConvertAll(d => new DocRightItem() { DocID = d.DocID, PrincipalID = d.PrincipalID, PrincipalName = d.PrincipalName, AccessRight = d.AccessRight, PrincipalImageUrl = d.PrincipalName, AllEmails = d.AllEmails, FirstEmail = d.FirstEmail });
                }

                if (docRightsTODic.ContainsKey(item.DocID))
                {
                    item.DocToItem = docRightsTODic[item.DocID].ConvertAll(d => new DocRightItem() { DocID = d.DocID, PrincipalID = d.PrincipalID, PrincipalName = d.PrincipalName, AccessRight = d.AccessRight, PrincipalImageUrl = d.PrincipalName, AllEmails = d.AllEmails, FirstEmail = d.FirstEmail });
                }

                if (docRightsCCDic.ContainsKey(item.DocID))
                {
                    item.DocCCItem = docRightsCCDic[item.DocID].ConvertAll(d => new DocRightItem() { DocID = d.DocID, PrincipalID = d.PrincipalID, PrincipalName = d.PrincipalName, AccessRight = d.AccessRight, PrincipalImageUrl = d.PrincipalName, AllEmails = d.AllEmails, FirstEmail = d.FirstEmail });
                }

                // When no From right exists, the item's owner becomes the single From entry.
                // DocFromItem is therefore never null or empty after this step.
                if(item.DocFromItem == null || item.DocFromItem.Count == 0)
                {
                    item.DocFromItem = new List<DocRightItem>();
                    item.DocFromItem.Add(new DocRightItem() { DocID = item.DocID, PrincipalID = item.OwnerID, PrincipalName = item.Person});
                }

                // add parent items

                if (parentItemDic.ContainsKey(item.DocID))
                {
                    var itemParentItems = parentItemDic[item.DocID];
                    itemParentItems.ForEach(p =>
                    {
                        if (parentFieldsDic.ContainsKey(p.ParentDocID))
                        {
                            var parentFieldValues = parentFieldsDic[p.ParentDocID];
                            try
                            {
                                // Grouping by FieldID and taking the first row collapses duplicate
                                // rows for the same field of a parent into one dictionary entry
                                // keyed by FieldID.
                                p.Fields = parentFieldValues.ConvertAll(f => new ParentFieldValue()
                                {
                                    DocID = f.DocID,
                                    FieldID = f.FieldID,
                                    PrincipalID = f.PrincipalID,
                                    Value = f.Value,
                                    DataType = f.DataType,
                                    Name = f.Name,
                                    PrincipalName = f.PrincipalName,
                                }).GroupBy(f => f.FieldID).ToDictionary(g => g.Key, g => g.First());
                            }
                            catch (Exception ex)
                            {
                                // Only the message is logged. The parent keeps whatever Fields it
                                // had, and the loop moves on to the next parent.
                                Log.Error(ex.Message);
                            }
                        }
                    });

                    if (isTreeView)
                    {
                        // Of the parents marked Serial or Cause, the first in list order becomes
                        // this node's tree parent.
                        var serialParent = itemParentItems.Where(p => p.ParentType == ParentType.Serial || p.ParentType == ParentType.Cause).FirstOrDefault();
                        if (serialParent != null && treeViewMainDocID != -1)
                        {
                            // The id is also written to the shared TreeViewParentDocID member, so
                            // after the loop it holds the value set for the last re-linked item.
                            TreeViewParentDocID = serialParent.ParentDocID;
                            item.ParentDocID = TreeViewParentDocID;
                            item.CurrentTreeNodeParentDocId = TreeViewParentDocID;
                        }
                    }

                    // The parents are attached after their Fields were filled above, so callers
                    // see complete parent data.
                    item.ParentItems = itemParentItems;
                }
            });
        }

        /// <summary>
        /// Copies the common columns and then sets Value, and for lookup-like types also Key,
        /// according to the data type. Any data type not listed in the switch leaves both Key and
        /// Value null.
        /// </summary>
        private FieldValue GetFieldValue(RawFieldValue field, Dictionary<long, Dictionary<long, List<RawFieldKeyValue>>> lookupValuesDic)
        {
            var result = new FieldValue()
            {
                DocID = field.DocID,
                FieldID = field.FieldID,
                IsManualCalc = field.IsManualCalc,
                PrincipalID = field.PrincipalID,
                PrincipalName = field.PrincipalName,
                Key = null,
                Value = null,
                Properties = new Dictionary<string, object>(),
                PropertiesJSON = field.PropertiesJSON
            };

            // This runs after the initializer, so PropertiesJSON has already been copied when it
            // is parsed.
            result.ParsePropertiesJSON();

            FieldDataTypeEnum dataType = (FieldDataTypeEnum)field.DataType;
            switch (dataType)
            {
                case FieldDataTypeEnum.Boolean:
                    // Booleans are stored as an integer, so 1 becomes "1" and a missing value
                    // becomes null.
                    result.Value = (field.IntValue.HasValue) ? field.IntValue.ToString() : null;
                    break;
                case FieldDataTypeEnum.Date:
                    // The format has seconds precision with no fraction and no time zone, so the
                    // same date reads identically whatever the kind of DateTime.
                    result.Value = field.DateValue == null ? null : field.DateValue.Value.ToString("yyyy-MM-ddTHH:mm:ss");
                    break;
                case FieldDataTypeEnum.Decimal:
                    // Always two decimals: 3.14159 gives "3.14" and 2 gives "2.00". No format
                    // provider is passed, so the current culture chooses the decimal separator.
                    result.Value = field.FloatValue == null ? null : String.Format("{0:0.00}", field.FloatValue.Value);
                    break;
                case FieldDataTypeEnum.Text:
                    result.Value = field.StringValue;

                    // Extra replaces StringValue only when three things hold: Extra is non-empty,
                    // it does not contain "[numerator]" in any letter case, and the field
                    // definition's own Extra is "1".
                    if (!string.IsNullOrEmpty(field.Extra) && !field.Extra.ToLower().Contains("[numerator]"))
                    {
                        try
                        {
                            var f = TemplateModal.Modal.GetField(field.FieldID);

                            if (f != null && f.Extra == "1")
                            {
                                result.Value = field.Extra; // numberator control need this value only to build the number
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the field definition can't be read, the error is logged and Value
                            // stays as StringValue.
                            Log.Error("Error - couldn't Get field definition for fieldID " + field.FieldID, ex);
                        }
                    }
                    break;
                case FieldDataTypeEnum.Membership:
                case FieldDataTypeEnum.Lookup:
                case FieldDataTypeEnum.Country:
                case FieldDataTypeEnum.City:
                    // Keys are joined with "," and values with ", ". Each separator is only set
                    // after the first pair is added, so no leading separator appears.
                    string key = "";
                    string value = "";

                    string separatorKey = "";
                    string separatorValue = "";


                    //if the lookup values are not there in the dictionary, then we don't want to make querying of DB
                    if (lookupValuesDic.ContainsKey(result.DocID) && lookupValuesDic[result.DocID].ContainsKey(result.FieldID))
                    {
                        // Only lookup rows that belong to the same principal as the field row are
                        // used.
                        var lookupValues = lookupValuesDic[result.DocID][result.FieldID].Where(f => f.PrincipalID == field.PrincipalID);

                        foreach (var lookup in lookupValues)
                        {
                            // Rows with a null key or value are skipped and add no separator. For
                            // example, pairs (5,"A"), (null,"X") and (7,"B") give Key "5,7" and
                            // Value "A, B".
                            if (lookup.Key != null && lookup.Value != null)
                            {
                                key += separatorKey + lookup.Key;
                                value += separatorValue + lookup.Value;

                                separatorKey = ",";
                                separatorValue = ", ";
                            }
                        }

                        // When the field exists in the dictionary but no row matches, Key and
                        // Value become empty strings. When the field is absent from the
                        // dictionary, both stay null.
                        result.Key = key;
                        result.Value = value;
                    }
                    break;
            }

            return result;
        }

        // -------------
        // The GetDocIDsByView() method accepts a view and returns all doc ids that match its query
        // -------------
        public List<long> GetDocIDsByView(long delegateID, ViewItem view, long solutionID = -1, bool dispachMode = false, long groupID = -1, List<long> affectingDocIDs = null, int relation = 0, int count = 0)
        {
            var principle = PrincipalInfo.GetPrincipal();
            var result = new List<long>();
            // A delegate that is neither the caller's own nor authorized gets an empty list, and
            // no query is run.
            if (DashboardModal.Modal.IsDelegate(delegateID) && !DashboardModal.Modal.IsMyDelegate(delegateID) && !DashboardModal.Modal.IsAuthorized(delegateID)) return result;

            var parameters = new DynamicParameters();
            // GetDataQuery is asked for distinct doc ids only, with no column data and no download
            // shaping. It also hands back the Dapper parameters that the query text refers to.
            var sql = GetDataQuery(principle.PrincipalID, delegateID, view, out parameters, solutionID, dispachMode, groupID, "", -1, docIDs: null, isColumnsDataNeeded: false, orderByColumnDataType: null, isDisctinct: true, affectedDocID: affectingDocIDs, parentTreeRelation: relation, isLoadDataForDownload: false, count: count);

            using (var reader = GetConn().QueryMultiple(sql, parameters))
            {
                // Only the first result set is read, as a list of longs.
                result = reader.Read<long>().ToList();
            }

            return result;
        }

        // -------------
        // The GetParentFolderIDSql() method accepts a folder id list and returns sql to get the folder ids
        // -------------
        public string GetParentFolderIDSql(long principalID, string folderIDs, string archiveDatabaseName = "")
        {
            // A folder with no parent is reported with Value 100. The ids are filtered through
            // SanitizeIdList before they are placed in the IN list.
            var sql = $@"SELECT FolderID AS ID, ISNULL(ParentFolderID, 100) AS Value FROM dbo.ABFolders (NOLOCK) WHERE FolderID IN ({SanitizeIdList(folderIDs)})";

            return sql;
        }

        // -------------
        // The GetScheduledToSql() method accepts a principal id and a list of doc ids and returns the scheduled date to columns sql
        // -------------
        public string GetScheduledToSql(long principalID, string docIDs, string archiveDatabaseName = "")
        {
            // The same pattern is used by the builders below. GetLongArrayEx splits the sanitized
            // list, #Temp holds the doc ids, an EXISTS filters on them, and #Temp is dropped at
            // the end so a later batch in the same session can create it again.
            // archiveDatabaseName is prefixed directly before "dbo.", so it must be empty or end
            // with a dot, for example "ArchiveDb." giving ArchiveDb.dbo.ABDocSettings.
            var sql = $@"
                SELECT Value AS DocID
                INTO #Temp
                FROM dbo.GetLongArrayEx('{SanitizeIdList(docIDs)}', ',')

                SELECT DS.DocID, DS.ScheduledTo 
                FROM {archiveDatabaseName}dbo.ABDocSettings (NOLOCK) DS 
                WHERE DS.UserID = DS.AccountID AND DS.AccountID = {principalID} AND EXISTS
                (
                    SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = DS.DocID
                )

                DROP TABLE #Temp
";

            return sql;
        }

        // -------------
        // The GetAttachmentsSql() method accepts a list of doc ids and returns the attachemnts columns sql
        // -------------
        public string GetAttachmentsSql(string docIDs, string archiveDatabaseName = "")
        {
            // Returns one row per attachment of every listed doc. Only the attachments table takes
            // the archive prefix.
            var sql = $@"
            SELECT Value AS DocID
            INTO #Temp
            FROM dbo.GetLongArrayEx('{SanitizeIdList(docIDs)}', ',')

            SELECT 
		        A.DocID
		        ,AttachID
		        ,Name
		        ,AttachType
		        ,AttachedOn
		        ,AttachedBy
		        ,AttachedByDelegate
		        ,Size
		        ,DisplayText
                ,TStamp
	        FROM {archiveDatabaseName}dbo.ABAttachments (NOLOCK) A
	        WHERE EXISTS
            (
                SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = A.DocID
            )

            DROP TABLE #Temp";

            return sql;
        }

        // -------------
        // The GetAttachmentsPermissionsSql() method accepts a list of doc ids and returns the attachemnts permissions columns sql
        // -------------
        public string GetAttachmentsPermissionsSql(string docIDs, string archiveDatabaseName = "")
        {
            // The permissions table is read from the current database, while ABAttachments takes
            // the archive prefix. A permission row with a null PrincipalID is returned as 0.
            var sql = @"
            SELECT Value AS DocID
            INTO #Temp
            FROM dbo.GetLongArrayEx('" + SanitizeIdList(docIDs) + @"', ',')

			SELECT 
				PermissionID , 
				AttachID , 
				PermissionType ,
				ISNULL(PrincipalID , 0) AS PrincipalID  
			FROM ABAttachentPermissions (NOLOCK) WHERE AttachID IN(
				SELECT 
					AttachID 
				FROM " + archiveDatabaseName + @"dbo.ABAttachments A (NOLOCK) 
				WHERE EXISTS
                (
                    SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = A.DocID
                )
			)

            DROP TABLE #Temp";

            return sql;
        }

        // -------------
        // The GetAttachmentsLocksSql() method accepts a list of doc ids and returns the attachemnts locks columns sql
        // -------------
        public string GetAttachmentsLocksSql(string docIDs, long principalID, long delegateID, string archiveDatabaseName = "")
        {
            // Joins locks to their attachments and to #Temp, so only locks on attachments of the
            // listed docs qualify. The principal and delegate ids are longs concatenated straight
            // into the text.
            var sql = @"
            SELECT Value AS DocID
            INTO #Temp
            FROM dbo.GetLongArrayEx('" + SanitizeIdList(docIDs) + @"', ',')

			SELECT 
				LockID
				,AL.AttachID
				,ISNULL(PrincipalID , 0) AS PrincipalID  
				,ISNULL(DelegateID , 0) AS DelegateID
				,LockedOn
			FROM ABAttachmentLocks AL (NOLOCK) 
				INNER JOIN " + archiveDatabaseName + @"dbo.ABAttachments A (NOLOCK) ON AL.AttachID = A.AttachID
				INNER JOIN #Temp T ON T.DocID = A.DocID
			WHERE AL.PrincipalID = " + principalID + "AND AL.DelegateID = " + delegateID +
            @"

            DROP TABLE #Temp";

            return sql;
        }

        // -------------
        // The GetDocPrincipalsDataSql() method accepts a list of doc ids and returns the doc principals data columns sql
        // -------------
        public string GetDocPrincipalsDataSql(string docIDs, bool useDateTime, string archiveDatabaseName = "")
        {
            // The CASE expression is split across several appends. Both branches below must close
            // it with "end" before the alias is added.
            var sql = @"
            SELECT Value AS DocID
            INTO #Temp
            FROM dbo.GetLongArrayEx('" + SanitizeIdList(docIDs) + @"', ',')

            SELECT 
                DP.DocID, 
                DP.PrincipalID, 
                DP.UserStatus, 
                P1.PrincipalName, 
                ISNULL(DP.PerformingDelegate, -1) AS [PerformingDelegateID],
                ISNULL(P2.PrincipalName, N'') AS [PerformingDelegateName], 
                CASE 
                    WHEN DP.ActualWorkDuration IS NULL THEN ' '
                    ELSE ";
            // With useDateTime, the stored duration is cast as is. Otherwise it is divided by 24
            // and rounded to two decimals before the cast. A null duration yields a single space
            // in both cases.
            if (useDateTime)
            {
                sql += "CAST(DP.ActualWorkDuration AS NVARCHAR(MAX)) end\r\n";
            }
            else
            {
                sql += "CAST(ROUND(DP.ActualWorkDuration / 24, 2) AS NVARCHAR(MAX)) end\r\n";
            }

            sql += " as ActualWorkDuration\r\n";

            sql += @"FROM dbo.ABDocPrincipals DP
            INNER JOIN dbo.ABPrincipals P1 ON P1.PrincipalID = DP.PrincipalID
            LEFT JOIN dbo.ABPrincipals P2 ON P2.PrincipalID = DP.PerformingDelegate
            WHERE EXISTS
            (
                SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = DP.DocID
            )

            DROP TABLE #Temp
";

            return sql;
        }

        // -------------
        // The GetSubItemsListSql() method accepts a list of doc ids and returns the sub item list columns sql
        // -------------
        public string GetSubItemsListSql(string docIDs, string archiveDatabaseName = "")
        {
            // Returns each parent–child pair whose parent is in the list, along with the child's
            // subject. Only ABDocs takes the archive prefix.
            var sql = $@"
SELECT Value AS DocID
INTO #Temp
FROM dbo.GetLongArrayEx('" + SanitizeIdList(docIDs) + $@"', ',')

SELECT DC.ParentID, DC.ChildID, D.Subject
FROM {archiveDatabaseName}dbo.ABDocs D
INNER JOIN dbo.ABDocChildren DC ON DC.ChildID = D.DocID AND EXISTS
(
    SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = DC.ParentID
)

DROP TABLE #Temp
";

            return sql;
        }

        // -------------
        // The GetUserStatusSql() method accepts a list of doc ids and returns the user status columns sql
        // -------------
        public string GetUserStatusSql(string docIDs, string archiveDatabaseName = "")
        {
            // Only principals whose right on the doc has AccessRight 2 are listed, each with the
            // status text produced by dbo.GetGridStatus.
            var sql = $@"
SELECT Value AS DocID
INTO #Temp
FROM dbo.GetLongArrayEx('" + SanitizeIdList(docIDs) + $@"', ',')

SELECT
	DP.DocID
	,P.PrincipalName AS Name
	,dbo.GetGridStatus(DP.UserStatus) AS Status
FROM {archiveDatabaseName}dbo.ABDocPrincipals DP
INNER JOIN {archiveDatabaseName}dbo.V_ABDocRights DR ON DR.DocID = DP.DocID AND DR.PrincipalID = DP.PrincipalID
INNER JOIN dbo.ABPrincipals P ON P.PrincipalID = DP.PrincipalID
WHERE DR.AccessRight = 2 AND EXISTS
(
    SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = DP.DocID
)

DROP TABLE #Temp";

            return sql;
        }

        /// <summary>
        /// Builds the activity batch. Principals are copied into #Principals and principal 0 is
        /// renamed to a fixed name. The INNER JOINs drop any activity whose creator or creating
        /// delegate is missing from ABPrincipals, and type 30 is always excluded.
        /// </summary>
        public string GetItemActivitiesSql(string docIDs, string archiveDatabaseName = "", string activityType="ActivitiesAndComments")
        {
            Log.Debug("Entering GetItemActivitiesSql, activityType: " + activityType);
            var sql = $@"
SELECT Value AS DocID
INTO #Temp
FROM dbo.GetLongArrayEx('" + SanitizeIdList(docIDs) + $@"', ',')
--CREATE INDEX __IX__T ON #Temp (DocID)

SELECT PrincipalID, PrincipalName
INTO #Principals
FROM dbo.ABPrincipals (NOLOCK)

UPDATE #Principals SET PrincipalName = 'SelraNia' WHERe PrincipalID = 0

SELECT 
	A.ActivityID
	,A.EntityID AS DocID
	,A.CreatedOn
    ,PU.PrincipalID AS UserID
	,PU.PrincipalName AS UserName
	,PD.PrincipalName AS DelegateName
	,ISNULL(A.RichDescription, A.Description) COLLATE DATABASE_DEFAULT AS RichDescription
	,A.ActivityType 
	,A.ParamsXML
	,A.CreatedBy
FROM {archiveDatabaseName}dbo.ABActivities (NOLOCK) A
INNER JOIN #Principals PU ON PU.PrincipalID = A.CreatedBy
INNER JOIN #Principals PD ON PD.PrincipalID = A.CreatedByDelegate
WHERE A.ActivityType NOT IN(30)";

            // "Activities" removes type 1, "Comments" keeps only type 1, and any other value,
            // including the default, keeps both kinds.
            if (activityType == "Activities")
            {
                sql += " AND A.ActivityType NOT IN(1)";
            }
            else if (activityType == "Comments")
            {
                sql += " AND A.ActivityType = 1"; //   Comment
            }


                // Appended in every case, so results are always limited to the listed docs and
                // returned newest first.
                sql += @" AND EXISTS
(
    SELECT TOP 1 1 FROM #Temp T WHERE T.DocID = A.EntityID 
)
ORDER BY A.CreatedOn DESC

DROP TABLE #Temp
DROP TABLE #Principals
";
            // The full generated SQL is logged at debug level.
            Log.DebugFormat("Exiting GetItemActivitiesSql, sql: {0}", sql);
            return sql;
        }

        /// <summary>
        /// Doubles single quotes so the text can sit inside a T-SQL string literal, for example
        /// it's becomes it''s.
        /// </summary>
        public string SQLstr(string str)
        {
            str = str.Replace("'", "''");
            return str;
        }
        public string SQLLong(string str)
        {
            // Empty parts are skipped and each part is parsed as a long, so "1, 2,,3" comes out as
            // "1,2,3". Any non-numeric part throws FormatException.
            var inters = str.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll<long>(i => long.Parse(i));

            var ints = string.Join(",", inters);
            return ints;
        }

        /// <summary>
        /// Keeps only digits, commas, minus signs and spaces, so "12, 3a4" becomes "12, 34". Null
        /// or empty input is returned unchanged.
        /// </summary>
        private static string SanitizeIdList(string ids)
        {
            if (string.IsNullOrEmpty(ids))
            {
                return ids;
            }

            return new string(ids.Where(ch => char.IsDigit(ch) || ch == ',' || ch == '-' || ch == ' ').ToArray());
        }

        /// <summary>
        /// Runs the nine Add... steps in a fixed order on the same list passed by ref, so any step
        /// that replaces the list hands the new one to the next. Each timer reading is cumulative
        /// from the start rather than per step.
        /// </summary>
        public void AddExtraColumnInfoToItems(long principalID, long delegateID, ref List<Item> items, ViewItem viewItem)
        {
            Log.DebugFormat("Entering AddExtraColumnInfoToItems principalID: {0}, delegateID: {1}, viewID: {2}", principalID, delegateID, viewItem.ViewID);
            var timer = Stopwatch.StartNew();
            AddItemActivitiesToItems(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingActivities = timer.Elapsed;
            AddItemActivitiesToParentItems(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingParentActivities = timer.Elapsed;
            AddItemUserStatus(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingUserStatus = timer.Elapsed;
            AddItemUserStatusToParentItems(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingParentUserStatus = timer.Elapsed;
            AddItemSubItemsList(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingSubItemsList = timer.Elapsed;
            AddItemAttachments(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingAttachments = timer.Elapsed;
            AddDocPrincipalsData(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingDocPrincipalsData = timer.Elapsed;
            AddScheduledTo(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingScheduledTo = timer.Elapsed;
            AddParentFolderID(viewItem, principalID, delegateID, ref items);
            var timerAfterAddingParentFolderID = timer.Elapsed;

            Log.DebugFormat("Exiting AddExtraColumnInfoToItems, \r\ntimerAfterAddingActivities: {0},\r\ntimerAfterAddingParentActivities: {1},\r\ntimerAfterAddingUserStatus: {2},\r\ntimerAfterAddingParentUserStatus: {3},\r\ntimerAfterAddingSubItemsList: {4},\r\ntimerAfterAddingAttachments: {5},\r\ntimerAfterAddingDocPrincipalsData: {6},\r\ntimerAfterAddingScheduledTo: {7},\r\ntimerAfterAddingParentFolderID: {8}", timerAfterAddingActivities, timerAfterAddingParentActivities, timerAfterAddingUserStatus, timerAfterAddingParentUserStatus, timerAfterAddingSubItemsList, timerAfterAddingAttachments, timerAfterAddingDocPrincipalsData, timerAfterAddingScheduledTo, timerAfterAddingParentFolderID);
        }

        /// <summary>
        /// Items are reordered only when the view has a TOPX above zero or a positive count is
        /// passed. Otherwise the list is left untouched. The default is ModifiedOn in descending
        /// order.
        /// </summary>
        public void SortItems(ref List<Item> items, ViewItem view, int count = 0)
        {
            try
            {
                Log.DebugFormat("Entering SortItems viewID: {0}", view.ViewID);
                long topx = -1;
                string sortField = "ModifiedOn";
                int sortOrder = -1;
                if (view != null)
                {
                    if (view.Query != null)
                    {
                        if (view.Query.TOPX > 0)
                        {
                            topx = view.Query.TOPX;
                        }

                        if (view.Query.Sort != null && view.Query.Sort.Count > 0)
                        {
                            // A first sort entry of "NoSort" keeps the default ModifiedOn field
                            // and the descending order.
                            if (view.Query.Sort[0] != "NoSort"){
                                sortField = view.Query.Sort[0];
                                sortOrder = view.Query.SortOrder;
                            }

                            Log.DebugFormat("SordItems sortField: {0}, sortOrder: {1}", sortField, sortOrder);
                        }
                    }
                    else
                    {
                        Log.Debug("view.Query is null!");
                    }
                }
                else
                {
                    Log.Debug("view is null!");
                }
                
                if (sortField != "NoSort")
                {
                    if (topx > 0 || count > 0)
                    {
                        long fieldID = 0;
                        Comparison<Item> compare = null;
                        ColumnItem col = null;
                        // A numeric sort field names a custom field, and its column supplies the
                        // comparison. If no column has that FieldID, compare stays null.
                        if (long.TryParse(sortField, out fieldID))
                        {
                            // sort by custom field, pull column item to get column type info
                            col = view.Columns.Where(c => c.FieldID == fieldID).FirstOrDefault();

                            if (col != null)
                            {
                                compare = GetColumnCustomFieldCompare(col);
                            }
                        }
                        else if (SystemFieldsDic.ContainsKey(sortField))
                        {
                            // sort by system field
                            compare = SystemFieldsDic[sortField];
                        }
                        else if (sortField.StartsWith("ParentField_"))
                        {
                            // sort by parent field, get foldername out of sort command
                            var field = sortField.Substring("ParentField_".Length);
                            if (long.TryParse(field, out fieldID))
                            {
                                // parent field is custom field type
                                col = view.Columns.Where(c => c.FieldID == fieldID).FirstOrDefault();
                                if (col != null)
                                {
                                    compare = GetColumnParentFieldCompare(col, field);
                                }
                            }
                            else
                            {
                                // parent field is system field type
                                col = view.Columns.Where(c => c.Name == field && c.Type == ColumnEnum.System).FirstOrDefault();
                                if (col != null)
                                {
                                    compare = GetColumnParentFieldCompare(col, field);
                                }
                            }
                        }

                        // Ties, or every pair when no comparison was found, fall back to
                        // ModifiedOnCompare unless ModifiedOn is already the sort field.
                        items.Sort((item1, item2) =>
                        {
                            var result = 0;

                            if (compare != null)
                            {
                                result = compare(item1, item2);
                            }

                            if (result == 0 && sortField != "ModifiedOn")
                            {
                                // sub-sort by ModifiedOn date desc if the two sorted properties are the same
                                result = ModifiedOnCompare(item1, item2);
                            }

                            return result;
                        });

                        // The list is sorted ascending and then reversed for -1, so the tie-break
                        // order is reversed as well.
                        if (sortOrder == -1)
                        {
                            items.Reverse();
                        }

                        Log.DebugFormat("After SordItems return TOP: {0} items", topx);
                        // topx is converted through its string form, so a value beyond the int
                        // range throws and is caught below.
                        var topInt = int.Parse(topx.ToString());
                        // TOPX is applied first and then count, so the smaller limit wins. For
                        // example, TOPX 50 and count 20 on 100 items keep 20.
                        if (topInt > 0 && topInt < items.Count)
                        {
                            items = items.GetRange(0, topInt);
                        }

                        if (count > 0 && count < items.Count)
                        {
                            items = items.GetRange(0, count);
                        }
                    }
                    else
                    {
                        Log.DebugFormat("No Sord Items TOPX: {0} sortField : {1}", topx, sortField);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the items stay in whatever state they had reached.
                // Because the list is passed by ref, a range taken above already replaces the
                // caller's list.
                Log.Error("failed to sort items !!! ", ex);
            }
            Log.Debug("Exiting SortItems");
        }
    }
}
