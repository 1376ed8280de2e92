/*
 * Queues a job that attaches existing items as sub items of one parent item, and later runs that
 * job. AddToQueue stores the BindViewInfo as JSON under the BindView queue type. QueueItem loads
 * the parent, then takes the chosen DocIDs or, when none were chosen and a view is given, every
 * DocID that view returns. It adds each of these items to the parent through AddToParent, skipping
 * the parent itself and any item already under it.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Data.Dashboard
{
	/// <summary>
	/// Binds the items of a view to a saved item as its sub items (HandleSaveItem with a bound view), through the ABQueue worker.
	/// </summary>
	public class BindViewLogic : QueueLogic
	{
		private static BindViewLogic _Modal { get; set; }
		/// <summary>
		/// Hides the base class's Modal and returns this type's single instance, which is created
		/// on the first read.
		/// </summary>
		public static new BindViewLogic Modal
		{
			get
			{
				if (_Modal == null)
				{
					_Modal = new BindViewLogic();
				}
				return _Modal;
			}
		}

		/// <summary>
		/// Stores the info only as JSON; QueueItem deserializes it back into BindViewInfo.
		/// </summary>
		public void AddToQueue(long principalID, long delegateID, BindViewInfo info)
		{
			Log.ServerLog.Debug("BindViewLogic AddToQueue Started with PrincipalID: " + principalID + ", DelegateID: " + delegateID);
			string infoJSON = JSONHelper.ToJSON(info);
			Log.ServerLog.Debug("AddToQueue infoJSON: " + infoJSON);
			AddToQueue(principalID, delegateID, QueueTypeEnum.BindView, infoJSON);
			Log.ServerLog.Debug("BindViewLogic AddToQueue Ended");
		}

		/// <summary>
		/// Returns false when the info or the parent can't be read, and when any child is missing
		/// or fails to bind. The other children are still bound in those cases.
		/// </summary>
		public bool QueueItem(ABQueue queue)
		{
			Log.ServerLog.Debug("BindViewLogic.QueueItem Started for QueueID: " + queue?.QueueID + ", Info:" + queue?.Info);
			var info = JSONHelper.ToObject<BindViewInfo>(queue?.Info);
			if (info == null)
			{
				Log.ServerLog.Error("Error in BindViewLogic.QueueItem info is null");
				return false;
			}

			bool success = true;
			long delegateID = queue.CreatedBy;
			try
			{
				CommonSessionInfo.SetThreadSession(new CommonSessionInfo(queue.CreatedByDelegate));
				Item parentItem = WebModal.Modal.GetItem(delegateID, info.DocID, true, -1, true, null);
				if (parentItem == null)
				{
					Log.ServerLog.Error("BindViewLogic.QueueItem item " + info.DocID + " not found");
					// A missing parent ends the job at once, before any child is touched.
					return false;
				}

				// the items the user picked, else every item the view shows
				List<long> docIDs = info.DocIDs;
				// The view fallback needs a ViewID greater than zero. With no picked items and no
				// view, the job binds nothing and still returns true.
				if ((docIDs == null || docIDs.Count == 0) && info.ViewID > 0)
				{
					ViewItem view = DashboardModal.Modal.GetView(delegateID, info.ViewID, false);
					// A view that can't be loaded gives an empty list instead of a call to
					// GetDocIDsByView.
					docIDs = view != null ? GridLogic.Modal.GetDocIDsByView(delegateID, view, -1, false, -1, null, 0, 0) : new List<long>();
				}
				if (docIDs == null)
				{
					docIDs = new List<long>();
				}

				// Holds the DocIDs already under the parent. Each newly bound child is added as
				// well, so a DocID listed twice in docIDs is bound only once.
				HashSet<long> existingSubItems = new HashSet<long>();
				if (parentItem.SubItems != null)
				{
					foreach (Item subItem in parentItem.SubItems)
					{
						existingSubItems.Add(subItem.DocID);
					}
				}

				foreach (long docID in docIDs)
				{
					// Skips binding the parent to itself and re-binding a child it already has.
					if (docID == parentItem.DocID || existingSubItems.Contains(docID))
					{
						continue;
					}
					try
					{
						Item childItem = WebModal.Modal.GetItem(delegateID, docID, false, -1, true, null);
						if (childItem == null)
						{
							Log.ServerLog.Warn("BindViewLogic.QueueItem item " + docID + " not found");
							success = false;
							continue;
						}
						WebModal.Modal.AddToParent(parentItem, childItem, true);
						existingSubItems.Add(docID);
					}
					catch (Exception ex)
					{
						Log.ServerLog.Error("BindViewLogic.QueueItem failed binding item " + docID + " to " + info.DocID, ex);
						success = false;
					}
				}
			}
			catch (Exception ex)
			{
				// Catches failures outside the per-child loop, such as loading the parent or the
				// view.
				Log.ServerLog.Error("BindViewLogic.QueueItem failed for QueueID: " + queue.QueueID, ex);
				success = false;
			}
			Log.ServerLog.Debug("BindViewLogic.QueueItem Ended, success: " + success);
			return success;
		}
	}
}
