/*
 * Supports saving and moving docs. It detects dirty sub-item rows and resolves backslash folder
 * paths to folder IDs, stripping certain segment names and sending an alert when it finds them. It
 * also stores sub-item order and checks whether a child may change status under a linear-flow
 * parent. SetAffectedFields turns CDocDataSets into Item models, runs the hierarchy calculation on
 * each, writes the results back into new datasets and returns the other items the calculation
 * touched. SaveItems then stores those items under a temporary thread session for principal 1 and
 * restores the caller's session afterwards. SetChildrenOrdinal must run after new sub-item rows
 * are saved, because it looks up their IDs by Reference.
 */
namespace SelraNia.Server.Logic
{
    #region Using Statements
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Web.Security;

    using SelraNia.Common.ClientDataSets;
    using SelraNia.Common.Config;
    using SelraNia.Common.DataSets;
    using SelraNia.Common.Entities;
    using SelraNia.Common.Excel;
    using SelraNia.Common.API;
    using SelraNia.Common.Helpers;
    using SelraNia.Common.Logging;
    using SelraNia.Common.Types;
    using SelraNia.Server.Data;

    using NPoco;

    using SelraNia.Server.Data.Dashboard;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Entities.Enums;
    using SelraNia.Shared.Web.Common.Entities.Templates;
    using SelraNia.Common.ExitPoints;
    using SelraNia.Server.Data.Dashboard.BusinessLogic;
    using SelraNia.Server.Calculations;
    using SelraNia.Shared.Web.Common;
    using SelraNia.Shared.Web.Common.Converters;
    using SelraNia.Shared.Web.Common.Helpers;
    using System.Diagnostics.Eventing.Reader;
#endregion Using Statements
    
    public partial class DocLogic : StandAloneLogic, IDocLogic
    {
        /// <summary>
        /// Reports whether any sub-item row changed. Row 0 is excluded, matching
        /// SetChildrenOrdinal, which treats rows from index 1 as the children. A null dataset
        /// counts as clean.
        /// </summary>
        private bool AreSubitemsDirty(CDocDataSet ds)
        {
            if (ds == null)
            {
                return false;
            }

            return IsTableDirty(ds.Docs, 1);
        }

        /// <summary>
        /// Returns on the first row from startIndex that is Added, Modified or Deleted. Unchanged
        /// and Detached rows don't count. A null table, or a startIndex at or past the row count,
        /// gives false.
        /// </summary>
        private bool IsTableDirty(DataTable table, int startIndex)
        {
            if (table == null)
            {
                return false;
            }

            for (int i = startIndex; i < table.Rows.Count; i++)
            {
                if (table.Rows[i].RowState == DataRowState.Added || table.Rows[i].RowState == DataRowState.Modified || table.Rows[i].RowState == DataRowState.Deleted)
                {
                    return true;
                }
            }

            return false;
        }
        
        protected void UpdateItemFolder(long principalID, long itemID, string fullPath)
        {
            // Loads the doc by ID through GetValidEntity and hands it to the overload below, which
            // does the actual folder comparison and move.
            var item = GetValidEntity(itemID);
            this.UpdateItemFolder(principalID, item, fullPath);
        }

        protected void UpdateItemFolder(long principalID, Doc item, string fullPath)
        {
            // Compares the item's current folder for this principal with the folder its path
            // resolves to. It moves the item only when they differ, so saving again with the same
            // path does nothing.
            long curFolderID = item.FolderID(principalID);
            // Passing true creates any missing folders along the path. An empty path still yields
            // 0 and a one-segment path yields 100, and either is then compared with the current
            // folder like any other ID.
            long newFolderID = this.FindFolderID(principalID, fullPath, true, item.EntityID);

            if (newFolderID != curFolderID)
            {
                this.MoveToFolder(curFolderID, newFolderID, new[] { item.EntityID });
            }
        }

        /// <summary>
        /// Resolves a backslash path to a folder ID for the principal, after fixPath has cleaned
        /// it. The first segment is never matched by name: the walk starts at folder 100 and looks
        /// up each later segment under the folder found so far. Example: "Root\Projects\A" finds
        /// Projects under folder 100, then A under Projects, and returns A's ID.
        /// </summary>
        private long FindFolderID(long principalID, string fullPath, bool createIfNotFound, long itemID)
        {
            Principal principal = PrincipalLogic.GetValidPrincipal(principalID);
            fullPath = fixPath(principal, fullPath, itemID);

            // RemoveEmptyEntries means leading, trailing or doubled backslashes don't produce
            // empty names. For example, "\Root\\X\" splits into two segments.
            string[] pathSegments = fullPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (pathSegments.Length == 0)
            {
                return 0;
            }

            if (pathSegments.Length == 1)
            {
                // A single segment names only the top level, which maps to folder 100 without any
                // lookup.
                return 100;
            }
            
            var parentFolder = FolderCache.GetFolder(100);
            Folder item = null; 
   
            for (int i = 1; i < pathSegments.Length; i++)
            {
                string folderName = pathSegments[i];
                // Names are compared with string.Equals, which is ordinal and case-sensitive, so
                // "projects" does not match an existing "Projects". Only the principal's own
                // Folders list is searched.
                item = principal.Folders.Find(x => x.Name.Equals(folderName) && x.ParentFolder == parentFolder.EntityID);
                if (item == null)
                {
                    // A missing segment is created under the current parent when creation is
                    // allowed. Otherwise the whole lookup gives up with 0 rather than returning a
                    // partial match.
                    if (createIfNotFound)
                    {
                        item = GlobalSettings.Logic.FolderLogic.CreateFolder(parentFolder.EntityID, folderName);
                    }
                    else
                    {
                        return 0;
                    }
                }

                // The found or created folder becomes the parent for the next segment.
                parentFolder = item;
            }

            // item cannot be null here: the loop ran at least once because there are two or more
            // segments, and each pass either assigned item or returned.
            return item.EntityID;
        }

        /// <summary>
        /// Removes the listed folder segments from a path and alerts by email when any is present.
        /// The English names are detected case-insensitively, but only the spelled-out casings are
        /// removed, and only when a backslash precedes them. Example: "Root\Delegated
        /// Accounts\Team" becomes "Root\Team".
        /// </summary>
        private string fixPath(Principal principal, string fullPath, long itemID)
        {
            // Any failure in detection, logging or alerting is logged and swallowed. The method
            // then returns whatever fullPath held at that moment, so the caller goes on resolving
            // the folder.
            try
            {
                if (fullPath.Contains(@"חשבונות משותפים") ||
                    fullPath.ToLower().Contains("delegated accounts") ||
                    fullPath.ToLower().Contains("deleted items"))
                {
                    var originalPath = fullPath;
                    fullPath = fullPath
                                .Replace(@"\חשבונות משותפים", "")
                                .Replace(@"\Delegated Accounts", "")
                                .Replace(@"\delegated Accounts", "")
                                .Replace(@"\Delegated accounts", "")
                                .Replace(@"\delegated accounts", "")
                                .Replace(@"\Deleted Items", "")
                                .Replace(@"\deleted Items", "")
                                .Replace(@"\Deleted items", "")
                                .Replace(@"\deleted items", "");
                    // The original and rewritten paths are logged at error level before the alert
                    // is attempted, so the change is recorded even if mailing fails.
                    Log.ServerLog.Error($"FindFolderID - Folder path is {originalPath} new path is: {fullPath}");




                    //Send email to administrator
                    long verifyPrincipalId = -1;
                    try
                    {
                        // There may be no current thread session. The empty catch keeps
                        // verifyPrincipalId at -1 so the alert message is still built and sent.
                        verifyPrincipalId = CommonSessionInfo.GetThreadSession().UserID;
                    }
                    catch (Exception)
                    {
                    }

                    // When itemID is 0 or less the subject ends without a number.
                    var subject = "SelraNia has detected a problem while creating item " + (itemID > 0 ? itemID.ToString() : "");
                    var msg = $"An item from user {principal.EntityID} by user {verifyPrincipalId} was created with Suspicious folder: {originalPath} (was fixed to {fullPath})";
                    var from = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SystemEmail", "dont@reply.me");
                    var debugExtraEmail = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("DebugExtraMail", "");
                    // The recipient list is built in order: support address, then the debug
                    // address, then the principal's primary email, joined with ", ". Empty
                    // settings are skipped, so with no support address but a debug one, the debug
                    // address comes first.
                    var to = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SupportServiceEmailAddress", "");
                    // add the debug address as well
                    if (!string.IsNullOrEmpty(debugExtraEmail))
                    {
                        to = string.IsNullOrEmpty(to) ? debugExtraEmail : to + ", " + debugExtraEmail;
                    }

                    //adding user email 
                    to = string.IsNullOrEmpty(to) ? principal.EmailPrimary : to + ", " + principal.EmailPrimary;
                    // The alert is sent only when at least one recipient was gathered.
                    if (!string.IsNullOrEmpty(to))
                    {
                        GlobalSettings.Logic.AdminLogic.SendSystemAlert(from, to, subject, msg);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Failed fixing path ", ex);
            }
            return fullPath;
        }

        /// <summary>
        /// An unset migration date (DateTime.MinValue) means no item counts as migrated. Otherwise
        /// an item counts only when it was last modified strictly before that date, so an equal
        /// timestamp does not.
        /// </summary>
        protected bool IsItemMigrated(Doc item)
        {
            if (SettingsLogic.MigrationDate == DateTime.MinValue)
            {
                return false;
            }

            return  SettingsLogic.MigrationDate > item.ModifiedOn;
        }

        /// <summary>
        /// Compares two descriptions after removing every whitespace or control character and every
        /// "&amp;nbsp;". Layout-only edits therefore compare as 0. Example: "&lt;p&gt;a
        /// b&lt;/p&gt;" and "&lt;p&gt;ab&amp;nbsp;&lt;/p&gt;" both become "&lt;p&gt;ab&lt;/p&gt;".
        /// The comparison is culture-sensitive, and null sorts before any string.
        /// </summary>
        protected int CompareDescription(string oldText, string newText)
        {
            oldText = RemoveWhiteSpaceCharacters(oldText, "&nbsp;");
            newText = RemoveWhiteSpaceCharacters(newText, "&nbsp;");

            return string.Compare(oldText, newText);
        }

        /// <summary>
        /// Null or empty text is returned unchanged.
        /// </summary>
        public string RemoveWhiteSpaceCharacters(string text, params string[] words)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Keeps only characters above code 32, so spaces, tabs, line breaks and other
                // control characters are dropped. Char 160 is kept.
                if (c > ' ')
                {
                    sb.Append(c);
                }
            }

            // The words are removed after whitespace removal, so a word that itself contains a
            // space can never match.
            if (words != null)
            {
                foreach (var item in words)
                {
                    sb.Replace(item, string.Empty);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Stores the order of the sub-item rows (rows 1 onward) under parentId. Existing children
        /// are keyed by their requested ordinal, with null read as 0. New children are first
        /// resolved to IDs through their Reference. Example: existing A with ordinal 2, existing B
        /// with ordinal 2 and new C with ordinal 1 become A:2, B:3, C:1, so the stored order is C,
        /// A, B.
        /// </summary>
        private void SetChildrenOrdinal(CommonSessionInfo session, long parentId, CDocDataSet ds)
        {
            // Clients older than versionSupportsSubItemsOrder don't send ordinals, so nothing is
            // stored for them.
            if (session.ClientVersion < versionSupportsSubItemsOrder)
            {
                return;
            }

            // Row 0 is not a child, so a count of 1 or less means there are no children to order.
            if (ds == null || ds.Docs.Count <= 1)
            {
                return;
            }

            // The parent check runs only after the early exits, so a non-positive parentId with no
            // children returns without error.
            if (parentId <= 0)
            {
                throw new ArgumentOutOfRangeException("parentId", "Argument 'parentId' must be positive.");
            }

            Log.ServerLog.Debug("SetChildrenOrdinal Started");

            // children with a given ordinal (or where no ordinal was given).
            var prescribed = new SortedDictionary<int, long>();

            // children with no db ID (new children), must be saved and re-ordered.
            var childrenWithNoIdAndOrdinal = new List<string>();

            for (int i = 1; i < ds.Docs.Count; i++)
            {
                CDocDataSet.DocsRow row = ds.Docs[i];
                // Deleted rows are left out of the ordering entirely.
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                int ordinal = row.IsOrdinalNull() ? 0 : row.Ordinal;
                long childId = row.DocID;
                if (childId > 0)
                {
                    // this child already exists in the DB, save target ordinal for setting
                    if (prescribed.ContainsKey(ordinal))
                    {
                        // The current maximum key plus 1 is always free, so Add cannot throw. The
                        // clashing child moves to the end of the order built so far, not next to
                        // its requested slot.
                        ordinal = prescribed.Keys.Last() + 1;
                    }

                    prescribed.Add(ordinal, childId);
                    Log.ServerLog.Debug(string.Format("SetChildrenOrdinal adding {0}({1}) with ordinal {2}", childId, row.Reference, ordinal));
                }
                else
                {
                    // save this child's reference for later use.
                    childrenWithNoIdAndOrdinal.Add(row.Reference);
                }
            }

            // handle children with no ID, these were added and will be saved, then get a prescribed ordinal.
            if (childrenWithNoIdAndOrdinal.Count > 0)
            {
                // This needs the new rows to be saved already so their references resolve. The
                // count must match exactly, otherwise the method logs and throws.
                EntityIDDataSet childrenIds = DocCommands.DocIDsByReferences(childrenWithNoIdAndOrdinal.ToArray());
                if (childrenIds.IDS.Count != childrenWithNoIdAndOrdinal.Count)
                {
                    Log.ServerLog.Error("Unexpected child reference, number of references does not match. References are: " + childrenWithNoIdAndOrdinal.Aggregate((i, j) => i + "," + j));
                    throw new Exception("Unexpected child reference.");
                }

                // IDs are paired with references by index i, so this relies on DocIDsByReferences
                // returning IDs in the order the references were passed.
                for (int i = 0; i < childrenWithNoIdAndOrdinal.Count; i++)
                {
                    string reference = childrenWithNoIdAndOrdinal[i];
                    // Single quotes are doubled to escape them inside the DataTable.Select filter.
                    // A reference matching zero rows or several rows throws.
                    var selectCondition = string.Format("Reference='{0}'", reference == null ? null : reference.Replace("'", "''"));
                    var row = (CDocDataSet.DocsRow[])((DataTable)ds.Docs).Select(selectCondition);
                    if (row.Length != 1)
                    {
                        Log.ServerLog.Error("Unexpected child reference, References is: " + reference);
                        throw new Exception("Unexpected child reference " + reference);
                    }

                    int ordinal = row[0].IsOrdinalNull() ? 0 : row[0].Ordinal;
                    long childId = childrenIds.IDS[i].EntityID;

                    if (prescribed.ContainsKey(ordinal))
                    {
                        // New children use the same rule as existing ones: an ordinal that is
                        // already taken becomes the current maximum plus 1.
                        ordinal = prescribed.Keys.Last() + 1;
                    }

                    prescribed.Add(ordinal, childId);
                }
            }

            if (prescribed.Count > 0)
            {
                // SortedDictionary values enumerate in ascending key order, so the array is the
                // final child sequence. Only the relative order is passed on, not the ordinal
                // numbers.
                long[] childrenArray = new long[prescribed.Values.Count];
                prescribed.Values.CopyTo(childrenArray, 0);
                SelraNia.Server.Data.DocCommands.SetChildrenOrdinal(parentId, childrenArray);
            }
        }

        /// <summary>
        /// Checks a status change against every parent. Non-linear parents impose no rule, a linear
        /// parent must pass ValidateLinearWorkflow, and the first failure returns false. Any other
        /// flow type throws. A doc with no parents is always valid.
        /// </summary>
        protected bool ValidateWorkflow(Doc doc, StatusEnum nextStatus)
        {
            bool isValid = true;
            foreach (Doc parent in doc.ParentDocs)
            {
                var flowType = parent.GetFlowType();
                switch (flowType)
                {
                    case FlowType.NonLinear:
                        break;
                    case FlowType.Linear:
                        // isValid is always true on entry here, because a false result returns
                        // immediately, so the non-short-circuit & changes nothing.
                        isValid = isValid & ValidateLinearWorkflow(doc, parent, nextStatus);
                        if (!isValid)
                        {
                            return false;
                        }
                        break;
                    default:
                        throw new NotImplementedException($"'{flowType}' isn't implemented.");
                }
            }

            return isValid;
        }
        
        /// <summary>
        /// Decides whether doc may move to nextStatus, based on its predecessor under parent,
        /// meaning the sibling with the highest lower ordinal. It allows the move in four cases:
        /// one of doc's parents is a parent-item template in concurrent publish; the predecessor is
        /// missing or New and the target is Open; the predecessor is Close or CloseBeforeSign and
        /// the target is Open; or the predecessor uses a parent-item template and is also one of
        /// doc's parents.
        /// </summary>
        protected bool ValidateLinearWorkflow(Doc doc, Doc parent, StatusEnum nextStatus)
        {
            // Allow actions for child items if parent item is final and isParent (concurrent publishing).
            foreach (var docParent in doc.ParentDocs)
            {
                // Only the first parent whose template is a parent item is examined. The break
                // ends the loop whether or not concurrent publishing applies.
                if (docParent.CustomTemplateID > 0)
                {
                    var template = TemplateCache.GetTemplate(docParent.CustomTemplateID);
                    if (template != null && template.IsParentItem)
                    {
                        if (IsConcurrentPublish(docParent))
                        {
                            return true;
                        }

                        break;
                    }
                }
            }

            int docOrdinal = parent.GetChildOrdinal(doc.EntityID);
            var orderedChildren = SortChildrenByOrdinal(parent);
            // LastOrDefault over ascending keys picks the nearest lower ordinal. When doc is
            // first, the default pair gives 0, meaning no predecessor. Example: keys {1:10, 3:11,
            // 5:12} with doc at 5 give 11, and with doc at 1 give 0, which is treated as New.
            long previousOrdinalChildID = orderedChildren
                .LastOrDefault(x => x.Key < docOrdinal)
                .Value;
            var previousOrdinalChildStatus = previousOrdinalChildID == 0 ? StatusEnum.New : DocCache.GetDoc(previousOrdinalChildID).Status;

            // if there is no previous child or it is new, this child can be opened
            if (previousOrdinalChildStatus == StatusEnum.New && nextStatus == StatusEnum.Open)
            {
                return true;
            }

            // if previous child is completed then this child can be closed 
            // or reopened if parentDoc finished
            if (previousOrdinalChildStatus == StatusEnum.Close || previousOrdinalChildStatus == StatusEnum.CloseBeforeSign)
            {
                // A closed predecessor only unlocks Open. Other targets fall through to the
                // concurrent check below.
                if (nextStatus == StatusEnum.Open)
                {
                    return true;
                }
            }

            // validate concurrent publishing  - linear status with parent item
            // a parent status can be change to open only if all it's childs are done
            bool isConcurrent = false;

            Doc prevChildDoc = DocCache.GetDoc(previousOrdinalChildID);

            if (prevChildDoc != null && prevChildDoc.CustomTemplateID > 0)
            {
                var template = TemplateCache.GetTemplate(prevChildDoc.CustomTemplateID);
                if (template != null)
                {
                    isConcurrent = template.IsParentItem;
                }
            }

            // This lets doc proceed when its predecessor is a parent-item template that is also
            // one of doc's own parents. Any status not covered by the earlier cases ends here with
            // false.
            if (isConcurrent && doc.ParentDocIDs.Contains(previousOrdinalChildID))
            {
                return true;
            }

            return false;
        }

        protected void ThrowInvalidWorkflowOperation(Doc doc)
        {
            // Always throws a LogicException with InvalidStatus and the doc's subject in the
            // message; it never returns.
            throw new LogicException(String.Format(Shared.Resources.Messages.Errors.ErrorInvalidWorkflowOperation, doc.Subject), ServerErrorCodes.InvalidStatus);
        }
        

        /// <summary>
        /// Picks a doc's initial status by type: Post starts Open, Tender starts at
        /// WaitForSubmission, and every other type starts New.
        /// </summary>
        protected StatusEnum GetStatusNew(Doc doc)
        {
            switch (doc.DocType)
            {
                case DocTypeEnum.Post:
                    return StatusEnum.Open;
                case DocTypeEnum.Tender:
                    return StatusEnum.WaitForSubmission;
                default:
                    return StatusEnum.New;
            }
        }

        /// <summary>
        /// Maps ordinal to child ID in ascending ordinal order. A duplicate ordinal is moved to the
        /// current maximum plus 1, so clashes keep the ChildDocIDs order. Example: X:1, Y:1, Z:2
        /// gives X→1, Y→2, and then Z's 2 is taken, so Z→3; the order is X, Y, Z.
        /// </summary>
        protected SortedDictionary<int, long> SortChildrenByOrdinal(Doc parent)
        {
            var orderedChildren = new SortedDictionary<int, long>();
            foreach (var childId in parent.ChildDocIDs)
            {
                int childrenOrdinal = parent.GetChildOrdinal(childId);

                // make sure childrenOrdinal is unique
                //  - this might not be necessary, i added it because SortedDictionary don't handle the same key
                if (orderedChildren.Keys.Contains(childrenOrdinal))
                {
                    childrenOrdinal = orderedChildren.Keys.Last() + 1;
                }

                orderedChildren.Add(childrenOrdinal, childId);
            }

            return orderedChildren;
        }
        
        /// <summary>
        /// Walks up through parents recursively and returns true as soon as any ancestor, at any
        /// depth, has linear flow.
        /// </summary>
        protected bool IsPartOfLinearProgress(Doc doc)
        {
            foreach (Doc parent in doc.ParentDocs)
            {
                if (parent.GetFlowType() == FlowType.Linear || IsPartOfLinearProgress(parent))
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Collects descendants depth-first that are linear themselves or have a linear ancestor.
        /// If doc itself is linear, every descendant qualifies. A descendant reachable through more
        /// than one parent appears once per path, since nothing removes duplicates.
        /// </summary>
        private List<long> GetLinearProgressChildren(Doc doc)
        {
            var list = new List<long>();
            foreach (Doc child in doc.ChildDocs)
            {
                if (child.GetFlowType() == FlowType.Linear || IsPartOfLinearProgress(child))
                {
                    list.Add(child.EntityID);
                }

                list.AddRange(GetLinearProgressChildren(child));
            }

            return list;
        }

        /// <summary>
        /// Turns HTML into plain text. Null becomes "". Quotes are replaced with typographic ones
        /// before tags are stripped, so quotes inside tag markup change too. Char 160 becomes a
        /// plain space, char 8207 is removed, and the result is trimmed.
        /// </summary>
        public string FixHtml(string str)
        {
            var htmlText =  str ?? "";

            //protecting duplicante
            htmlText = htmlText.Replace("'", "’").Replace("\"", "”");
            htmlText = HtmlHelperAspose.HtmlStripTags(htmlText);
            htmlText = htmlText.Replace((char)160, (char)32);
            htmlText = htmlText.Replace(((char)8207).ToString(), string.Empty);

            return htmlText.Trim();
        }

        /// <summary>
        /// Lists descendants in post-order, so each child's own descendants come before the child.
        /// Example: A→B→C gives [C, B] for A. Docs reachable by several paths repeat.
        /// </summary>
        protected List<long> GetAllChildren(Doc doc)
        {
            var list = new List<long>();
            foreach (Doc child in doc.ChildDocs)
            {
                list.AddRange(this.GetAllChildren(child));
                list.Add(child.EntityID);
            }

            return list;
        }

        private List<Item> SetAffectedFields(long accountID, ref CDocDataSet ds)
        {
            // Wraps the single dataset in an array and copies element 0 back, because the array
            // overload replaces the array with new CDocDataSet instances.
            CDocDataSet[] cds = { ds };
            var result = this.SetAffectedFields(accountID, ref cds);
            ds = cds[0];
            return result;
        }

        /// <summary>
        /// Save item's calculated fields that are effacted from the save method of main item
        /// </summary>
        public List<Item> SetAffectedFields(long accountID, ref CDocDataSet[] cds)
        {
            try
            {
                // check for items that have there sub items changed
                var subItemsChangedDic = CheckForSubItemsChanged(cds);

                // convert CDocDataSets to items so we can use Item.cs clases 
                // which contains the effected fields methods
                var items = ConvertCdocsToItems(cds, subItemsChangedDic);


                // save in a dic the items sent to save by the user
                var itemsMap = new Dictionary<long, Item>();
                // itemsMap is used only to keep the caller's own items out of the affected list
                // returned below.
                foreach (var item in items)
                {
                    itemsMap[item.DocID] = item;
                }

                // dic of affected items (the key is for avoiding duplicates affected items)
                var otherItems = new Dictionary<long, Item>();
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];

                    // zhis is for padding the model to model like save does for subitems
                    var subItems = item.SubItems;

                    // get the item from db
                    Item oldItem = null;
                    // Items with DocID 0 or less have no stored version, so oldItem stays null for
                    // new items.
                    if (item.DocID > 0)
                    {
                        oldItem = SelraNia.Server.Data.Dashboard.WebModal.Modal.GetItem(accountID, item.DocID, false);
                    }

                    // in save we get the show during edit true/false according to the client, 
                    // but here we are missing the flag so we are getting it from a function we build getting all control values
                    bool subItemsChanged = subItemsChangedDic.ContainsKey(item.DocID) ? subItemsChangedDic[item.DocID] : false;

                    // item and subItems are passed by ref and may be replaced by the calculation.
                    // The returned list holds other docs whose calculated fields changed.
                    var otherAffectedItems = SelraNia.Server.Data.Dashboard.WebModal.Modal.CalculateItemHierarchyBeforeSave(accountID, ref item, oldItem, ref subItems, subItemsChanged);

                    if (otherAffectedItems != null)
                    {
                        foreach (var otherItem in otherAffectedItems)
                        {
                            // verify that the affected item isn't one of the sent items
                            if (!itemsMap.ContainsKey(otherItem.DocID))
                            {
                                // Keyed by DocID, so when several saved items affect the same doc,
                                // the last reported version wins.
                                otherItems[otherItem.DocID] = otherItem;
                            }
                        }
                    }

                    // Writing the calculated item back into the list lets ConvertItemsToCdocs pair
                    // it with the matching dataset by index.
                    items[i] = item;
                }

                // convert back the items to cds list
                cds = ConvertItemsToCdocs(cds, items);

                // return the affected items
                return otherItems.Select(kv => kv.Value).ToList();
            }
            catch (Exception ex)
            {
                // Logs with the first dataset's primary doc ID, or -1 for an empty array, then
                // rethrows. cds is still the caller's array here, because it is reassigned only on
                // success.
                long docID = cds.Length > 0 ? cds[0].PrimaryDoc.DocID : -1;
                Log.GetLog().Error("SetAffectedFields failed for doc " + docID, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Marks each dataset's primary doc as changed when its set of non-deleted child row IDs
        /// differs from the cached doc's ChildDocIDs. Order alone doesn't count. Example: old {5,6}
        /// with rows {5,7} is true, and with rows {6,5} is false. A doc missing from the cache is
        /// false.
        /// </summary>
        private Dictionary<long, bool> CheckForSubItemsChanged(CDocDataSet[] cds)
        {
            var map = new Dictionary<long, bool>();
            foreach (var cd in cds)
            {
                var subItemsChanged = false;
                // get doc
                var oldDoc = DocCache.GetDoc(cd.PrimaryDoc.DocID);
                if (oldDoc != null)
                {
                    var oldSubItemsIDs = oldDoc.ChildDocIDs != null ? oldDoc.ChildDocIDs.ToList() : new List<long>();

                    // CDoc contains sub item rows, build the sub item IDs list
                    var subItemsID = new List<long>(); ;
                    var subItems = cd.GetChildDocRows();
                    foreach (var item in subItems)
                    {
                        if (item.RowState != DataRowState.Deleted)
                        {
                            // on save for new sub item that user added and remove he doesn't send the replace param on delete
                            // so we verify here the item is deleted 
                            subItemsID.Add(item.DocID);
                        }
                    }

                    // get the new and removed sub items that the user changed (the dirty datasetsRow isn't valid so we find them ourselves)
                    subItemsChanged = subItemsID.Any(id => !oldSubItemsIDs.Contains(id));
                    // Both directions are checked, so both added and removed children count as a
                    // change.
                    subItemsChanged = subItemsChanged || oldSubItemsIDs.Any(id => !subItemsID.Contains(id));
                }

                map[cd.PrimaryDoc.DocID] = subItemsChanged;
            }

            return map;
        }

        private List<Item> ConvertCdocsToItems(CDocDataSet[] cds, Dictionary<long, bool> subItemsChangedDic)
        {
            var items = new List<Item>();
            foreach (var cd in cds)
            {
                // A dataset missing from the map is treated as having unchanged sub-items.
                var subItemsChanged = subItemsChangedDic.ContainsKey(cd.PrimaryDoc.DocID) ? subItemsChangedDic[cd.PrimaryDoc.DocID] : false;
                items.Add(CDocDataSetConverter.ToItem(cd, subItemsChanged));
            }

            // load the parent items templates
            var parentIDs = new HashSet<long>();
            foreach (var item in items)
            {
                if (item.ParentItems != null)
                {
                    foreach (var parentItem in item.ParentItems)
                    {
                        if (parentItem.DocID > 0 && !parentIDs.Contains(parentItem.DocID))
                        {
                            parentIDs.Add(parentItem.DocID);
                        }
                    }
                }
            }

            if (parentIDs.Count > 0)
            {
                // Reads CustomTemplateID for all distinct saved parent IDs in one query rather
                // than one query per parent. The IDs are longs joined directly into the IN list.
                var query = "SELECT DocID AS ID, CustomTemplateID AS Value FROM ABDocs WHERE DocID IN (" + string.Join(",", parentIDs) + ")";
                var db = SelraNia.Server.Data.Dashboard.WebModal.Modal.GetDB(false);
                var parentTemplates = db.Fetch<IDLong>(query);
                var dic = new Dictionary<long, long>();
                parentTemplates.ForEach(v =>
                {
                    dic[v.ID] = v.Value;
                });

                foreach (var item in items)
                {
                    if (item.ParentItems != null)
                    {
                        foreach (var parentItem in item.ParentItems)
                        {
                            // A parent not in the result, including any parent with DocID 0 or
                            // less, gets template ID 0.
                            parentItem.Template = new IDNameItem { ID = dic.ContainsKey(parentItem.DocID) ? dic[parentItem.DocID] : 0 };
                        }
                    }
                }
            }

            // return items
            return items;
        }

        /// <summary>
        /// Pairs items[i] with cds[i] by index. This holds because ConvertCdocsToItems builds the
        /// list in dataset order and SetAffectedFields replaces items in place. Templates are
        /// loaded once for principal 1 without clearing the cache.
        /// </summary>
        private CDocDataSet[] ConvertItemsToCdocs(CDocDataSet[] cds, List<Item> items)
        {
            var newCds = new List<CDocDataSet>();

            bool clearCache = false;
            var templates = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetTemplates(1, clearCache, true);

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var cd = cds[i];

                newCds.Add(CDocDataSetConverter.FromItem(cd, item, templates));
            }

            return newCds.ToArray();
        }

        /// <summary>
        /// Saves the affected items as principal 1 under a temporary thread session (1, 1). A null
        /// or empty list returns before the session is touched.
        /// </summary>
        public void SaveItems(long accountID, List<Item> otherItems, long currentDocID)
        {
            if (otherItems != null && otherItems.Count > 0)
            {
                const long principalID = 1;
                var session = CommonSessionInfo.GetThreadSession();
                PrincipalInfo.SetThreadSession(1, 1);
                try
                {

                var templates = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetTemplates(principalID, false, false);
                foreach (var item in otherItems)
                {
                    // Each item is saved in its own try. A failure is logged and recorded as
                    // AffectedRowError feature usage, together with currentDocID and the stack
                    // trace, and the remaining items are still saved.
                    try
                    {
                        //the calculations model will be set from the user
                        item.SetProperty(ItemPropertiesEnum.IsPostOrUpdateCalculations, true.ToString());
                        bool isNew;
                        SelraNia.Server.Data.Dashboard.WebModal.Modal.SaveItem(principalID, 1, item, templates, out isNew, false, calcSubitemsFromParent: true);
                    }
                    catch (Exception ex)
                    {
                        Log.GetLog().Error("Error while saving affected item " + item.DocID, ex);

                        var errorLogData = new { relatedDocId = currentDocID, failedSaveItemDocId = item.DocID, error = ex.Message, stackTrace = ex.StackTrace };
                        FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AffectedRowError, JSONHelper.ToJSON(errorLogData));
                    }
                }

                }
                finally
                {
                    // Restores the caller's account and user. If there was no session before, it
                    // clears the session instead of leaving the temporary one in place.
                    if (session != null)
                    {
                        PrincipalInfo.SetThreadSession(session.AccountID, session.UserID);
                    }
                    else
                    {
                        CommonSessionInfo.SetThreadSession(null);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the process view around itemID. DocCommands returns a map from doc ID to tree
        /// level, using allowDrillUp. Docs that are Closed, Draft or Invalid are skipped, including
        /// itemID itself, in which case no entry is marked Selected.
        /// </summary>
        public ProcessItem[] GetProcessItems(long itemID, string source)
        {
            var resultItems = new List<ProcessItem>();
            var requestSource = PathHelper.GetRequestSource(source);

            var items = DocCommands.GetProcesItems(itemID, this.allowDrillUp);
            long[] itemIds = new long[items.Count];
            // The keys are copied to an array, so the loop reads the map only through the indexer
            // while building entries.
            items.Keys.CopyTo(itemIds, 0);

            foreach (long curItemId in itemIds)
            {
                Doc item = DocCache.GetDoc(curItemId);
                if (item.Status == StatusEnum.Closed || item.Status == StatusEnum.Draft || item.Status == StatusEnum.Invalid)
                {
                    continue;
                }

                var processItem = this.CreateProcessItem(item, items[item.EntityID], item.EntityID == itemID, requestSource);
                resultItems.Add(processItem);
            }

            return resultItems.ToArray();
        }

        /// <summary>
        /// Fills a ProcessItem from the doc and its level in the tree. A link is set only when the
        /// viewer can open the doc and the source is one of the two handled values. Other sources
        /// leave Link unset, and a missing session uses account ID 0 in the link.
        /// </summary>
        private ProcessItem CreateProcessItem(Doc item, int level, bool selected, RequestSource linkType)
        {
            ExceptionHelper.ThrowIfArgumentNull(item, "item");

            ProcessItem processItem = new ProcessItem();
            var principalInfo = CommonSessionInfo.GetThreadSession();

            processItem.ID = item.EntityID;
            processItem.Subject = item.Subject;
            processItem.OwnerName = PrincipalCache.GetPrincipal(item.From).PrincipalName;
            processItem.Status = this.GetProcessItemStatus(item);
            processItem.DueDate = this.GetItemDueDate(item);

            if (item.CanViewDoc)
            {
                if (linkType == RequestSource.SelraNia)
                {
                    processItem.Link = LinkHelper.CreateItemHref(principalInfo == null ? 0 : principalInfo.AccountID, item.EntityID);
                }
                else if (linkType == RequestSource.ABCloud)
                {
                    processItem.Link = PathHelper.CreateViewItemUrl(principalInfo == null ? 0 : principalInfo.AccountID, item.EntityID);
                }
            }

            processItem.Accessible = item.CanViewDoc;
            // Children and Parents hold only the IDs of direct relations. Level and Selected come
            // from the caller's tree walk.
            processItem.Children = this.GetItemIdsList(item.ChildDocs);
            processItem.Parents = this.GetItemIdsList(item.ParentDocs);
            processItem.Level = level;
            processItem.Selected = selected;
            processItem.Recipients = DocHelper.GetPrincipalsList(item.Recipients);

            return processItem;
        }
    }
}
