/*
 * Keeps background jobs as rows of the ABQueue table and works through them one at a time.
 * AddToQueue inserts a row marked Waiting. QueueOne takes the oldest Waiting row under an instance
 * lock, marks it InProgress, and runs the handler registered for its type. It then records Queued
 * when the handler returns true, or QueueFaild when the handler returns false, throws, or no
 * handler exists. The handlers live in a static dictionary that the static constructor fills, and
 * UpdateQueueStatus writes every status change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using NPoco;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Server.Data.Dashboard
{
    /// <summary>
    /// String constants, each a lowercase name wrapped in square brackets, such as "[id]".
    /// </summary>
    class PlaceHolders
    {
        internal const string ID = "[id]";
        internal const string Sender = "[sender]";
        internal const string Subject = "[subject]";
        internal const string Event = "[event]";
        internal const string Type = "[type]";
        internal const string Status = "[status]";
        internal const string Session = "[session]";
        internal const string Email = "[email]";
        internal const string Title = "[title]";
    }
    public class QueueLogic : BaseModal
    {
        /// <summary>
        /// Because Modal hands out one shared instance, this lock makes QueueOne calls on it run
        /// one after another, so a Waiting row is not picked up twice through that instance.
        /// </summary>
        private object Queuelocker = new object();
        private static QueueLogic _Modal { get; set; }
        /// <summary>
        /// Creates the instance on first access and returns that same object afterwards.
        /// </summary>
        public static QueueLogic Modal
        {
            get
            {
                if (_Modal == null) { _Modal = new QueueLogic(); }
                return _Modal;
            }
        }
        /// <summary>
        /// Maps each queue type to its handler. A handler returning true counts as success.
        /// </summary>
        private static Dictionary<QueueTypeEnum, QueueItemDelegate> QueueItemDelegatesDic = new Dictionary<QueueTypeEnum, QueueItemDelegate>();
        /// <summary>
        /// Runs once before the class is first used and registers five handlers, so QueueOne can
        /// dispatch these types from its first call.
        /// </summary>
        static QueueLogic()
        {
            Log.ServerLog.Debug("Static QueueLogic Started");
            AddToQueueItemDelegatesDic(QueueTypeEnum.DuplicateView, DuplicateViewLogic.Modal.QueueItem);
            AddToQueueItemDelegatesDic(QueueTypeEnum.AddSubItemsToView, AddSubItemsToViewLogic.Modal.QueueItem);
            AddToQueueItemDelegatesDic(QueueTypeEnum.SubItemsAutoInsertion, queue => SubItemsAutoInsertionLogic.Modal.QueueItem(queue));
            AddToQueueItemDelegatesDic(QueueTypeEnum.BindView, BindViewLogic.Modal.QueueItem);
            AddToQueueItemDelegatesDic(QueueTypeEnum.UpdateFieldInView, UpdateFieldInViewLogic.Modal.QueueItem);

            Log.ServerLog.Debug("Static QueueLogic Ended");
        }

        /// <summary>
        /// Indexer assignment replaces any handler already stored for the same type instead of
        /// throwing on a duplicate key.
        /// </summary>
        public static void AddToQueueItemDelegatesDic(QueueTypeEnum queueType, QueueItemDelegate queueItemDelegate)
        {
            Log.ServerLog.Debug("QueueLogic.AddToQueueItemDelegatesDic Started QueueType: " + queueType);
            lock (QueueItemDelegatesDic)
            {
                QueueItemDelegatesDic[queueType] = queueItemDelegate;
            }
            Log.ServerLog.Debug("QueueLogic.AddToQueueItemDelegatesDic Ended");
        }
        /// <summary>
        /// The job is only stored here. It stays Waiting until a later QueueOne call selects it.
        /// </summary>
        public void AddToQueue(long principalID, long delegateID,
            QueueTypeEnum queueType, string infoJSON)
        {
            Log.ServerLog.Debug($"QueueLogic.AddToQueue Started for queueType: {queueType}, Info:{infoJSON}");

            var queue = new ABQueue
            {
                Type = (int)queueType,
                CreatedOn = DateTime.Now,
                ModifiedOn = DateTime.Now,
                CreatedBy = delegateID,
                CreatedByDelegate = principalID,
                Info = infoJSON,
                Status = ((int)QueueStatusEnum.Waiting)
            };
            var db = GetDB(false);
            db.Insert(queue);
            Log.ServerLog.Debug("QueueLogic.AddToQueue Ended for QueueID: " + queue?.QueueID);
        }

        /// <summary>
        /// Handles at most one item per call. When no Waiting row exists, the query yields null and
        /// nothing else happens.
        /// </summary>
        public void QueueOne()
        {
            Log.ServerLog.Debug("QueueLogic.QueueOne Started");

            lock (Queuelocker)
            {
                var db = GetDB(false);
                // Ordering by QueueID ascending with TOP 1 picks the lowest ID, so jobs run in ID
                // order.
                var sql = $@"
SELECT
	TOP 1 * 
FROM ABQueue Q
WHERE Q.Status = {(int)QueueStatusEnum.Waiting}
ORDER BY Q.QueueID ASC
			";
                var queue = db.FirstOrDefault<ABQueue>(sql);

                if (queue != null)
                {
                    try
                    {
                        var queueType = (QueueTypeEnum)queue.Type;
                        if (QueueItemDelegatesDic.ContainsKey(queueType))
                        {

                            // The row is set to InProgress before the handler runs.
                            UpdateQueueStatus(queue, QueueStatusEnum.InProgress);

                            if (QueueItemDelegatesDic[queueType].Invoke(queue))
                            {
                                UpdateQueueStatus(queue, QueueStatusEnum.Queued);
                            }
                            else
                            {
                                UpdateQueueStatus(queue, QueueStatusEnum.QueueFaild);
                            }
                        }
                        else
                        {
                            // An unregistered type is logged and failed instead of being left
                            // Waiting, which would make every later call select it again.
                            Log.ServerLog.Error("Error in queueID: " + queue.QueueID
                                + " there's no delegate for this type: " + queueType);
                            UpdateQueueStatus(queue, QueueStatusEnum.QueueFaild);
                        }
                    }
                    catch (Exception er)
                    {
                        // UpdateQueueStatus rethrows its own errors. If this save fails, the
                        // exception leaves QueueOne after the lock is released.
                        UpdateQueueStatus(queue, QueueStatusEnum.QueueFaild);
                        Log.ServerLog.Error("Error in queueID: " + queue.QueueID, er);
                    }
                }
            }
            Log.ServerLog.Debug("QueueLogic.QueueOne Ended");
        }

        /// <summary>
        /// Sets Status and ModifiedOn on the passed object itself, then saves it, so the caller's
        /// instance reflects the change. A null queue fails at the assignment, and that error is
        /// logged and rethrown like any other.
        /// </summary>
        public void UpdateQueueStatus(ABQueue queue, QueueStatusEnum status)
        {
            Log.ServerLog.Debug($"QueueLogic.UpdateQueueStatus Started for QueueID: {queue?.QueueID}, status:{status}");

            try
            {
                var db = GetDB(false);
                queue.Status = ((int)status);
                queue.ModifiedOn = DateTime.Now;
                db.Save(queue);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in UpdateQueueStatus queueID:" + queue?.QueueID, ex);
                throw;
            }

            Log.ServerLog.Debug("QueueLogic.UpdateQueueStatus Ended");
        }

    }
}
