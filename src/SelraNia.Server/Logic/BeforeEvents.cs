/*
 * Defines the base for cancellable events and a collection that gathers pending distribution
 * events before sending them as one batch. Callers add events either by document or by document
 * and principal. Adding by document walks the document's access rights and picks eligible
 * principals by document type. Entries are keyed on the (docID, principalID) pair, so each pair
 * holds at most one event. Distribute gives every gathered event one timestamp, raises each
 * through the stand-alone logic, clears the collection and then refreshes the dashboard once per
 * distinct document.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Base for before-events: a handler sets Cancel to stop the operation and may set Message to
    /// replace the text reported when the operation is denied.
    /// </summary>
    public class CancellableEventArgs : EventArgs
    {
        private bool cancel;

        /// <summary>
        /// Gets or sets a value indicating whether the event should be canceled or not.
        /// </summary>
        /// <value>
        /// True if the event should be cancelled, false if it should not be cancelled.
        /// </value>
        public bool Cancel
        {
            get { return cancel; }
            set { cancel = value; }
        }

        /// <summary>
        /// Replacement message when operation is denied.
        /// </summary>
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// Message starts as an empty string, not null.
        /// </summary>
        private string message = "";
    }

    public class DistributionCollection
    {
        /// <summary>
        /// Keyed on (docID, principalID). A new event replaces an existing entry for the same pair
        /// unless that entry is an Insert or a Delete, which are kept.
        /// </summary>
        private readonly
            Dictionary<KeyValuePair<long, long>, DistributionEventArgs> dictionary;

        public DistributionCollection()
        {
            dictionary = new Dictionary<KeyValuePair<long, long>, DistributionEventArgs>();
        }

        /// <summary>
        /// Resolves the global stand-alone logic on each access and casts it to StandAloneLogic.
        /// </summary>
        private StandAloneLogic Logic
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return (StandAloneLogic)GlobalSettings.Logic.StandAloneLogic;
            }
        }

        /// <summary>
        /// The shorter overloads fill in defaults: not from a child, an empty exclude list and no
        /// parent references.
        /// </summary>
        public void Add(long docID,
DistributionEventTypeEnum distributionEventType, StatusEnum previousStatus)
        {
            Add(docID, distributionEventType, previousStatus, false);
        }

        public void Add(long docID,
DistributionEventTypeEnum distributionEventType, StatusEnum previousStatus, bool fromChild)
        {
            Add(docID, distributionEventType, previousStatus, fromChild, new List<long>());
        }

        public void Add(long docID,
DistributionEventTypeEnum distributionEventType, StatusEnum previousStatus, bool fromChild, List<long> excludeList)
        {
            Add(docID, distributionEventType, previousStatus, fromChild, excludeList ?? new List<long>(), new List<string>());
        }

        /// <summary>
        /// Queues the document for every principal in its access rights who is not excluded and
        /// passes the rule for its document type. Each queued principal goes through the
        /// per-principal Add.
        /// </summary>
        public void Add(long docID,
DistributionEventTypeEnum distributionEventType, StatusEnum previousStatus, bool fromChild, List<long> excludeList, List<string> parentReferences)
        {
            var doc = DocCache.GetDoc(docID);

            // A document not found in the cache is ignored without queuing anything.
            if (doc == null)
            {
                return;
            }

            var ids = new List<long>();

            // For each excluded principal, any event already queued for this document and that
            // principal is dropped, so exclusion also undoes earlier Adds in the same batch.
            // Matching keys are collected first because the dictionary cannot be changed while its
            // keys are being enumerated.
            if (excludeList != null)
            {
                foreach (var exclude in excludeList)
                {
                    var filtered = new List<KeyValuePair<long, long>>();

                    foreach (KeyValuePair<long, long> kvp in dictionary.Keys)
                    {
                        if (kvp.Key == docID && kvp.Value == exclude)
                        {
                            filtered.Add(kvp);
                        }
                    }

                    foreach (var fKvp in filtered)
                    {
                        dictionary.Remove(fKvp);
                    }
                }
            }

            foreach (var docRight in doc.DocAccessRights)
            {
                if (excludeList.Contains(docRight.PrincipalID))
                {
                    continue;
                }

                // Updates coming up from a child item go only to principals that are Server-type
                // users. Any other principal, including one that does not resolve to a User, is
                // skipped.
                if (fromChild && distributionEventType == DistributionEventTypeEnum.Update)
                {
                    User princ = PrincipalCache.GetPrincipal(docRight.PrincipalID) as User;

                    if (princ == null || princ.UserType != UserTypesEnum.Server)
                    {
                        continue;
                    }
                }

                bool eligible = false;

                // Owners of communications and tasks always qualify, while creators and readers
                // qualify only while the item is not cancelled. Other document types leave
                // eligible false and queue nothing.
                switch (doc.DocType)
                {
                    case DocTypeEnum.Communication:
                        eligible = docRight.AccessRight == DocRightsEnum.Owner
                            || ((docRight.AccessRight == DocRightsEnum.Creator
                            || docRight.AccessRight == DocRightsEnum.Read)
                            && (doc.Status != StatusEnum.Cancelled));

                        break;


                    case DocTypeEnum.Task:

                        eligible = docRight.AccessRight == DocRightsEnum.Owner
                            || ((docRight.AccessRight == DocRightsEnum.Creator
                            || docRight.AccessRight == DocRightsEnum.Read)
                            && (doc.Status != StatusEnum.TaskCancelled));

                        break;


                    // An issue owner qualifies if they are the From principal, or if they are the
                    // creator while the issue is Pending. Creators and readers qualify only once
                    // the issue has left Pending; for example, a Read right on a Pending issue
                    // gives false.
                    case DocTypeEnum.Issue:
                        eligible = (docRight.AccessRight == DocRightsEnum.Owner
                           && docRight.PrincipalID == doc.From)
                           ||
                            (docRight.AccessRight == DocRightsEnum.Owner
                           && docRight.PrincipalID == doc.CreatedBy
                           && doc.Status == StatusEnum.Pending)
                           || ((docRight.AccessRight == DocRightsEnum.Creator
                            || docRight.AccessRight == DocRightsEnum.Read)
                            && (doc.Status != StatusEnum.Pending));
                        break;                    
                }

                if (eligible)
                {
                    Add(docID, docRight.PrincipalID, distributionEventType, previousStatus, parentReferences);
                }
            }
        }

        /// <summary>
        /// Queues one event for a document and principal. External users are dropped when
        /// IgnoreExternalUsers is on, and so are documents whose custom template is in the
        /// dashboard's excluded types.
        /// </summary>
        public void Add(long docID, long principalID,
          DistributionEventTypeEnum distributionEventType,
          StatusEnum previousStatus, List<string> parentReferences = null)
        {            
            Principal principal = PrincipalCache.GetPrincipal(principalID);

            if (principal is User &&
                (principal as User).UserType == UserTypesEnum.External &&
                GlobalSettings.ServerSettings["SelraNia.Distribution"].AsBool("IgnoreExternalUsers", false))
            {
                //skip external users
                return;
            }            

            // If the document is missing from the cache or the excluded-types lookup throws, the
            // problem is only logged and the event is still queued below.
            Doc doc = DocCache.GetDoc(docID, false);

            if (doc != null)
            {
                List<long> ignoredTypes = new List<long>();

                try
                {
                    ignoredTypes = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.ExcludedTypes();

                    if (ignoredTypes.Contains(doc.CustomTemplateID))
                    {
                        SelraNia.Common.Logging.Log.GetLog().Debug("Canceling distribution due to excludedType: " + doc.CustomTemplateID);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    SelraNia.Common.Logging.Log.GetLog().Error("Failed ExcludedTypes check before adding distribution! excluded types list: " + string.Join(",", ignoredTypes.ToArray()) + ", typeID: " + doc.CustomTemplateID, ex);
                }
            }
            else
            {
                SelraNia.Common.Logging.Log.GetLog().Error("Could not check ignore type list when inserting to distribution!!! doc is null");
            }

            KeyValuePair<long, long> key = new KeyValuePair<long, long>(docID, principalID);
            DistributionEventArgs eArgs;
            dictionary.TryGetValue(key, out eArgs);

            // An existing Insert or Delete for this pair wins, and the new event is discarded. Any
            // other existing event is replaced. For example, Insert then Update keeps the Insert,
            // and Update then Delete keeps the Delete.
            if (eArgs != null)
            {
                if (eArgs.EventType == DistributionEventTypeEnum.Delete
                    || eArgs.EventType == DistributionEventTypeEnum.Insert)
                {
                    return;
                }
                else
                {
                    dictionary.Remove(key);
                }
            }

            // The account is taken from the current thread's session when Add runs, not when
            // Distribute runs.
            long accountID = CommonSessionInfo.GetThreadSession().AccountID;

            DistributionEventArgs args = new DistributionEventArgs
            (principalID, docID, DistributionEntityTypeEnum.Document,
            distributionEventType, previousStatus,
            DistributionModeEnum.AssignedMail, null, accountID);

            //when parent references are passed to us, attach them to the event
            if (parentReferences != null && parentReferences.Count > 0)
                args.ExtendedProperties = JSONHelper.ToJSON(parentReferences);

            dictionary.Add(key, args);
        }

        /// <summary>
        /// Every event in a batch gets the same timestamp. Document IDs are collected without
        /// duplicates, so the dashboard is refreshed once per document even when several principals
        /// received events for it.
        /// </summary>
        public void Distribute()
        {
            long time = DateTime.Now.Ticks;
            var docIds = new List<long>();
            foreach (var kvp in dictionary.Values)
            {
                if(!docIds.Contains(kvp.EntityID))
                {
                    docIds.Add(kvp.EntityID);
                }
                kvp.EventTimestamp = time;
                Logic.RaiseDistribution(kvp);
            }

            // Emptying the dictionary here lets the same collection gather the next batch.
            dictionary.Clear();
            
            UpdateDashboardItems(docIds);
        }

        // Dashboard refresh through SignalR
        private void UpdateDashboardItems(List<long> docIDs)
        {            
            // The refresh is skipped entirely when DisableDashboardSignalr is set. Otherwise each
            // document is pushed separately, and a failure for one document is logged without
            // stopping the rest.
            bool isDashboardSingnalRDisabled = SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("DisableDashboardSignalr", false);
            if (!isDashboardSingnalRDisabled)
            {
                foreach (var docID in docIDs)
                {
                    try
                    {
                        SelraNia.Server.Data.Dashboard.SignalR.AbHubProxy.UpdateItem(docID, "");
                    }
                    catch (Exception ex)
                    {
                        SelraNia.Common.Logging.Log.GetLog().Error("UpdateDashboardItems Update SignalR Failed . DocID:" + docID, ex);
                    }

                }
            }        
        }
    }
}
