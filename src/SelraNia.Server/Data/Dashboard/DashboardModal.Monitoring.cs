using SelraNia.Common;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using ICSharpCode.SharpZipLib.Zip;
using NPoco;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Threading;

namespace SelraNia.Server.Data.Dashboard {
	/// <summary>
	/// Dashboard modal
	/// </summary>
	public partial class ServerDashboardModal : BaseModal {

		/// <summary>
		/// Get monitored principals
		/// </summary>
		/// <param name="refresh">if cache should be refreshed</param>
		/// <returns>List of monitored principals</returns>
		public List<IDNameItem> GetMonitoredPrincipals(bool refresh = false) {
			Log.DebugFormat("Entering GetMonitoredPrincipals, refresh: {0}", refresh);
			// The list and the ID set are cached together under two keys with the same lifetime.
			// IsMonitoredPrincipal reads only the set, so both must be rebuilt here whenever the
			// list is.
			List<IDNameItem> monitoredPrincipals = EntityBaseCache<List<IDNameItem>>.GetItem("MonitoredPrincipals");
			if (monitoredPrincipals == null || refresh) {
				Log.Debug("GetMonitoredPrincipals - Fetching From DB");
				Database db = GetDB(false);
				string sqlString = @"SELECT PM.PrincipalID AS ID, P.PrincipalName AS Name
FROM ABPrincipalMonitor PM
INNER JOIN ABPrincipals P ON P.PrincipalID = PM.PrincipalID
";
				monitoredPrincipals = db.Fetch<IDNameItem>(sqlString);
				// The set mirrors the list for fast lookups, and duplicate IDs from the join
				// collapse into one entry.
				HashSet<long> monitoredPrincipalsSet = new HashSet<long>();
				monitoredPrincipals.ForEach(x => monitoredPrincipalsSet.Add(x.ID));
				EntityBaseCache<List<IDNameItem>>.SaveItem("MonitoredPrincipals", monitoredPrincipals, 24 * 60);
				EntityBaseCache<HashSet<long>>.SaveItem("MonitoredPrincipalsSet", monitoredPrincipalsSet, 24 * 60);
				Log.DebugFormat("Exiting GetMonitoredPrincipals, res: [{0}]", string.Join(",", monitoredPrincipals.Select(x => x.ID)));
			}
			return monitoredPrincipals;
		}

		/// <summary>
		/// Check if principal ID is monitored
		/// </summary>
		/// <param name="principalID">principal ID</param>
		/// <returns>if monitored</returns>
		public bool IsMonitoredPrincipal(long principalID) {
			Log.DebugFormat("Entering IsMonitoredPrincipal, principalID: {0}", principalID);
			bool res = false;
			// Returns false without touching the database when the MonitorUserActivity setting is
			// off.
			if (SettingsModal.Modal.GetServerSettings("MonitorUserActivity", defValue: false)) {
				// Called only so that both cache entries get filled when the list is missing. If
				// the list is still cached but the set is not, the set stays null and the result
				// is false.
				GetMonitoredPrincipals(false);
				HashSet<long> monitoredPrincipalsSet = EntityBaseCache<HashSet<long>>.GetItem("MonitoredPrincipalsSet");
				if (monitoredPrincipalsSet != null) {
					res = monitoredPrincipalsSet.Contains(principalID);
				}
			}
			return res;
		}

		/// <summary>
		/// Get user activity report grid data
		/// </summary>
		/// <param name="principalID">principal ID</param>
		/// <param name="startDate">start date</param>
		/// <param name="endDate">end date</param>
		/// <returns>user activity report grid data</returns>
		public List<UserActivityReportItem> GetUserActivityReportData(long principalID, DateTime startDate, DateTime endDate) {
			Log.DebugFormat("Entering GetUserActivityReportData, principalID: {0}, startDate: {1}, endDate: {2}", principalID, startDate, endDate);
			List<UserActivityReportItem> gridData = new List<UserActivityReportItem>();
			PrincipalItem currPrincipal = PrincipalInfo.GetPrincipal(loadDispatcherSettings: false);
			// The report stays empty unless the caller may change dispatcher settings and
			// monitoring is enabled.
			if (currPrincipal.IsDispatcherSettingsChangeAllowed && SettingsModal.Modal.GetServerSettings("MonitorUserActivity", defValue: false)) {
				Database db = GetDB(false);
				Sql sql = global::SelraNia.Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia.GetUserActivityReportData(principalID, startDate, endDate);
				// The procedure returns two result sets, documents first and action entries
				// second, and the type arguments must follow that order.
				Tuple<List<UserActivityDocData>, List<UserActivityReportRawData>> res = db.FetchMultiple<UserActivityDocData, UserActivityReportRawData>(sql).ToTuple();
				var items = res.Item1;
				var entries = res.Item2;
				gridData = ConvertDataToUserActivityReportItemList(items, entries);
			}
			Log.Debug("Exiting GetUserActivityReportData");
			return gridData;
		}

		/// <summary>
		/// convert raw data to <see cref="UserActivityReportItem"/> list
		/// </summary>
		/// <param name="items"></param>
		/// <param name="entries"></param>
		/// <returns></returns>
		private List<UserActivityReportItem> ConvertDataToUserActivityReportItemList(List<UserActivityDocData> items, List<UserActivityReportRawData> entries) {
			// Turns raw action entries into report rows, one row per action, with start, SLA,
			// duration and their difference in work hours.
			Log.Debug("Entering ConvertDataToUserActivityReportItemList");
			List<UserActivityReportItem> gridData = new List<UserActivityReportItem>();
			// Keyed by DocID; if a document appears more than once, the first row wins.
			Dictionary<long, UserActivityDocData> docsDic = new Dictionary<long, UserActivityDocData>();
			foreach (UserActivityDocData item in items) {
				if (!docsDic.ContainsKey(item.DocID)) {
					docsDic.Add(item.DocID, item);
				}
			}
			//create work week objects
			entries.ForEach(x => {
				// A bad WorkWeekJSON leaves WorkWeek null. The hour calculations below then throw
				// as soon as they reach a non-Saturday day, and the per-entry catch skips that
				// entry.
				try {
					x.WorkWeek = JSONHelper.ToObject<WorkWeek>(x.WorkWeekJSON);
				} catch (Exception ex) {
					Log.Error("Error parsing work week for principal: " + x.PrincipalID, ex);
				}
			});

			//convert raw data to UserActivityReportItem objects
			long prevDocID = -1;
			// Entries must arrive grouped by DocID and in time order, because each later action
			// starts when the previous entry was created. For example, a document started at 08:00
			// with actions at 10:00 and 13:00 gives the rows 08:00–10:00 and 10:00–13:00.
			for (int i = 0; i < entries.Count; i++) {
				try {
					UserActivityReportRawData entry = entries[i];
					bool firstActionOfDoc = entry.DocID != prevDocID;
					UserActivityDocData doc = null;
					// An entry whose document is missing from the first result set is dropped and
					// leaves prevDocID unchanged.
					if (docsDic.ContainsKey(entry.DocID)) {
						doc = docsDic[entry.DocID];
						UserActivityReportItem newItem = new UserActivityReportItem() {
							ButtonID = entry.ButtonID,
							ButtonName = entry.ActionName,
							DocID = entry.DocID,
							PrincipalID = entry.PrincipalID,
							PrincipalName = entry.PrincipalName,
							EndDate = entry.CreatedOn,
							Subject = doc.Subject,
							StartDate = firstActionOfDoc ? doc.StartDate : entries[i - 1].CreatedOn,
						};
						float sla = 0;
						float duration = 0;
						// The first action is measured against the document's due date, and later
						// actions take their SLA from the Duration in the previous entry's
						// ActionData.
						if (firstActionOfDoc) {
							sla = GetDateDifferenceInWorkHours(newItem.StartDate, doc.DueDate, entry.WorkWeek, entry.WorkWeekJSON);
						} else {
							//get SLA from previous entry
							sla = GetSLAFromPreviousAction(entry.PrincipalID, entry.DelegateID, doc.TemplateID, entries[i - 1].ActionData);
						}
						duration = GetDateDifferenceInWorkHours(newItem.StartDate, newItem.EndDate, entry.WorkWeek, entry.WorkWeekJSON);
						newItem.Duration = duration;
						newItem.SLA = sla;
						// The difference is positive when the action took fewer work hours than
						// its SLA; an SLA of 8 and a duration of 10.5 give -2.5.
						newItem.Difference = sla - duration;
						gridData.Add(newItem);
						prevDocID = entry.DocID;
					}
				} catch (Exception e) {
					Log.Error($"Error in adding entry: {{ ButtonID: {entries[i].ButtonID}, DocID: {entries[i].DocID}, PrincipalID: {entries[i].PrincipalID}, CreatedOn: {entries[i].CreatedOn} }}", e);
				}
			}
			Log.Debug("Exiting ConvertDataToUserActivityReportItemList");
			return gridData;
		}

		/// <summary>
		/// Get difference between two dates in work hours
		/// </summary>
		/// <param name="startDate">start date</param>
		/// <param name="dueDate">due date</param>
		/// <param name="workWeek">work week</param>
		/// <returns>difference in work hours</returns>
		private float GetDateDifferenceInWorkHours(DateTime startDate, DateTime dueDate, WorkWeek workWeek, string workWeekJSON) {
			Log.DebugFormat("Entering GetDateDifferenceInWorkHours, startDate: {0}, dueDate: {1}, workWeek: {2}", startDate, dueDate, workWeekJSON);
			// The total is the whole working days strictly between the two dates, plus the rest of
			// the start day, plus the elapsed part of the due day. With 09:00–17:00 hours on a
			// MON_FRI week, Monday 10:00 to Wednesday 15:00 gives 8 (Tuesday) + 7 + 6 = 21 hours.
			float difInWorkHours = 0;
			//convert to work hours
			Log.Debug("Checking for full days between the given dates");
			// This is -1 for two times on the same day and 0 for consecutive days, so in those
			// cases only the partial-day parts below contribute.
			int fullDays = GetNumberOfFullWorkingDays(startDate, dueDate);
			if (fullDays > 0) {
				Log.DebugFormat("The task was active past {0} full days, getting work hours for those days", fullDays);
				difInWorkHours = difInWorkHours + GetFullWorkingHoursByStartDateAndNumOfDays(startDate, fullDays, workWeek);
			}
			Log.DebugFormat("result after adding full work days: {0}", difInWorkHours);
			//calculate for start date
			Log.DebugFormat("adding working time on the day of the start date: {0}", startDate);
			// When both dates fall on one day, this part alone covers the interval and the
			// due-date part returns 0.
			difInWorkHours = difInWorkHours + GetWorkingHoursForStartDate(startDate, dueDate, workWeek);
			Log.DebugFormat("result working time on the day of the start date: {0}", difInWorkHours);
			//calculate for due date
			Log.DebugFormat("adding working time on the day of the due date: {0}", dueDate);
			difInWorkHours = difInWorkHours + GetWorkingHoursForDueDate(startDate, dueDate, workWeek);
			Log.DebugFormat("result working time on the day of the due date: {0}", difInWorkHours);
			Log.DebugFormat("Exiting GetDateDifferenceInWorkHours, result: {0}", difInWorkHours);
			return difInWorkHours;
		}

		/// <summary>
		/// Get work hours for due date
		/// </summary>
		/// <param name="startDate">start date</param>
		/// <param name="dueDate">due date</param>
		/// <param name="workWeek">work week</param>
		/// <returns></returns>
		private float GetWorkingHoursForDueDate(DateTime startDate, DateTime dueDate, WorkWeek workWeek) {
			float result = 0;
			// Same-day intervals are handled entirely by GetWorkingHoursForStartDate, and counting
			// them here as well would double the hours.
			if (startDate.Date != dueDate.Date) {
				// This holds the weekday of dueDate.
				DayOfWeek startDateWeekDay = dueDate.DayOfWeek;
				// Saturday is never a working day. Friday is excluded only under SUN_THU and
				// Sunday only under MON_FRI, and any other WorkDays value yields no hours.
				if (startDateWeekDay != DayOfWeek.Saturday) { //if it is a working day
					if ((workWeek.WorkDays == SUN_THU && startDateWeekDay != DayOfWeek.Friday) ||
						(workWeek.WorkDays == MON_FRI && startDateWeekDay != DayOfWeek.Sunday) ||
						(workWeek.WorkDays == SUN_FRI)) {
						// WorkHours is indexed by DayOfWeek (Sunday = 0 to Saturday = 6), so it
						// needs an entry for every working weekday.
						WorkHours hours = workWeek.WorkHours[(int)startDateWeekDay];
						// Hours are "h:m" strings such as "9:00" or "17:30". Any other shape
						// throws FormatException, which the caller's per-entry catch handles by
						// skipping the entry.
						TimeSpan fromHour = TimeSpan.ParseExact(hours.FromHour, "h\\:m", null);
						TimeSpan toHour = TimeSpan.ParseExact(hours.ToHour, "h\\:m", null);
						TimeSpan timeOfDueDate = dueDate.TimeOfDay; //time of action done on due date
						// Counts from the start of work up to the action time, capped at the end
						// of the work day. An action before opening time gives zero.
						if (timeOfDueDate < toHour) {
							toHour = timeOfDueDate;
						}
						TimeSpan work = toHour - fromHour;
						if (work < TimeSpan.Zero) {
							work = TimeSpan.Zero;
						}
						result = result + (float)work.TotalHours;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Get work hours for start day
		/// </summary>
		/// <param name="startDate">start date</param>
		/// <param name="dueDate">due date</param>
		/// <param name="workWeek">work week</param>
		/// <returns></returns>
		private float GetWorkingHoursForStartDate(DateTime startDate, DateTime dueDate, WorkWeek workWeek) {
			float result = 0;
			DayOfWeek startDateWeekDay = startDate.DayOfWeek;
			// This uses the same working-day rule as GetWorkingHoursForDueDate.
			if (startDateWeekDay != DayOfWeek.Saturday) {
				if ((workWeek.WorkDays == SUN_THU && startDateWeekDay != DayOfWeek.Friday) ||
					(workWeek.WorkDays == MON_FRI && startDateWeekDay != DayOfWeek.Sunday) ||
					(workWeek.WorkDays == SUN_FRI)) {
					WorkHours hours = workWeek.WorkHours[(int)startDateWeekDay];
					TimeSpan fromHour = TimeSpan.ParseExact(hours.FromHour, "h\\:m", null);
					TimeSpan toHour = TimeSpan.ParseExact(hours.ToHour, "h\\:m", null);
					TimeSpan timeOfStartDate = startDate.TimeOfDay;
					// Work begun before opening time counts from opening time.
					if (timeOfStartDate < fromHour) {
						timeOfStartDate = fromHour;
					}
					if (startDate.Date == dueDate.Date) { //if start date and due date are in the same day
						TimeSpan timeOfDueDate = dueDate.TimeOfDay; //time of action done on due date
						if (timeOfDueDate < toHour) {
							toHour = timeOfDueDate;
						}
					}
					// Clamped at zero, for example when the start is after closing time or a
					// same-day action came before opening.
					TimeSpan work = toHour - timeOfStartDate;
					if (work < TimeSpan.Zero) {
						work = TimeSpan.Zero;
					}
					result = result + (float)work.TotalHours;
				}
			}
			return result;
		}

		/// <summary>
		/// Get work hours for days between the two given days
		/// </summary>
		/// <param name="startDate">start date</param>
		/// <param name="numOfDays">number of full days between start date and due date</param>
		/// <param name="workWeek">work week</param>
		/// <returns></returns>
		private float GetFullWorkingHoursByStartDateAndNumOfDays(DateTime startDate, int numOfDays, WorkWeek workWeek) {
			float result = 0;
			// Counting begins at the day after startDate, so startDate itself is never counted
			// here.
			DateTime currDate = startDate;
			for (int i = 0; i < numOfDays; i++) {
				currDate = currDate.AddDays(1);
				DayOfWeek currDateWeekDay = currDate.DayOfWeek;
				if (currDateWeekDay != DayOfWeek.Saturday) {
					if ((workWeek.WorkDays == SUN_THU && currDateWeekDay != DayOfWeek.Friday) ||
						(workWeek.WorkDays == MON_FRI && currDateWeekDay != DayOfWeek.Sunday) ||
						(workWeek.WorkDays == SUN_FRI)) {
						WorkHours hours = workWeek.WorkHours[(int)currDateWeekDay];
						TimeSpan fromHour = TimeSpan.ParseExact(hours.FromHour, "h\\:m", null);
						TimeSpan toHour = TimeSpan.ParseExact(hours.ToHour, "h\\:m", null);
						TimeSpan dayHours = toHour - fromHour;
						result = result + (float)dayHours.TotalHours;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Get number of full days
		/// </summary>
		/// <param name="startDate">start date</param>
		/// <param name="dueDate">due date</param>
		/// <returns>diff between dates</returns>
		private int GetNumberOfFullWorkingDays(DateTime startDate, DateTime dueDate) {
			// This counts calendar days, not working days; weekends are filtered out later by
			// GetFullWorkingHoursByStartDateAndNumOfDays.
			int fullDays = dueDate.DayOfYear - startDate.DayOfYear; // full days is the diff between due date and start date in days
			// Example: a start on 30 Dec of a 365-day year (day 364) and a due date of 2 Jan (day
			// 2) give 2 + (365 - 364) = 3. After subtracting 1 below, that leaves 2 full days, 31
			// Dec and 1 Jan.
			if (fullDays < 0) {
				//This means, the task was active past january 1st, therefore, the start date will be bigger than the due date in terms of DayOfYear
				Log.Debug("fullDays less than 0 - the task was active past january 1st");
				int dueDateDaysFromYearStart = dueDate.DayOfYear; //days counted from december 31st of the previous year
				DateTime yearEndDate = new DateTime(dueDate.Year, 1, 1); //get january 1st of current year
				int startDateDaysToYearEnd = yearEndDate.AddMinutes(-1).DayOfYear - startDate.DayOfYear; //subtracting 1 minute, to get the day of the yer before the first of january anyway
				fullDays = dueDateDaysFromYearStart + startDateDaysToYearEnd;
			}
			Log.DebugFormat("fullDays before reducing start day and end day: {0}", fullDays);
			fullDays = fullDays - 1; //the days strictly between start date and end date
			Log.DebugFormat("fullDays after reducing start day and end day: {0}", fullDays);
			return fullDays;
		}

		/// <summary>
		/// Get SLA in work hours from previous action
		/// </summary>
		/// <param name="principalID">principal ID</param>
		/// <param name="delegateID">delegate ID</param>
		/// <param name="templateID">template ID</param>
		/// <param name="actionData">json string of the action data</param>
		/// <returns>sla in work hours</returns>
		private float GetSLAFromPreviousAction(long principalID, long delegateID, long templateID, string actionData) {
			Log.DebugFormat("Entering GetSLAFromPreviousAction, actionData: {0}", actionData);
			// Returns 0 when actionData cannot be parsed or has no Duration.
			float sla = 0;
			try {
				ActionData previousEntryActionData = JSONHelper.ToObject<ActionData>(actionData);
				if (previousEntryActionData != null) {
					if (previousEntryActionData.Duration.HasValue) {
						sla = previousEntryActionData.Duration.Value;
						// Duration is divided by 24 when UseDateTime is off. When UseDateTime is
						// on, it is divided only for a template whose Duration is 0; for example,
						// 48 becomes 2. A templateID of 0 or below, or a template that is not
						// found, keeps the raw value.
						if (!SettingsModal.Modal.GetServerSettings("UseDateTime", defValue: false)) {
							sla = sla / 24;
						} else {
							if (templateID > 0) {
								var template = TemplateModal.Modal.GetTemplate(delegateID, templateID);
								if (template != null && template.Duration == 0) {
									sla = sla / 24;
								}
							}
						}
					}
				}
			} catch (Exception e) {
				Log.Error("Error parsing actionData: " + actionData, e);
			}
			Log.DebugFormat("Exiting GetSLAFromPreviousAction, result: {0}", sla);
			return sla;
		}

		/// <summary>
		/// Get monitored users status data
		/// </summary>
		/// <returns>monitored user status data</returns>
		public List<MonitoredUserStatus> GetMonitoredUsersStatusData() {
			PrincipalItem currPrincipal = PrincipalInfo.GetPrincipal(false);
			Log.DebugFormat("Entering GetMonitoredUsersStatusData, principalID: {0}", currPrincipal.PrincipalID);
			List<MonitoredUserStatus> res = new List<MonitoredUserStatus>();
			// Same gate as the activity report: monitoring must be on and the caller must be
			// allowed to change dispatcher settings.
			if (SettingsModal.Modal.GetServerSettings("MonitorUserActivity", defValue: false) && currPrincipal.IsDispatcherSettingsChangeAllowed) {
				Database db = GetDB(false);
				string sqlString = @"SELECT PM.PrincipalID, PM.CurrentStatus, PM.CurrentStartTime, PM.PrevStatus, PM.PrevStartTime, P.PrincipalName 
FROM ABPrincipalMonitor PM
INNER JOIN ABPrincipals P ON P.PrincipalID = PM.PrincipalID";
				List<ABPrincipalMonitorWithName> monitoredPrincipalList = db.Fetch<ABPrincipalMonitorWithName>(sqlString);
				monitoredPrincipalList.ForEach(x => {
					MonitoredUserStatus newEntry = new MonitoredUserStatus() {
						PrincipalID = x.PrincipalID,
						PrincipalName = x.PrincipalName,
					};
					// A null or non-positive status, or a missing start time, leaves the status
					// fields unset.
					if (x.CurrentStatus != null && x.CurrentStatus > 0 && x.CurrentStartTime != null) {
						newEntry.CurrentStatus = x.CurrentStatus.Value;
						TimeSpan currDiff = DateTime.Now - x.CurrentStartTime.Value;
						// Hours are the total, not capped at 24, and minutes are not zero-padded,
						// so 26 h 5 min gives "26:5".
						string duration = ((int)currDiff.TotalHours) + ":" + currDiff.Minutes;
						newEntry.CurrentStatusDuration = duration;
						//check if there was a previous status
						if (x.PrevStatus != null && x.PrevStatus > 0 && x.PrevStartTime != null) {
							newEntry.PreviousStatus = x.PrevStatus.Value;
							// The previous status lasted until the current one started.
							TimeSpan prevDiff = x.CurrentStartTime.Value - x.PrevStartTime.Value;
							string prevDuration = ((int)prevDiff.TotalHours) + ":" + prevDiff.Minutes;
							newEntry.PreviousStatusDuration = prevDuration;
						}
					}
					res.Add(newEntry);
				});
			}
			Log.Debug("Exiting GetMonitoredUsersStatusData");
			return res;
		}

		/// <summary>
		/// Log to string list
		/// </summary>
		/// <param name="list">list</param>
		/// <returns>string list</returns>
		private string LogJoinList(IEnumerable<string> list) {
			return string.Join(", ", list.ToArray());
		}

		/// <summary>
		/// Zip logs
		/// </summary>
		/// <param name="email">recipient</param>
		/// <param name="singleServer">Only current server logs</param>
		/// <param name="direct">If to return without sending</param>
		/// <param name="message">Additional message</param>
		/// <returns>zipped logs</returns>
		public byte[] SendLogs(string email, bool singleServer = true, bool direct = true, string message = "") {
			// The current server's logs are always collected first, so any failure with other
			// servers still returns them.
			var serverResult = SendLogsInner(email, message);
			if (!singleServer) {
				try {
					var serverNames = GetMultipleServerNames();
					// RunThreadForEachServer must not get an empty list, because
					// WaitHandle.WaitAll rejects an empty array.
					if (serverNames.Count > 0) {
						serverResult = SendLogsFromMultipleServers(serverResult, email, direct, serverNames);
					}
				} catch (Exception ex) {
					Log.Error($"Send logs failed gettings logs from multiple servers! returning only current server logs!", ex);
				}
			}

			return serverResult;
		}

		/// <summary>
		/// Gets server names
		/// </summary>
		/// <returns>server names</returns>
		private List<string> GetMultipleServerNames() {
			var serverNames = new List<string>();
			var serverName = string.Empty;
			try {
				serverName = Environment.MachineName;
				var db = GetDB(false);
				// Only servers that pinged in the last two days are included, and this machine is
				// left out because it is added separately under its own name. Any error yields an
				// empty list.
				var sql = @" SELECT  SN.ServerName
							FROM ABServerNames SN
							WHERE SN.LastPing >= DATEADD(day, -2, GETDATE())
							AND SN.ServerName <> @serverName";

				serverNames = db.Fetch<string>(sql, new { serverName });
			} catch (Exception ex) {
				Log.Error($"GetMultipleServerNames failed for server {serverName}", ex);
			}

			return serverNames;
		}

		/// <summary>
		/// Writes each server's archive into a fresh temp folder and returns that folder zipped.
		/// </summary>
		private byte[] SendLogsFromMultipleServers(byte[] serverResult, string email, bool direct, List<string> serverNames) {
			var res = RunThreadForEachServer(email, direct, serverNames);
			// Dictionary.Add throws on a duplicate key. The server query excludes this machine's
			// name, so no remote reply uses it.
			res.Add(Environment.MachineName, serverResult);
			Log.Debug("SendLogsFromMultipleServers - Creating of temporary folder done");
			var tempLogLocation = Path.Combine(Path.GetTempPath(), "ABLogs");
			// Cleared first so that folders from an earlier run do not end up in the new archive.
			if (Directory.Exists(tempLogLocation)) {
				Directory.Delete(tempLogLocation, true);
			}
			Directory.CreateDirectory(tempLogLocation);
			Log.Debug("SendLogsFromMultipleServers - Creating of temporary folder done");
			foreach (var entry in res) {
				Log.DebugFormat("SendLogsFromMultipleServers - Creating server logs for {0}, bytes: {1}", entry.Key, entry.Value?.Length ?? -1);
				// There is one folder per server name, each holding that server's archive as
				// SystemLogs.zip, so the result is a zip of zips.
				var serverLogLocation = Directory.CreateDirectory(Path.Combine(tempLogLocation, entry.Key));
				File.WriteAllBytes(Path.Combine(serverLogLocation.FullName, "SystemLogs.zip"), entry.Value);
				Log.DebugFormat("SendLogsFromMultipleServers - Creating server logs for {0} has finished!", entry.Key);
			}

			string zipFilePath = Path.GetTempFileName();
			FastZip fastZip = new FastZip();
			fastZip.CreateZip(zipFilePath, tempLogLocation, true, string.Empty);
			return File.ReadAllBytes(zipFilePath);
		}

		/// <summary>
		/// Asks each server for its logs in parallel, waits for all of them, and returns the
		/// archives keyed by server name.
		/// </summary>
		private Dictionary<string, byte[]> RunThreadForEachServer(string email, bool Direct, List<string> serverNames) {
			// Booleans go over the wire as "True" or "False".
			var SendLogsParams = new List<KeyValue>() {
				new KeyValue("Key", "SendLogs"),
				new KeyValue("Email", email),
				new KeyValue("Direct", Direct.ToString()),
				new KeyValue("isSystem", true.ToString())
			};
			// WaitAll takes at most 64 handles, which bounds the number of servers per call.
			var waitHandles = new WaitHandle[serverNames.Count];
			var result = new Dictionary<string, byte[]>();

			for (int i = 0; i < serverNames.Count; i++) {
				var serverName = serverNames[i];
				// Manual reset keeps the handle signalled after Set until WaitAll sees it.
				var handle = new EventWaitHandle(false, EventResetMode.ManualReset);
				// serverName is declared inside the loop, so each thread captures its own value.
				var serverThread = new Thread(() => {
					Stream Answer = null;
					System.Net.WebResponse res = null;
					try {
						Log.Debug("Collecting log files from server: " + serverName);
						res = GetResponseInner(serverName, SendLogsParams);
						Answer = res.GetResponseStream();
						// Without Direct, the response is opened and closed but nothing is added,
						// so the result stays empty.
						if (Direct) {
							var data = ReadFully(Answer);
							// Threads add concurrently, and Dictionary is not thread-safe.
							lock (result) {
								result.Add(serverName, data);
							}
						}
						Log.Debug($"Finished collecting log files from server: {serverName}");
					} catch (Exception ex) {
						Log.Error($"Error in SendLogs for serverName: {serverName}", ex);
					} finally {
						Answer?.Close();
						res?.Close();
					}
					// Reached after both success and failure, so WaitAll returns once every
					// request has finished or thrown.
					handle.Set();
				});

				waitHandles[i] = handle;
				serverThread.Start();
			}
			WaitHandle.WaitAll(waitHandles);

			return result;
		}

		public static byte[] ReadFully(Stream input) {
			// Copies in 16 KB chunks until Read returns 0, so it does not depend on the stream
			// knowing its Length.
			byte[] buffer = new byte[16 * 1024];
			using (MemoryStream ms = new MemoryStream()) {
				int read;
				while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
					ms.Write(buffer, 0, read);
				}
				return ms.ToArray();
			}
		}

		private static System.Net.WebResponse GetResponseInner(string ServerName, List<KeyValue> parameters) {
			// Create a request for the URL.
			string hostName = "http://" + ServerName + "/AB/AdminConsole/DataHandler/DataHandler.ashx";
			System.Net.WebRequest request = System.Net.WebRequest.Create(hostName);
			// Sends the process's default network credentials with mutual authentication
			// requested.
			request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.MutualAuthRequested;
			System.Net.ICredentials cred = System.Net.CredentialCache.DefaultNetworkCredentials;
			request.Credentials = cred;
			request.Method = "POST";
			string postData = GetPostData(parameters);
			// Create POST data and convert it to a byte array.
			byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(postData);
			// Set the ContentType property of the WebRequest.
			request.ContentType = "application/x-www-form-urlencoded";

			// Set the ContentLength property of the WebRequest.
			request.ContentLength = byteArray.Length;
			// Get the request stream.
			Stream dataStream = request.GetRequestStream();
			// Write the data to the request stream.
			dataStream.Write(byteArray, 0, byteArray.Length);
			// Close the Stream object.
			dataStream.Close();

			// Throws WebException for a non-success status; the calling thread logs it.
			System.Net.WebResponse response = request.GetResponse();

			// Display the status.
			Console.WriteLine(((System.Net.HttpWebResponse)response).StatusDescription);
			return response;
		}

		private static string GetPostData(List<KeyValue> parameters) {
			string postData = "";
			string SeparatorChar = "";
			if (parameters != null) {
				foreach (KeyValue kv in parameters) {
					// Only values are escaped and keys are used as they are. For example, Email "a
					// b" becomes "Email=a%20b"; pairs are joined with "&" with no leading
					// separator, and a null list gives "".
					postData += SeparatorChar + kv.Key + '=' + Uri.EscapeDataString(kv.Value ?? string.Empty);
					SeparatorChar = "&";
				}
			}

			return postData;
		}
	}
}
