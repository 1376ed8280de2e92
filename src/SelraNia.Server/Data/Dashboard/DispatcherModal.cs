/*
 * Reads and writes the dashboard dispatcher's per-principal data: document locks, dispatcher
 * settings, dispatcher buttons, items-queue settings, attachment page images and a log of button
 * actions. Most reads go through EntityBaseCache first and fall back to SQL through Dapper or
 * NPoco, then store what they load back in the cache. Each save method writes the rows, reads the
 * stored rows back in the same batch and replaces the cache entry with them, so callers get what
 * the database holds. Button action data and queue settings are kept as JSON text in the database
 * and turned into objects by the Serialize and Deserialize helpers on the way in and out. Most
 * methods take the current principal from PrincipalInfo, and the save methods run only when that
 * principal may act for the target principal.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SelraNia.Server.Data.Dashboard
{
	public class DispatcherModal : BaseModal
	{
		/// <summary>
		/// Set to the shared server log in the constructor.
		/// </summary>
		private SelraNia.Common.Logging.Log.InnerLog Log = null;
		/// <summary>
		/// Guards the lock query in LockItem; it belongs to this instance, so it serializes calls
		/// made only through the same DispatcherModal.
		/// </summary>
		private object lockObj = new object();

		public DispatcherModal()
		{
			this.Log = SelraNia.Common.Logging.Log.ServerLog;
		}

		/// <summary>
		/// For each button, strips version text from the stored ActionData JSON and then parses it
		/// into ActionItem. This must run after any load from the database, because the rest of the
		/// class reads ActionItem, not ActionData.
		/// </summary>
		private static void DeserializeActionItems(List<SelraNia.Shared.Web.Common.Entities.DispatcherButton> defaultButtons)
		{
			foreach (var b in defaultButtons)
			{
				b.ActionData = SelraNia.Shared.Web.Common.Helpers.JSONHelper.RemoveVersion(b.ActionData);
				// Also removes this fixed assembly suffix text, which RemoveVersion may leave in
				// place, before parsing.
				b.ActionData = b.ActionData.Replace(", Version=6.8.7.0, Culture=neutral, PublicKeyToken=fef93daee49d7d60", "");

				b.ActionItem = SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToObject<SelraNia.Shared.Web.Common.Entities.ActionData>(b.ActionData);
			}
		}

		/// <summary>
		/// Inverse of DeserializeActionItems: rebuilds ActionData from ActionItem and strips the
		/// same version text. SaveButtons calls it before building SQL, so any edit made to
		/// ActionData alone is overwritten by ActionItem.
		/// </summary>
		private static void SerializeActionItems(List<SelraNia.Shared.Web.Common.Entities.DispatcherButton> defaultButtons)
		{
			foreach (var b in defaultButtons)
			{
				b.ActionData = SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToJSON(b.ActionItem);
				b.ActionData = SelraNia.Shared.Web.Common.Helpers.JSONHelper.RemoveVersion(b.ActionData);
				b.ActionData = b.ActionData.Replace(", Version=6.8.7.0, Culture=neutral, PublicKeyToken=fef93daee49d7d60", "");
			}
		}

		private static void DeserializeItemsQueue(List<SelraNia.Shared.Web.Common.Entities.DispatcherItemsQueue> itemsQueues)
		{
			foreach (var b in itemsQueues)
			{
				b.Deserialize();
			}
		}

		private static void SerializeItemsQueue(List<SelraNia.Shared.Web.Common.Entities.DispatcherItemsQueue> itemsQueues)
		{
			foreach (var b in itemsQueues)
			{
				b.Serialize();
			}
		}

		/// <summary>
		/// Prepares text for a single-quoted SQL literal by doubling single quotes, for example
		/// "it's" becomes "it''s". It then turns the literal text \r\n (backslash sequences, not
		/// real line breaks) into a space and deletes literal \n. Null and empty input are returned
		/// as they are.
		/// </summary>
		private string ReplaceIllegalCharacters(string str)
		{
			if (!string.IsNullOrEmpty(str))
			{
				return str.Replace("'", "''").Replace("\\r\\n", " ").Replace("\\n", "");
			}
			return str;
		}

		/// <summary>
		/// Tries to lock a document for the current principal. principalLock is filled only when
		/// another principal holds the lock. On any exception the error is logged and the method
		/// returns AlreadyLocked with an empty principalLock.
		/// </summary>
		public SelraNia.Server.Data.Dashboard.LockResult LockItem(long docID, out string principalLock)
		{
			Log.Debug("Entering LockItem parameteters are: docID: " + docID);
			principalLock = string.Empty;

			// Stays AlreadyLocked if the query throws.
			var result = LockResult.AlreadyLocked;
			var principal = PrincipalInfo.GetPrincipal();

			try
			{
				var param = new
				{
					DocID = docID,
					PrincipalID = principal.PrincipalID,
					LockedOn = DateTime.Now
				};

				lock (lockObj)
				{
					var db = this.GetDB();


					// In one transaction the script finds the current lock holder. With no holder
					// it inserts a lock row, but only if the document exists in ABDocs, and it
					// returns '1' in both cases. If the holder is the caller it returns '2'.
					// Otherwise it returns the holder's PrincipalName.
					var sp = @"; BEGIN TRANSACTION

DECLARE @@PrincipalLock BIGINT = NULL
SELECT @@PrincipalLock = PrincipalID FROM ABDocLocks WHERE DocID = @DocID

IF (@@PrincipalLock IS NULL)
BEGIN
    IF ((SELECT DocID FROM ABDocs WHERE DocID = @DocID) IS NOT NULL)
    BEGIN
	    INSERT INTO ABDocLocks(DocID, PrincipalID, LockedOn) VALUES(@DocID, @PrincipalID, @LockedOn)
    END
    SELECT '1'
END
ELSE IF (@@PrincipalLock = @PrincipalID)
BEGIN
	SELECT '2'
END
ELSE
BEGIN
	SELECT PrincipalName FROM ABPrincipals WHERE PrincipalID = @@PrincipalLock
END

COMMIT";


					var val = db.ExecuteScalar<string>(sp, param);

					// A name that happens to equal "1" or "2" could not be told apart from the
					// status codes; any other value is treated as the lock holder's name.
					switch (val)
					{
						case "1":
							result = LockResult.AquiredLock;
							break;
						case "2":
							result = LockResult.LockedByPrincipal;
							break;
						default:
							principalLock = val;
							result = LockResult.AlreadyLocked;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error in LockItem for principalID: " + principal.PrincipalID + " and docID: " + docID, ex);
			}

			Log.Debug("Exiting LockItem LockResult: " + result.ToString());

			return result;
		}

		/// <summary>
		/// Deletes the lock only when the current principal holds it; a lock held by someone else
		/// is left alone.
		/// </summary>
		public void ReleaseLock(long docID)
		{
			Log.Debug("Entering ReleaseLock parameteters are: docID: " + docID);
			var db = this.GetDB();
			var principal = PrincipalInfo.GetPrincipal();

			var param = new
			{
				DocID = docID,
				PrincipalID = principal.PrincipalID
			};

			db.Execute("; DELETE FROM ABDocLocks WHERE DocID = @DocID AND PrincipalID = @PrincipalID", param);

			Log.Debug("Exiting ReleaseLock");
		}

		/// <summary>
		/// Removes every lock held by the current principal, across all documents.
		/// </summary>
		public void ReleaseCurrentUserLocks()
		{
			var principal = PrincipalInfo.GetPrincipal();

			Log.Debug("Entering ReleaseCurrentUserLocks User ID: " + principal.PrincipalID + ", User Name: " + principal.PrincipalName);

			var db = this.GetDB();

			var param = new
			{
				PrincipalID = principal.PrincipalID
			};

			db.Execute(@";
DELETE FROM ABDocLocks WHERE PrincipalID = @PrincipalID", param);

			Log.Debug("Exiting ReleaseCurrentUserLocks");
		}

		/// <summary>
		/// Deletes the lock on a document whoever holds it; the method itself checks no admin
		/// rights.
		/// </summary>
		public void AdminReleaseLock(long docID)
		{
			Log.Debug("Entering AdminReleaseLock parameteter docID: " + docID);
			var s = @"DELETE FROM ABDocLocks WHERE DocID = @DocID";

			var param = new
			{
				DocID = docID
			};

			var db = this.GetDB();
			db.Execute(s, param);

			Log.Debug("Exiting AdminReleaseLock");
		}

		/// <summary>
		/// Returns those of docIDs that other principals have locked. The locks held by the current
		/// principal are excluded in SQL and the rest are filtered against docIDs in memory, so all
		/// other locks are read on each call. docIDs is enumerated more than once.
		/// </summary>
		public List<long> GetLockedItems(IEnumerable<long> docIDs)
		{
			var str = string.Join(",", docIDs.Select(x => x.ToString()).ToArray());

			Log.Debug("Entering GetLockedItems docIds: " + str);

			var principal = PrincipalInfo.GetPrincipal();

			var db = this.GetDB();

			// READ UNCOMMITTED lets this read see locks whose transactions have not yet committed.
			var s = @"; SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
SELECT DocID FROM ABDocLocks WHERE PrincipalID != @PrincipalID";
			var param = new
			{
				PrincipalID = principal.PrincipalID
			};

			var i = db.Query<long>(s, param).Where(d => docIDs.Contains(d)).ToList();

			Log.Debug("Exiting GetLockedItems result: " + string.Join(", ", i.Select(x => x.ToString()).ToArray()));

			return i;

		}

		/// <summary>
		/// Lists all locks with the holder's name. LockType is always returned as the constant 1.
		/// </summary>
		public List<SelraNia.Shared.Web.Common.Entities.DocLock> GetLockedItemsObjectList()
		{
			Log.Debug("Entering GetLockedItemsObjectList");

			var db = this.GetDB();

			var s = @"; SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED 
SELECT DL.*, P.PrincipalName, 1 AS LockType FROM ABDocLocks DL INNER JOIN ABPrincipals P ON P.PrincipalID = DL.PrincipalID";

			var i = db.Query<DocLock>(s).ToList();


			Log.Debug("Exiting GetLockedItemsObjectList");

			return i;
		}

		/// <summary>
		/// Loads buttons, settings and items-queue settings for delegateID in one round trip. It
		/// fills them only when the current principal is an admin; otherwise it returns an empty
		/// UserDispatcherSettings. The cache is not read or written here.
		/// </summary>
		public UserDispatcherSettings GetUserDispatcherSettings(long delegateID)
		{
			Log.Debug("Entering GetUserDispatcherSettings parameteters are: delegateID: " + delegateID);
			var settings = new UserDispatcherSettings();

			var principal = PrincipalInfo.GetPrincipal();
			if (principal.IsAdmin)
			{
				var s = @"SELECT * FROM ABDispatcherButtons WHERE PrincipalID = @DelegateID

SELECT AutoRefreshRate, VerificationCountdownTime, NumberOfButtons
FROM ABDispatcherSettings
WHERE PrincipalID = @DelegateID

SELECT PrincipalID, ViewID, Settings AS SettingsJSON FROM ABDispatcherItemsQueueSettings WHERE PrincipalID = @DelegateID";

				var param = new DynamicParameters();
				param.Add("@DelegateID", delegateID, DbType.Int64, ParameterDirection.Input);

				SqlConnection conn = WebModal.Modal.GetConn();

				// The three SELECT statements come back as result sets in order, so the Read calls
				// must stay in the same order as the statements.
				using (var multi = SqlMapper.QueryMultiple(conn, s.ToString(), param))
				{
					var buttons = multi.Read<SelraNia.Shared.Web.Common.Entities.DispatcherButton>().ToList();
					var dispatcherSettings = multi.Read<DispatcherSettings>().ToList();
					var itemsQueues = multi.Read<DispatcherItemsQueue>().ToList();

					DeserializeActionItems(buttons);

					foreach (var b in buttons)
					{
						if (!string.IsNullOrEmpty(b.ActionItem.Description))
						{
							// Turns doubled backslashes in the description into single ones, for
							// example "a\\b" becomes "a\b".
							b.ActionItem.Description = b.ActionItem.Description.Replace("\\\\", "\\");
						}
					}

					settings.DispatcherButtons = buttons;

					// With no settings row, DispatcherSettings keeps whatever
					// UserDispatcherSettings sets by default.
					if (dispatcherSettings.Count > 0)
					{
						settings.DispatcherSettings = dispatcherSettings[0];
					}

					DeserializeItemsQueue(itemsQueues);
					List<ViewItem> views = DashboardModal.Modal.GetAllViews(delegateID);

					// Adds a default queue entry for each view that has no saved settings, so the
					// result has one entry per view plus any saved entries for other views.
					foreach (ViewItem view in views)
					{
						if (itemsQueues.Find(itemQueue => itemQueue.ViewID == view.ViewID) == null)
						{
							itemsQueues.Add(new DispatcherItemsQueue() { PrincipalID = delegateID, ViewID = view.ViewID });
						}
					}

					settings.DispatcherItemsQueues = itemsQueues;
					settings.Views = views;
				}
			}

			return settings;
		}

		/// <summary>
		/// Returns cached settings if present. Otherwise it loads them and, when no row exists,
		/// caches a new default DispatcherSettings, so later calls for that principal do not query
		/// again.
		/// </summary>
		public DispatcherSettings GetDispatcherSettings(long principalID)
		{
			Log.Debug("Entering GetDispatcherSettings parameteters are: principalID: " + principalID);

			var settings = EntityBaseCache<DispatcherSettings>.GetItem(principalID);
			if (settings != null)
			{
				return settings;
			}

			var s = @"SELECT AutoRefreshRate, VerificationCountdownTime, NumberOfButtons
FROM ABDispatcherSettings
WHERE PrincipalID = @PrincipalID";
			var param = new DynamicParameters();
			param.Add("@PrincipalID", principalID, DbType.Int64, ParameterDirection.Input);

			SqlConnection conn = WebModal.Modal.GetConn();
			var res = conn.Query<DispatcherSettings>(s, param).ToList();

			if (res.Count > 0)
			{
				settings = res[0];
			}
			else
			{
				settings = new DispatcherSettings();
			}

			EntityBaseCache<DispatcherSettings>.SaveItem(principalID, settings);

			Log.Debug("Exiting GetDispatcherSettings, AutoRefreshRate: " + settings.AutoRefreshRate + ", VerificationCountdownTime: " + settings.VerificationCountdownTime + ", NumberOfButtons: " + settings.NumberOfButtons);

			return settings;
		}

		/// <summary>
		/// Saves through the DashSaveDispatcherSettings stored procedure when the caller is an
		/// admin, when principalID is not a delegate, or when it is the caller's delegate, employee
		/// or indirect employee. When that check fails or settings is null, the input is returned
		/// unchanged and nothing is cached.
		/// </summary>
		public DispatcherSettings SaveSettings(long principalID, DispatcherSettings settings)
		{
			Log.Debug("Entering SaveSettings parameteters are: principalID: " + principalID + ", AutoRefreshRate: " + settings.AutoRefreshRate + ", VerificationCountdownTime: " + settings.VerificationCountdownTime + ", NumberOfButtons: " + settings.NumberOfButtons);


			var str = new StringBuilder();
			var principalID2 = PrincipalInfo.GetPrincipal().PrincipalID;

			if (PrincipalInfo.GetPrincipal().IsAdmin || !DashboardModal.Modal.IsDelegate(principalID) || DashboardModal.Modal.IsMyDelegate(principalID) || DashboardModal.Modal.IsMyEmployee(principalID) || DashboardModal.Modal.IsMyIndirectEmployee(principalID))
			{
				if (settings != null)
				{
					var param = new DynamicParameters();
					param.Add("@PrincipalID", principalID, DbType.Int32, ParameterDirection.Input);
					param.Add("@AutoRefreshRate", settings.AutoRefreshRate, DbType.Int32, ParameterDirection.Input);
					param.Add("@VerificationCountdownTime", settings.VerificationCountdownTime, DbType.Int32, ParameterDirection.Input);
					param.Add("@NumberOfButtons", settings.NumberOfButtons, DbType.Int32, ParameterDirection.Input);

					SqlConnection conn = WebModal.Modal.GetConn();

					using (var multi = SqlMapper.QueryMultiple(conn, "DashSaveDispatcherSettings", param, null, null, CommandType.StoredProcedure))
					{
						var results = multi.Read<DispatcherSettings>().ToList();
						// Takes the first row returned by the procedure, so the procedure must
						// return at least one row or this line throws.
						settings = results[0];
					}

					EntityBaseCache<DispatcherSettings>.SaveItem(principalID, settings);

					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.SaveDispatcherSettings, principalID, fastJSON.JSON.ToJSON(settings));
				}
			}

			Log.Debug("Exiting SaveSettings");

			return settings;
		}

		/// <summary>
		/// Returns the principal's buttons, trying the cache first, then the database. With
		/// neither, it copies the template buttons stored under PrincipalID -1 into the principal's
		/// own rows.
		/// </summary>
		public List<DispatcherButton> GetButtons(long principalID)
		{
			Log.Debug("Entering GetButtons parameteters are: principalID: " + principalID);
			var buttons = EntityBaseCache<DispatcherButton>.GetItems(principalID);

			// Count is never negative, so any cached list that is not null is returned, an empty
			// one included.
			if (buttons != null && buttons.Count >= 0)
			{
				return buttons;
			}

			var db = this.GetDB();

			var sql = @"; SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
SELECT * FROM ABDispatcherButtons WHERE PrincipalID = @PrincipalID";
			var param = new { PrincipalID = principalID };
			buttons = db.Query<DispatcherButton>(sql, param).ToList();

			if (buttons.Count > 0)
			{
				DeserializeActionItems(buttons);

				foreach (var b in buttons)
				{
					if (!string.IsNullOrEmpty(b.ActionItem.Description))
					{
						b.ActionItem.Description = b.ActionItem.Description.Replace("\\\\", "\\");
					}
				}

				EntityBaseCache<DispatcherButton>.SaveItems(principalID, buttons);

				return buttons;
			}

			// Template buttons are looked up in the cache under key -1 before the database is
			// queried for them.
			buttons = EntityBaseCache<DispatcherButton>.GetItems(-1);

			if (buttons == null)
			{
				sql = @"; SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
SELECT * FROM ABDispatcherButtons WHERE PrincipalID = -1";
				buttons = db.Query<DispatcherButton>(sql).ToList();
			}

			if (buttons != null && buttons.Count >= 0)
			{
				// Zeroing the IDs makes SaveButtons insert new rows for this principal instead of
				// updating the template rows.
				buttons.ForEach(i => i.DispatcherButtonID = 0);

				buttons = this.SaveButtons(principalID, buttons);

				var buttonsIds = new List<string>();
				buttons.ForEach(x => buttonsIds.Add(x.DispatcherButtonID.ToString()));

				Log.Debug("Exiting GetButtons, ButtonsIDs: " + string.Join(", ", buttonsIds.Select(x => x.ToString()).ToArray()));
				return buttons;
			}

			Log.Debug("Exiting GetButtons - no Buttons found");
			return new List<DispatcherButton>();
		}

		/// <summary>
		/// Writes the buttons as one text batch: an INSERT for each button with DispatcherButtonID
		/// 0 and an UPDATE by ID for the others. The batch ends with a SELECT that returns all of
		/// the principal's buttons, and that result replaces the input, is cached and is logged as
		/// feature usage for each button. The permission rule is the same as in SaveSettings. When
		/// it fails, the input is returned without being serialized or saved.
		/// </summary>
		public List<DispatcherButton> SaveButtons(long principalID, List<DispatcherButton> buttons)
		{
			var buttonsIds = new List<string>();
			buttons.ForEach(x => buttonsIds.Add(x.DispatcherButtonID.ToString()));

			Log.Debug("Entering SaveButtons parameteters are: principalID: " + principalID + ", buttonsIDs: " + string.Join(", ", buttonsIds.Select(x => x.ToString()).ToArray()));

			var str = new StringBuilder();
			var principalID2 = PrincipalInfo.GetPrincipal().PrincipalID;

			if (PrincipalInfo.GetPrincipal().IsAdmin || !DashboardModal.Modal.IsDelegate(principalID) || DashboardModal.Modal.IsMyDelegate(principalID) || DashboardModal.Modal.IsMyEmployee(principalID) || DashboardModal.Modal.IsMyIndirectEmployee(principalID))
			{
				SerializeActionItems(buttons);

				foreach (var b in buttons)
				{
					if (b.DispatcherButtonID == 0)
					{
						// Values are written into the SQL text; the text fields go through
						// ReplaceIllegalCharacters. CreatedOn stores only the date part.
						str.AppendLine(@"INSERT INTO [dbo].[ABDispatcherButtons]([PrincipalID],[CreatedBy],[CreatedOn],[ButtonIndex],[ButtonText],[ActionData],[Color]) VALUES(
						" + principalID + @",
						" + principalID2 + @",
						'" + DateTime.Now.ToString("yyyy-MM-dd") + @"',
						" + b.ButtonIndex + @",
						N'" + ReplaceIllegalCharacters(b.ButtonText) + @"',
						N'" + ReplaceIllegalCharacters(b.ActionData) + @"',
						'" + ReplaceIllegalCharacters(b.Color ?? string.Empty) + "')");
					}
					else
					{
						str.AppendLine(@"UPDATE [dbo].[ABDispatcherButtons]
							SET [PrincipalID] = " + principalID + @",
								[CreatedBy] = " + principalID2 + @",
								[CreatedOn] = '" + DateTime.Now.ToString("yyyy-MM-dd") + @"',
								[ButtonIndex] = " + b.ButtonIndex + @",
								[ButtonText] = N'" + ReplaceIllegalCharacters(b.ButtonText) + @"',
								[ActionData] = N'" + ReplaceIllegalCharacters(b.ActionData) + @"',
								[Color] = '" + ReplaceIllegalCharacters(b.Color ?? string.Empty) + @"'
							WHERE DispatcherButtonID = " + b.DispatcherButtonID);
					}
				}

				// Reads back every row for the principal, so buttons not in the input list are
				// returned too.
				str.AppendLine("SELECT * FROM ABDispatcherButtons WHERE PrincipalID = " + principalID);

				SqlConnection conn = WebModal.Modal.GetConn();

				using (var multi = SqlMapper.QueryMultiple(conn, str.ToString(), null, null, null, CommandType.Text))
				{
					buttons = multi.Read<SelraNia.Shared.Web.Common.Entities.DispatcherButton>().ToList();
					DeserializeActionItems(buttons);
				}

				EntityBaseCache<DispatcherButton>.SaveItems(principalID, buttons);

				foreach (var b in buttons)
				{
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.SaveDispatcherButton, b.DispatcherButtonID, fastJSON.JSON.ToJSON(b));
				}
			}

			Log.Debug("Exiting SaveButtons");

			return buttons;
		}

		/// <summary>
		/// Returns the items-queue settings for delegateID, with one entry added for each view that
		/// has none, and caches that full list. When the permission check fails it returns an empty
		/// list.
		/// </summary>
		public List<DispatcherItemsQueue> GetItemsQueues(long delegateID, List<ViewItem> views)
		{
			var viewsIds = new List<string>();
			views.ForEach(x => viewsIds.Add(x.ViewID.ToString()));

			Log.Debug("Entering GetItemsQueues parameteters are: delegateID: " + delegateID + ", viewsIDs: " + string.Join(", ", viewsIds.Select(x => x.ToString()).ToArray()));

			var user = PrincipalInfo.GetPrincipal();

			var itemsQueues = new List<DispatcherItemsQueue>();

			if (user.IsAdmin || !DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID) || DashboardModal.Modal.IsMyIndirectEmployee(delegateID))
			{
				itemsQueues = EntityBaseCache<DispatcherItemsQueue>.GetItems(delegateID);

				if (itemsQueues == null)
				{
					var s = @"SELECT PrincipalID, ViewID, Settings AS SettingsJSON FROM ABDispatcherItemsQueueSettings WHERE PrincipalID = @PrincipalID";
					var param = new DynamicParameters();
					param.Add("@PrincipalID", delegateID, DbType.Int64, ParameterDirection.Input);

					SqlConnection conn = WebModal.Modal.GetConn();

					itemsQueues = conn.Query<DispatcherItemsQueue>(s, param).ToList();
				}

				// Runs on cached entries as well as freshly loaded ones, so Deserialize is applied
				// again each time a list comes from the cache.
				DeserializeItemsQueue(itemsQueues);

				foreach (ViewItem view in views)
				{
					if (itemsQueues.Find(itemQueue => itemQueue.ViewID == view.ViewID) == null)
					{
						itemsQueues.Add(new DispatcherItemsQueue() { PrincipalID = delegateID, ViewID = view.ViewID });
					}
				}

				EntityBaseCache<DispatcherItemsQueue>.SaveItems(delegateID, itemsQueues);
			}

			Log.Debug("Exiting GetItemsQueues");

			return itemsQueues;
		}

		/// <summary>
		/// Replaces all stored queue settings for delegateID with the given list. When the
		/// permission check fails, the list is returned without being saved.
		/// </summary>
		public List<DispatcherItemsQueue> SaveItemsQueues(long delegateID, List<DispatcherItemsQueue> itemsQueues)
		{
			Log.Debug("Entering SaveItemsQueues parameteters are: delegateID: " + delegateID);

			if (!(PrincipalInfo.GetPrincipal().IsAdmin || !DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID) || DashboardModal.Modal.IsMyIndirectEmployee(delegateID)))
			{
				return itemsQueues;
			}

			var str = new StringBuilder();
			var param = new DynamicParameters();

			SerializeItemsQueue(itemsQueues);

			// The delete runs first in the same batch, so entries left out of the list are
			// removed. An empty list clears all of the delegate's rows.
			str.AppendLine("DELETE FROM ABDispatcherItemsQueueSettings" + @"
WHERE PrincipalID = " + delegateID + @"

");
			var index = 0;
			foreach (DispatcherItemsQueue b in itemsQueues)
			{
				// Each settings JSON is passed as its own numbered parameter. For example, two
				// queues use @Settings0 and @Settings1; a null SettingsJSON is stored as an empty
				// string.
				str.AppendLine(@"INSERT INTO [dbo].[ABDispatcherItemsQueueSettings]([PrincipalID],[ViewID],[Settings]) VALUES(
" + delegateID + @",
" + b.ViewID + @",
@Settings" + index + @")
");
				param.Add("@Settings" + index, b.SettingsJSON ?? string.Empty, DbType.String, ParameterDirection.Input);
				index++;
			}

			str.AppendLine("SELECT PrincipalID, ViewID, Settings AS SettingsJSON FROM ABDispatcherItemsQueueSettings WHERE PrincipalID = " + delegateID);

			SqlConnection conn = WebModal.Modal.GetConn();

			using (var multi = SqlMapper.QueryMultiple(conn, str.ToString(), param, null, null, CommandType.Text))
			{
				itemsQueues = multi.Read<DispatcherItemsQueue>().ToList();
				DeserializeItemsQueue(itemsQueues);
			}

			EntityBaseCache<DispatcherItemsQueue>.SaveItems(delegateID, itemsQueues);

			FeatureLogic.Instance.LogFeatureUsage(FeatureCode.SaveDispatcherItemsQueueSetting, delegateID, fastJSON.JSON.ToJSON(itemsQueues));

			Log.Debug("Exiting SaveItemsQueues");

			return itemsQueues;
		}

		/// <summary>
		/// Returns the attachment's page images as JSON and fills headers with the resolution and
		/// page count. MaxPageNumber is added only when image generation reports an error. The
		/// attachment is cached under a key made of delegateID and attachID, for example "5_42".
		/// </summary>
		public string GetAttachmentPage(long attachID, long delegateID, long docID, int index, int rotationAngle, out Dictionary<string, string> headers)
		{
			var version = 1;
			headers = new Dictionary<string, string>();

			var ext = new AttachmentImageView()
			{
				AttachID = attachID,
				DocID = docID
			};

			var att = EntityBaseCache<Attachment>.GetItem(delegateID + "_" + attachID);
			if (att != null)
			{
				NPoco.Database db = this.GetDB();
				var tstamp = db.ExecuteScalar<int>("SELECT TOP (1) TStamp FROM ABAttachments WHERE AttachID = " + attachID);
				// A cached attachment whose TStamp differs from the database value is treated as
				// stale and loaded again.
				if (tstamp != att.TStamp)
				{
					att = null;
				}
			}

			if (att == null)
			{
				att = WebModal.Modal.GetAttachment(delegateID, docID, attachID, true);
				EntityBaseCache<Attachment>.SaveItem(delegateID + "_" + attachID, att, version);
				// Title is set only when the attachment was loaded here, not when it came from the
				// cache.
				ext.Title = att.Name;
			}

			if (att == null)
			{
				throw new Exception("Attachment is null.");
			}

			int verticalResolution;
			int horizontalResolution;
			string error;
			var images = FilesModal.Modal.GetAttachmentImages(delegateID, docID, attachID, rotationAngle, out verticalResolution, out horizontalResolution, out error, generateAttachmentThumbnails: true);

			headers.Add("VerticalResolution", verticalResolution.ToString());
			headers.Add("HorizontalResolution", horizontalResolution.ToString());
			headers.Add("PageCount", images.Base64List.Count.ToString());

			if (!string.IsNullOrEmpty(error))
			{
				headers.Add("MaxPageNumber", SettingsModal.Modal.GetServerSettings("MaxViewerPages", 20).ToString());
			}

			return JSONHelper.ToJSON(images);
		}

		/// <summary>
		/// Records that the current principal pressed a button for a document on behalf of
		/// delegateID, copying the button's text and ActionData as they are at that moment. If the
		/// button no longer exists, nothing is recorded. Errors are logged and not rethrown.
		/// </summary>
		public void LogDispatcherAction(long delegateID, long buttonID, long docID)
		{
			Log.DebugFormat("Entering LogDispatcherAction parameteters are: delegateID: {0}, buttonID: {1}, docID: {2}", delegateID, buttonID, docID);
			var user = PrincipalInfo.GetPrincipal();

			try
			{
				NPoco.Database db = this.GetDB();
				var button = db.SingleById<ABDispatcherButton>(buttonID);

				if (button != null)
				{
					SelraNia.Shared.Web.Common.Entities.TopSql.ABDispatcherActivity da = new SelraNia.Shared.Web.Common.Entities.TopSql.ABDispatcherActivity()
					{
						PrincipalID = user.PrincipalID,
						DelegateID = delegateID,
						CreatedOn = DateTime.Now,
						ActionName = button.ButtonText,
						ActionData = button.ActionData,
						ButtonID = buttonID,
						DocID = docID
					};

					db.Insert(da);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Error in LogDispatcherAction for principal: " + user.PrincipalID + " with button: " + buttonID + " for doc: " + docID, ex);
			}

			Log.Debug("Exiting LogDispatcherAction");
		}
	}
}
