/*
 * Queues a job that creates one new sub item of a given template under each listed parent item,
 * and later runs that job. AddToQueue serializes the AddSubItemsInfo to JSON and stores it under
 * the AddSubItemsToView queue type. QueueItem reads that JSON back from the ABQueue row, sets the
 * thread session and loads the templates once. For each distinct parent DocID it then builds,
 * fills and saves a new item. ParseIDs turns the CC text into IDs, and SetFieldValues merges the
 * requested field values into the new item before it is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Data.Dashboard
{
	/// <summary>
	/// Adds a new sub item of one template under each of the chosen items of a view (AddSubItemsToView), through the ABQueue worker.
	/// </summary>
	public class AddSubItemsToViewLogic : QueueLogic
	{
		/// <summary>
		/// Backing store for Modal; it is created on the first read and reused for every later
		/// call.
		/// </summary>
		private static AddSubItemsToViewLogic _Modal { get; set; }
		/// <summary>
		/// Hides the base class's Modal, so callers of this type get this type's single instance.
		/// </summary>
		public static new AddSubItemsToViewLogic Modal
		{
			get
			{
				if (_Modal == null)
				{
					_Modal = new AddSubItemsToViewLogic();
				}
				return _Modal;
			}
		}

		/// <summary>
		/// This is the producer side of the job: the info survives only as its JSON form, which
		/// QueueItem deserializes back into AddSubItemsInfo.
		/// </summary>
		public void AddToQueue(long principalID, long delegateID, AddSubItemsInfo info)
		{
			Log.ServerLog.Debug("AddSubItemsToViewLogic AddToQueue Started with PrincipalID: " + principalID + ", DelegateID: " + delegateID);
			string infoJSON = JSONHelper.ToJSON(info);
			Log.ServerLog.Debug("AddToQueue infoJSON: " + infoJSON);
			AddToQueue(principalID, delegateID, QueueTypeEnum.AddSubItemsToView, infoJSON);
			Log.ServerLog.Debug("AddSubItemsToViewLogic AddToQueue Ended");
		}

		/// <summary>
		/// This is the consumer side for one ABQueue row. It returns false when the info can't be
		/// read or has no DocIDs, and also when any single parent fails. A failing parent is logged
		/// and the loop goes on, so the other sub items are still created.
		/// </summary>
		public bool QueueItem(ABQueue queue)
		{
			Log.ServerLog.Debug("AddSubItemsToViewLogic.QueueItem Started for QueueID: " + queue?.QueueID + ", Info:" + queue?.Info);
			var info = JSONHelper.ToObject<AddSubItemsInfo>(queue?.Info);
			// A null DocIDs list ends the job here, before any session is set or any template is
			// loaded.
			if (info == null || info.DocIDs == null)
			{
				Log.ServerLog.Error("Error in AddSubItemsToViewLogic.QueueItem info is null");
				return false;
			}

			bool success = true;
			long delegateID = queue.CreatedBy;
			long principalID = queue.CreatedByDelegate;
			try
			{
				// Sets the thread session for the queue row's principal before the template and
				// item calls that follow.
				CommonSessionInfo.SetThreadSession(new CommonSessionInfo(principalID));
				// The templates are loaded once and shared by every SaveItem call in the loop.
				TemplatesFields templates = TemplateModal.Modal.GetTemplates(delegateID, false, true);
				// Distinct keeps a parent that is listed twice from getting two sub items: DocIDs
				// [5, 5, 7] processes only 5 and 7.
				foreach (long docID in info.DocIDs.Distinct())
				{
					try
					{
						// The new item is sent from the delegate and addressed to TOField, or to
						// an empty recipient text when TOField is null.
						Item newItem = WebModal.Modal.CreateNewItem(delegateID, docID, info.TemplateID, fromIds: delegateID.ToString(), toIds: info.TOField ?? "");
						if (newItem == null)
						{
							Log.ServerLog.Warn("AddSubItemsToViewLogic.QueueItem parent item " + docID + " not found");
							success = false;
							continue;
						}
						if (!string.IsNullOrEmpty(info.CCField))
						{
							// This replaces any CC list the new item already had; each parsed ID
							// becomes an IDNameItem with only its ID set.
							newItem.CC = ParseIDs(info.CCField).Select(id => new IDNameItem { ID = id }).ToList();
						}
						newItem.StartDate = info.StartDate;
						newItem.DueDate = info.DueDate;
						// Field values are applied after the dates; SetFieldValues replaces an
						// existing field that has the same FieldID and appends the rest.
						SetFieldValues(newItem, info.FieldValues);

						bool createPdf;
						Item saved = WebModal.Modal.SaveItem(principalID, delegateID, newItem, templates, out createPdf, true);
						// The value -1 in this log line stands for a null result from SaveItem.
						Log.ServerLog.Debug("AddSubItemsToViewLogic.QueueItem added sub item " + (saved != null ? saved.DocID : -1) + " under " + docID);
					}
					catch (Exception ex)
					{
						Log.ServerLog.Error("AddSubItemsToViewLogic.QueueItem failed adding a sub item under " + docID, ex);
						success = false;
					}
				}
			}
			catch (Exception ex)
			{
				// Catches failures outside the per-parent loop, such as setting the session or
				// loading the templates.
				Log.ServerLog.Error("AddSubItemsToViewLogic.QueueItem failed for QueueID: " + queue.QueueID, ex);
				success = false;
			}
			Log.ServerLog.Debug("AddSubItemsToViewLogic.QueueItem Ended, success: " + success);
			return success;
		}

		/// <summary>
		/// Splits a comma-separated list, trims each part and keeps only the parts that parse as
		/// long, in order and with duplicates: "3, x,,4,3" gives [3, 4, 3]. An empty text gives an
		/// empty list.
		/// </summary>
		private static List<long> ParseIDs(string ids)
		{
			List<long> result = new List<long>();
			foreach (string part in ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long id;
				if (long.TryParse(part.Trim(), out id))
				{
					result.Add(id);
				}
			}
			return result;
		}

		/// <summary>
		/// Merges by FieldID: a matching entry is replaced by the given FieldValue object itself,
		/// and any other value is appended. Null or empty input leaves the item untouched. If two
		/// given entries share a FieldID, the later one wins, because it replaces the one just
		/// appended.
		/// </summary>
		private static void SetFieldValues(Item item, List<FieldValue> fieldValues)
		{
			if (fieldValues == null || fieldValues.Count == 0)
			{
				return;
			}
			if (item.FieldsValues == null)
			{
				item.FieldsValues = new List<FieldValue>();
			}
			foreach (FieldValue fieldValue in fieldValues)
			{
				int index = item.FieldsValues.FindIndex(fv => fv.FieldID == fieldValue.FieldID);
				if (index >= 0)
				{
					item.FieldsValues[index] = fieldValue;
				}
				else
				{
					item.FieldsValues.Add(fieldValue);
				}
			}
		}
	}
}
