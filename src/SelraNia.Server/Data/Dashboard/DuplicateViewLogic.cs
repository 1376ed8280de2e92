/*
 * Queues a job that copies every item a source view returns as a new item, and exposes the
 * single-item copy to other callers. AddToQueue stores the CopyViewInfo as JSON under the
 * DuplicateView queue type. QueueItem loads the source view, gets its DocIDs and calls
 * DuplicateItem for each one, sharing one log list and one map from source to copy across the
 * whole run. DuplicateItem deep-copies an item through JSON, resets its identity and applies the
 * start date and target field. It then saves the copy, copies the attachments and recurses into
 * the sub items with the new copy as their parent. The job succeeds only when no DuplicateLog
 * entry failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Data.Dashboard
{
	/// <summary>
	/// Copies the items of a view (SaveView with CopyViewInfo) through the ABQueue worker; SubItemsAutoInsertionLogic
	/// uses its DuplicateItem to copy one item under a parent.
	/// </summary>
	public class DuplicateViewLogic : QueueLogic
	{
		/// <summary>
		/// Holds one entry per DuplicateItem call, including calls that find the item already
		/// copied. NewDocID starts at -1.
		/// </summary>
		public class DuplicateLog
		{
			public long SourceDocID { get; set; }
			public long NewDocID { get; set; }
			public bool Success { get; set; }
			public string Error { get; set; }
		}

		private static DuplicateViewLogic _Modal { get; set; }
		public static new DuplicateViewLogic Modal
		{
			get
			{
				if (_Modal == null)
				{
					_Modal = new DuplicateViewLogic();
				}
				return _Modal;
			}
		}

		public void AddToQueue(long principalID, long delegateID, CopyViewInfo info)
		{
			Log.ServerLog.Debug("DuplicateViewLogic AddToQueue Started with PrincipalID: " + principalID + ", DelegateID: " + delegateID);
			string infoJSON = JSONHelper.ToJSON(info);
			Log.ServerLog.Debug("AddToQueue infoJSON: " + infoJSON);
			AddToQueue(principalID, delegateID, QueueTypeEnum.DuplicateView, infoJSON);
			Log.ServerLog.Debug("DuplicateViewLogic AddToQueue Ended");
		}

		/// <summary>
		/// Returns true only when every DuplicateItem call, nested ones included, succeeded. A
		/// source view that is missing or has ViewID &lt;= 0 ends the job with false.
		/// </summary>
		public bool QueueItem(ABQueue queue)
		{
			Log.ServerLog.Debug("DuplicateViewLogic.QueueItem Started for QueueID: " + queue?.QueueID + ", Info:" + queue?.Info);
			var info = JSONHelper.ToObject<CopyViewInfo>(queue?.Info);
			if (info == null)
			{
				Log.ServerLog.Error("Error in DuplicateViewLogic.QueueItem info is null");
				return false;
			}

			bool success = false;
			try
			{
				CommonSessionInfo.SetThreadSession(new CommonSessionInfo(queue.CreatedByDelegate));
				ViewItem sourceView = DashboardModal.Modal.GetView(queue.CreatedBy, info.SourceViewID, false);
				if (sourceView == null || sourceView.ViewID <= 0)
				{
					Log.ServerLog.Error("DuplicateViewLogic.QueueItem source view " + info.SourceViewID + " not found");
					return false;
				}

				// Only the view's top-level DocIDs are passed in; their sub items are reached
				// through the recursion in DuplicateItem.
				List<long> docIDs = GridLogic.Modal.GetDocIDsByView(queue.CreatedBy, sourceView, -1, false, -1, null, 0, 0);
				Log.ServerLog.Debug("DuplicateViewLogic.QueueItem items to copy: " + docIDs.Count);

				List<DuplicateLog> duplicateLogs = new List<DuplicateLog>();
				// Shared by every top-level call, so an item met twice is copied once. If the view
				// returns A and B, and B is a sub item of A, copying A also copies B under A's
				// copy. The later top-level B then finds that copy and makes no second one.
				Dictionary<long, long> itemsDic = new Dictionary<long, long>();
				foreach (long docID in docIDs)
				{
					DuplicateItem(queue, info, docID, ref duplicateLogs, ref itemsDic, -1, true, null);
				}

				// Already-copied hits count as successes, so the copied total can include them.
				int failed = duplicateLogs.Count(l => !l.Success);
				Log.ServerLog.Info("DuplicateViewLogic.QueueItem copied " + (duplicateLogs.Count - failed) + " items from view " + info.SourceViewID
					+ " to view " + info.TargetViewID + ", failed: " + failed);
				success = failed == 0;
			}
			catch (Exception ex)
			{
				Log.ServerLog.Error("DuplicateViewLogic.QueueItem failed for QueueID: " + queue.QueueID, ex);
				success = false;
			}
			Log.ServerLog.Debug("DuplicateViewLogic.QueueItem Ended");
			return success;
		}

		/// <summary>
		/// Copies the item docID (with its sub items) as a new item. itemsDic maps each source DocID to its copy, so an item
		/// met twice in the hierarchy is copied once. parentDocID > 0 puts the copy under that parent. With save false the
		/// copy is returned unsaved (the caller saves it); manipulate, when given, changes the copy before it is saved.
		/// </summary>
		public Item DuplicateItem(ABQueue queue, CopyViewInfo info, long docID, ref List<DuplicateLog> duplicateLogs,
			ref Dictionary<long, long> itemsDic, long parentDocID, bool save, Func<Item, Item> manipulate)
		{
			Log.ServerLog.Debug("DuplicateViewLogic.DuplicateItem Started for DocID: " + docID + ", parentDocID: " + parentDocID + ", save: " + save);
			// A null ref argument is replaced by a new collection, and through ref the caller sees
			// the new collection.
			if (duplicateLogs == null)
			{
				duplicateLogs = new List<DuplicateLog>();
			}
			if (itemsDic == null)
			{
				itemsDic = new Dictionary<long, long>();
			}
			// The entry is added before any work is done, so a failure still leaves one entry with
			// Success false and NewDocID -1.
			DuplicateLog log = new DuplicateLog { SourceDocID = docID, NewDocID = -1 };
			duplicateLogs.Add(log);

			long delegateID = queue.CreatedBy;
			long principalID = queue.CreatedByDelegate;
			Item newItem = null;
			try
			{
				// An item that was already copied is not copied again and its sub items are not
				// revisited; the existing copy is loaded and returned.
				if (itemsDic.ContainsKey(docID))
				{
					Log.ServerLog.Debug("DuplicateViewLogic.DuplicateItem DocID: " + docID + " was already copied to " + itemsDic[docID]);
					log.NewDocID = itemsDic[docID];
					log.Success = true;
					return WebModal.Modal.GetItem(delegateID, itemsDic[docID], false, -1, true, null);
				}

				Item source = WebModal.Modal.GetItem(delegateID, docID, true, -1, true, null);
				if (source == null)
				{
					throw new Exception("Item " + docID + " was not found");
				}

				// a deep copy through the item's own JSON form, made a new item
				newItem = JSONHelper.ToObject<Item>(JSONHelper.ToJSON(source));
				// The sub items are held aside and cleared from the copy. After the save, each one
				// is copied on its own and saved under the new item.
				List<Item> sourceSubItems = newItem.SubItems;
				newItem.SubItems = null;
				// DocID -1 marks the copy as not yet saved, and a GUID with its dashes removed (32
				// hex digits) gives it its own Reference.
				newItem.DocID = -1;
				newItem.Reference = Guid.NewGuid().ToString().Replace("-", "");
				// The copy starts with no attachments; after the save, CopyAttachments brings them
				// over from the source DocID.
				newItem.Attachments = new List<Attachment>();
				DateTime? startDate = info.StartDate;
				// The start date is overridden only when the info carries a non-default value;
				// otherwise the source's date is kept.
				if (startDate.HasValue && startDate.Value != default(DateTime))
				{
					newItem.StartDate = startDate;
				}
				// When the given parent can't be loaded, ParentItems keeps what the JSON copy
				// brought over from the source.
				if (parentDocID > 0)
				{
					Item parent = WebModal.Modal.GetItem(delegateID, parentDocID, false, -1, true, null);
					if (parent != null)
					{
						newItem.ParentItems = new List<ParentItem>() { new ParentItem(parent) };
					}
				}
				else
				{
					// A top-level copy starts with no parents.
					newItem.ParentItems = new List<ParentItem>();
				}
				SetTargetField(info, newItem);

				if (manipulate != null)
				{
					// Whatever manipulate returns is the item that is saved and returned.
					newItem = manipulate(newItem);
				}

				// With save false nothing below runs: the copy stays unsaved, is not put in
				// itemsDic, and its sub items are not copied.
				if (save)
				{
					TemplatesFields templates = TemplateModal.Modal.GetTemplates(delegateID, false, true);
					bool createPdf;
					newItem = WebModal.Modal.SaveItem(principalID, delegateID, newItem, templates, out createPdf, true);
					if (newItem == null || newItem.DocID <= 0)
					{
						throw new Exception("Saving the copy of item " + docID + " failed");
					}
					// Recorded before recursing, so any later reference to this source DocID
					// during the run finds the copy instead of copying it again.
					itemsDic[docID] = newItem.DocID;
					WebModal.Modal.CopyAttachments(principalID, delegateID, docID, newItem.DocID);

					if (sourceSubItems != null)
					{
						foreach (Item subItem in sourceSubItems)
						{
							// Nested copies are always saved and get no manipulate; only the
							// top-level item is changed by it.
							DuplicateItem(queue, info, subItem.DocID, ref duplicateLogs, ref itemsDic, newItem.DocID, true, null);
						}
					}
				}
				log.NewDocID = newItem.DocID;
				log.Success = true;
			}
			catch (Exception ex)
			{
				// An exception marks only this entry as failed. Copies of sub items that were
				// already made keep their own entries. The return value is whatever newItem held
				// at that point, which may be null or the unsaved copy.
				Log.ServerLog.Error("DuplicateViewLogic.DuplicateItem failed for DocID: " + docID, ex);
				log.Success = false;
				log.Error = ex.Message;
			}
			Log.ServerLog.Debug("DuplicateViewLogic.DuplicateItem Ended for DocID: " + docID + ", new DocID: " + log.NewDocID);
			return newItem;
		}

		/// <summary>
		/// The copy gets the lookup value FieldTargetLookupID in the field FieldID, when the info names them.
		/// </summary>
		private void SetTargetField(CopyViewInfo info, Item newItem)
		{
			// Both IDs must be positive; otherwise the copy is left unchanged.
			if (info.FieldID <= 0 || info.FieldTargetLookupID <= 0)
			{
				return;
			}
			Field field = TemplateModal.Modal.GetField(info.FieldID);
			if (field == null)
			{
				Log.ServerLog.Warn("DuplicateViewLogic: target field " + info.FieldID + " not found");
				return;
			}
			var lookupValue = field.LookupValues != null ? field.LookupValues.Find(lv => lv.ID == info.FieldTargetLookupID) : null;
			string key = info.FieldTargetLookupID.ToString();
			// The stored Value is the lookup entry's Value, or the ID as text when the field has
			// no such entry; Key is always the ID as text.
			string value = lookupValue != null ? lookupValue.Value : key;
			if (newItem.FieldsValues == null)
			{
				newItem.FieldsValues = new List<FieldValue>();
			}
			// An existing value for the field is updated in place; otherwise a new one is
			// appended.
			FieldValue fieldValue = newItem.FieldsValues.Find(fv => fv.FieldID == info.FieldID);
			if (fieldValue == null)
			{
				newItem.FieldsValues.Add(new FieldValue { FieldID = info.FieldID, Key = key, Value = value });
			}
			else
			{
				fieldValue.Key = key;
				fieldValue.Value = value;
			}
		}
	}
}
