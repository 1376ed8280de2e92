/*
 * Moves a task's due date off days when its recipients do not work or are on vacation, and works
 * out work-hour start times. GetNewDueDateForTask is the entry point. It asks
 * GetDaysToAddToDueDateWorkDays and then GetDaysToAddToDueDateVacationCheck how many days to push
 * the date, and calls itself again with the shifted date so that both checks run on the new day.
 * The ref flag isDueDateChanged and the ref reason text msg carry through every recursive call,
 * and msg keeps the first reason set. The rest of the file raises notification events, sets
 * per-recipient self reminders and builds an HTML attachment listing suspected duplicate
 * documents.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Resources;
using System.Globalization;
using SelraNia.Common;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Shared.Web.Common.Entities;
using CDocDataSet = SelraNia.Common.ClientDataSets.CDocDataSet;
using Messages = SelraNia.Shared.Resources.Messages;
using ABVacation = SelraNia.Shared.Web.Common.Entities.TopSql.ABVacation;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Server.Logic
{
    public partial class TaskLogic : DocLogic, ITaskLogic
    {
        /// <summary>
        /// Returns minutes after midnight of the principal's start ("From") or end (any other key)
        /// hour on newDate's weekday, or -1 when that weekday is not a work day or the hour is
        /// missing or unparsable. WorkHours is indexed by the DayOfWeek number, with Sunday as 0.
        /// For example, a FromHour of "08:30" gives 8*60+30 = 510.
        /// </summary>
        public double GetMinutesForPrincipal(DateTime newDate, PrincipalItem principal, string key)
        {
            Log.GetLog().DebugFormat("Entering GetMinutesForPrincipal key {0} principalID {1}", key, principal.PrincipalID);
            var index = -1;
            // -1 is the "no working hours" result that callers test with time > -1.
            var minutes = (double)-1;
            // Saturday is never a work day here. Sunday is one unless the week is "Mon-Fri", and
            // Friday is one unless the week is "Sun-Thu".
            switch (newDate.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    if (principal.WorkWeek.WorkDays != "Mon-Fri")
                        index = (int)newDate.DayOfWeek;
                    break;
                case DayOfWeek.Friday:
                    if (principal.WorkWeek.WorkDays != "Sun-Thu")
                        index = (int)newDate.DayOfWeek;
                    break;
                case DayOfWeek.Saturday:
                    break;
                default:
                    index = (int)newDate.DayOfWeek;
                    break;
            }
            if(index > -1)
            {
                try
                {
                    string hour = string.Empty;
                    // With no WorkHours configured, the whole day counts: "00:00" gives 0 and
                    // "23:59" gives 1439. A null entry at index leaves hour null, so the result
                    // stays -1.
                    if(principal.WorkWeek.WorkHours.Count > 0)
                        hour = key == "From" ? principal.WorkWeek.WorkHours[index]?.FromHour : principal.WorkWeek.WorkHours[index]?.ToHour;
                    else
                        hour = key == "From" ? "00:00" : "23:59";

                    if(!string.IsNullOrEmpty(hour))
                    {
                        // An hour with no ':' makes the [1] index throw; the catch below handles
                        // that.
                        if (int.TryParse(hour.Split(':')[0], out int hours) && int.TryParse(hour.Split(':')[1], out int min))
                            minutes = hours * 60 + min;
                    }
                }
                catch(Exception e)
                {
                    Log.GetLog().Error($"Field to get weekHours for principal: {principal.PrincipalID} ", e);
                    // On any exception the fallback is 0 for "From" and 24 for any other key,
                    // instead of -1.
                    minutes = key == "From" ? 0 : 24;
                }
            }

            Log.GetLog().DebugFormat("Exiting GetMinutesForPrincipal return {0} minutes", minutes);
            return minutes;
        }

        /// <summary>
        /// Returns dueDate pushed forward past non-work days and vacation days of the recipients.
        /// It sets isDueDateChanged when a shift happens and may set msg to a reason. Each shift is
        /// applied by a recursive call, so the new date is checked again for both rules until no
        /// rule adds days. The time-of-day adjustment runs only on a date that needed no work-day
        /// shift.
        /// </summary>
        public DateTime GetNewDueDateForTask(DateTime dueDate, long[] recipients, bool enforceVacation, bool enforceWorkDays, bool useDateTime, ref bool isDueDateChanged, ref string msg)
        {
            Log.GetLog().DebugFormat(
                "Entering GetNewDueDateForTask, dueDate: {0}, recipients count: {1}, enforceVacation: {2}, enforceWorkDays: {3}, msg: {4}",
                dueDate.ToString(), recipients.Length, enforceVacation.ToString(), enforceWorkDays.ToString(), msg);

            // DateTime.MinValue stands for "no due date" and is returned untouched, so neither
            // flag nor msg changes.
            if (dueDate == DateTime.MinValue)
            {
                Log.GetLog().DebugFormat("Exiting GetNewDueDateTimeForTask, Due date is null not changed");
                return dueDate;
            }
            if (enforceWorkDays)
            {
                // Pairs each positive recipient id with its WorkDays text. Ids that do not resolve
                // to a principal are logged and left out.
                var principals = new List<KeyValuePair<long, string>>();
                foreach (var id in recipients)
                {
                    if (id > 0)
                    {
                        var group = DashboardModal.Modal.GetPrincipal(id);
                        if (group != null)
                            principals.Add(new KeyValuePair<long, string>(id, group.WorkWeek.WorkDays));
                        else
                            Log.ServerLog.Error("GetNewDueDateForTask failed to bring principal " + id);
                    }
                }

                if (principals.Count > 0)
                {
                    // The count comes from the first recipient whose week excludes dueDate, not
                    // from the largest shift. The recursion then rechecks everyone on the shifted
                    // day.
                    var daysToAdd = GetDaysToAddToDueDateWorkDays(dueDate, principals.ToArray(), ref msg);
                    if (daysToAdd > 0)
                    {
                        Log.GetLog().Debug(string.Format("Checking Vacations after adding {0} days to due date (due to work days)",
                            daysToAdd.ToString()));
                        isDueDateChanged = true;
                        // Example: recipients with "Mon-Fri" and "Sun-Thu" and a Friday due date.
                        // The Sun-Thu one adds 2 days to Sunday. The recursive call finds Sunday
                        // is off for Mon-Fri, adds 1, and ends on Monday.
                        return GetNewDueDateForTask(dueDate.AddDays(daysToAdd), recipients, enforceVacation, enforceWorkDays, useDateTime,
                            ref isDueDateChanged, ref msg);
                    }
                    else
                    {
                        // Raises the time to the latest work start among the recipients for that
                        // weekday and never moves it earlier. For example, a 07:00 due time with
                        // starts at 08:00 and 09:00 becomes 09:00.
                        if (useDateTime)
                        {
                            foreach (var PrincipalId in recipients)
                            {
                                var principal = DashboardModal.Modal.GetPrincipal(PrincipalId);
                                if (principal != null)
                                {
                                    var time = GetMinutesForPrincipal(dueDate, principal, "From");
                                    if(time > -1)
                                    {
                                        var newDate = dueDate.Date.AddMinutes(time);
                                        if(dueDate < newDate)
                                        {
                                            dueDate = newDate;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (enforceVacation)
            {
                // Only vacations on the current dueDate are loaded, so each recursive step loads
                // the vacations for its own day.
                var vacations = WebModal.Modal.GetVacationsByDate(dueDate);

                var specificVacationDic = new Dictionary<long, ABVacation>();
                var multiUsersVacationDic = new Dictionary<string, ABVacation>();

                FillVacationsDic(vacations, ref specificVacationDic, ref multiUsersVacationDic);
                // Returns 1 or 0, so a run of vacation days is crossed one day per recursive call.
                var daysToAdd = GetDaysToAddToDueDateVacationCheck(dueDate, recipients, specificVacationDic, multiUsersVacationDic, ref msg);
                if (daysToAdd > 0)
                {
                    Log.GetLog().Debug(string.Format("Checking Vacations after adding {0} days to due date (due to vacation)",
                        daysToAdd.ToString()));
                    isDueDateChanged = true;
                    // The recursive call also reruns the work-day rule. A vacation on a Thursday
                    // for a "Sun-Thu" recipient moves to Friday, and the next call pushes it on to
                    // Sunday.
                    return GetNewDueDateForTask(dueDate.AddDays(daysToAdd), recipients, enforceVacation, enforceWorkDays, useDateTime,
                        ref isDueDateChanged, ref msg);
                }
            }
            Log.GetLog().Debug(string.Format("Exiting GetNewDueDateForTask, dueDate: {0}", dueDate.ToString()));
            return dueDate;
        }

        /// <summary>
        /// Returns 1 as soon as one positive recipient is off on dueDate, otherwise 0. A recipient
        /// is off if they have their own vacation, if a vacation exists under the empty key (one
        /// with no sub-domain), or if a vacation exists for their sub-domain name. msg is only
        /// filled when it is still empty and the vacation has a description.
        /// </summary>
        private int GetDaysToAddToDueDateVacationCheck(DateTime dueDate, long[] recipients, Dictionary<long, ABVacation> specificVacationDic,
            Dictionary<string, ABVacation> multiUsersVacationDic, ref string msg)
        {
            foreach (var recipient in recipients)
            {
                if (recipient > 0)
                {
                    Log.GetLog()
                        .Debug("Entering GetDaysToAddToDueDateVacationCheck for recipient " + recipient);

                    // The empty-key test does not depend on the recipient, so such a vacation
                    // applies to whichever positive recipient comes first.
                    if (specificVacationDic.ContainsKey(recipient) || multiUsersVacationDic.ContainsKey(""))
                    {
                        Log.GetLog()
                            .Debug(String.Format("Adding 1 day due to a vacation on {0} for principal {1}",
                                dueDate,
                                recipient));

                        if (string.IsNullOrEmpty(msg))
                        {
                            // A recipient's own vacation is preferred over the empty-key one as
                            // the source of the description.
                            ABVacation vacation =
                                specificVacationDic.ContainsKey(recipient)
                                    ? specificVacationDic[recipient]
                                    : multiUsersVacationDic[""];
                            if (!String.IsNullOrEmpty(vacation.VacationDescription))
                                msg = vacation.VacationDescription;
                        }

                        Log.GetLog()
                            .Debug(
                                "Exiting GetDaysToAddToDueDateVacationCheck, days to add: 1");
                        return 1;
                    }
                    else // check if vacation is domain
                    {
                        if (recipient > 0)
                        {
                            Log.GetLog().Debug("GetDaysToAddToDueDateVacationCheck checking sub domain vecations for user " +
                                               recipient);

                            var principal = DashboardModal.Modal.GetPrincipal(recipient);
                            if (principal != null)
                            {
                                long subDomainId = principal.SubDomainID;
                                // A sub-domain id of -1 falls back to the license's sub-domain id.
                                if (subDomainId == -1)
                                {
                                    subDomainId = LicenseLogic.License.SubDomainID;
                                }
                                // When the id is not in LicenseByIDDic the name stays empty. The
                                // empty key was already tested above, so no sub-domain vacation
                                // matches in that case.
                                string subDomain = "";
                                if (StaticFields.AdminStaticFields.LicenseByIDDic.ContainsKey(subDomainId))
                                {
                                    subDomain = StaticFields.AdminStaticFields.LicenseByIDDic[subDomainId].DomainName;
                                }
                                // The name is upper-cased to match the upper-cased keys written by
                                // FillVacationsDic.
                                if (multiUsersVacationDic.ContainsKey(subDomain.ToUpper()))
                                {
                                    Log.GetLog().Debug(String.Format("Adding 1 day due to a vacation on {0} for subDomain {1}", dueDate,
                                        subDomain));

                                    if (string.IsNullOrEmpty(msg))
                                    {
                                        ABVacation vacation = multiUsersVacationDic[subDomain.ToUpper()];
                                        if (!String.IsNullOrEmpty(vacation.VacationDescription))
                                            msg = vacation.VacationDescription;
                                    }

                                    Log.GetLog()
                                        .Debug(
                                            "Exiting GetDaysToAddToDueDateVacationCheck, days to add: 1");
                                    return 1;
                                }
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the days needed to reach the next work day for the first recipient whose week
        /// excludes dueDate, or 0. "Sun-Thu": Friday +2, Saturday +1, both landing on Sunday.
        /// "Mon-Fri": Saturday +2, Sunday +1, both landing on Monday. "Sun-Fri": Saturday +1. Any
        /// other WorkDays text adds nothing. msg is set to "NOT_WORK_WEEK" only when it is still
        /// empty.
        /// </summary>
        private int GetDaysToAddToDueDateWorkDays(DateTime dueDate, KeyValuePair<long, string>[] recipients, ref string msg)
        {
            Log.GetLog().Debug("Entering GetDaysToAddToDueDateWorkDays");
            foreach (var recipient in recipients)
            {
                if (!String.IsNullOrEmpty(recipient.Value))
                    switch (recipient.Value)
                    {
                        case "Sun-Thu":
                        case "":
                            if (dueDate.DayOfWeek == DayOfWeek.Friday)
                            {
                                Log.GetLog().Debug(string.Format("DueDate {0} is not a work day of Principal {1}, adding 2 days to due date",
                                    dueDate.ToString(), recipient.Key.ToString()));
                                if (string.IsNullOrEmpty(msg))
                                {
                                    msg = "NOT_WORK_WEEK";
                                }
                                Log.GetLog()
                                    .Debug(
                                        "Exiting GetDaysToAddToDueDateWorkDays, days to add: 2");
                                return 2;
                            }
                            else if (dueDate.DayOfWeek == DayOfWeek.Saturday)
                            {
                                Log.GetLog().Debug(string.Format("DueDate {0} is not a work day of Principal {1}, adding 1 day to due date",
                                    dueDate.ToString(), recipient.Key.ToString()));
                                if (string.IsNullOrEmpty(msg))
                                {
                                    msg = "NOT_WORK_WEEK";
                                }
                                Log.GetLog()
                                    .Debug(
                                        "Exiting GetDaysToAddToDueDateWorkDays, days to add: 1");
                                return 1;
                            }
                            break;
                        case "Mon-Fri":
                            if (dueDate.DayOfWeek == DayOfWeek.Saturday)
                            {
                                Log.GetLog().Debug(string.Format("DueDate {0} is not a work day of Principal {1}, adding 2 days to due date",
                                    dueDate.ToString(), recipient.Key.ToString()));
                                if (string.IsNullOrEmpty(msg))
                                {
                                    msg = "NOT_WORK_WEEK";
                                }
                                Log.GetLog()
                                    .Debug(
                                        "Exiting GetDaysToAddToDueDateWorkDays, days to add: 2");
                                return 2;
                            }
                            else if (dueDate.DayOfWeek == DayOfWeek.Sunday)
                            {
                                Log.GetLog().Debug(string.Format("DueDate {0} is not a work day of Principal {1}, adding 1 day to due date",
                                    dueDate.ToString(), recipient.Key.ToString()));
                                if (string.IsNullOrEmpty(msg))
                                {
                                    msg = "NOT_WORK_WEEK";
                                }
                                Log.GetLog()
                                    .Debug(
                                        "Exiting GetDaysToAddToDueDateWorkDays, days to add: 1");
                                return 1;
                            }
                            break;
                        case "Sun-Fri":
                            if (dueDate.DayOfWeek == DayOfWeek.Saturday)
                            {
                                Log.GetLog().Debug(string.Format("DueDate {0} is not a work day of Principal {1}, adding 1 day to due date",
                                    dueDate.ToString(), recipient.Key.ToString()));
                                if (string.IsNullOrEmpty(msg))
                                {
                                    msg = "NOT_WORK_WEEK";
                                }
                                Log.GetLog()
                                    .Debug(
                                        "Exiting GetDaysToAddToDueDateWorkDays, days to add: 1");
                                return 1;
                            }
                            break;
                        default:
                            break;
                    }
            }
            Log.GetLog().Debug("Exiting GetDaysToAddToDueDateWorkDays, days to add: 0");
            return 0;
        }

        /// <summary>
        /// Splits the day's vacations into two dictionaries. One is keyed by principal id for
        /// personal vacations, with groups expanded to a copy per member. The other is keyed by the
        /// upper-cased SubDomains text for vacations whose PrincipalID is 0, with null stored as
        /// the empty key. When keys repeat, the first vacation in the list is kept, and with it its
        /// description.
        /// </summary>
        private void FillVacationsDic(List<ABVacation> vacations, ref Dictionary<long, ABVacation> specificVacationDic,
            ref Dictionary<string, ABVacation> multiUsersVacationDic)
        {
            foreach (var vacation in vacations)
            {
                if (vacation.PrincipalID != 0)
                {
                    var principal = PrincipalCache.GetPrincipal(vacation.PrincipalID);
                    if (principal.IsGroup())
                    {
                        // Each member gets a new ABVacation with the group's date, sub-domains and
                        // description, but under the member's own id. A member who already has an
                        // entry keeps it.
                        EntityIDDataSet members = GroupCommands.GetMembers(principal.EntityID);
                        for (int i = 0; i < members.IDS.Rows.Count; i++)
                        {
                            // The EntityID column of the members table is cast directly to long.
                            long principalId = (long)members.IDS.Rows[i]["EntityID"];
                            ABVacation vac = new ABVacation()
                            {
                                PrincipalID = principalId,
                                SubDomains = vacation.SubDomains,
                                VacationDate = vacation.VacationDate,
                                VacationDescription = vacation.VacationDescription
                            };

                            if (!specificVacationDic.ContainsKey(principalId))
                            {
                                specificVacationDic.Add(principalId, vac);
                            }
                        }
                    }
                    else
                    {
                        if (!specificVacationDic.ContainsKey(vacation.PrincipalID))
                        {
                            specificVacationDic.Add(vacation.PrincipalID, vacation);
                        }
                    }
                }
                else
                {
                    // A null SubDomains is stored under "". GetDaysToAddToDueDateVacationCheck
                    // reads that key as a vacation for every recipient.
                    if (!multiUsersVacationDic.ContainsKey(vacation.SubDomains != null ? vacation.SubDomains.ToUpper() : ""))
                    {
                        multiUsersVacationDic.Add(vacation.SubDomains != null ? vacation.SubDomains.ToUpper() : "", vacation);
                    }
                }
            }
        }

        /// <summary>
        /// Static helper that returns the next moment the principal is at work, or the input
        /// unchanged if the principal is not found. Day skips restart from midnight of the next day
        /// and recurse. Then the time is raised to the day's start hour, or, when it is already
        /// past the end hour, moved to the next day. Example for a "Mon-Fri" principal starting at
        /// 08:00: Saturday 10:00 goes to Sunday 00:00, then Monday 00:00, and returns Monday 08:00.
        /// </summary>
        public static DateTime GetNewWorkDateForPrincipal(DateTime Date, long principalID)
        {
            //this function change the date to be the next work date of the the input date recieved
            //(both date and time can change)
            var principal = DashboardModal.Modal.GetPrincipal(principalID);
            if (principal != null)
            {
                switch (Date.DayOfWeek)
                {
                    case DayOfWeek.Sunday:
                        if (principal.WorkWeek.WorkDays == "Mon-Fri")
                        {
                            return GetNewWorkDateForPrincipal(Date.Date.AddDays(1), principalID);
                        }
                        break;
                    case DayOfWeek.Friday:
                        if (principal.WorkWeek.WorkDays == "Sun-Thu")
                        {
                            return GetNewWorkDateForPrincipal(Date.Date.AddDays(2), principalID);
                        }
                        break;
                    case DayOfWeek.Saturday:
                        // Saturday is skipped for every work week, regardless of WorkDays.
                        return GetNewWorkDateForPrincipal(Date.Date.AddDays(1), principalID);
                    default:
                        break;
                }

                // Without configured hours, any time on a work day is accepted as is.
                if (principal.WorkWeek.WorkHours.Count == 0)
                    return Date;

                // The WorkHours entry is taken by the DayOfWeek number, the same indexing
                // GetMinutesForPrincipal uses.
                string time = principal.WorkWeek.WorkHours[(int)Date.DayOfWeek].FromHour;
                if (!String.IsNullOrEmpty(time))
                {
                    int hh;
                    int mm;
                    if (Int32.TryParse(time.Split(':')[0], out hh) &&
                        Int32.TryParse(time.Split(':')[1], out mm))
                    {
                        float min = hh*60 + mm;
                        DateTime fromhour = Date.Date.AddMinutes(min);
                        // Only a start hour strictly later than the input replaces it. An input
                        // inside working hours falls through to the end-hour check.
                        if (fromhour > Date)
                        {
                            return fromhour;
                        }
                    }
                }

                time = principal.WorkWeek.WorkHours[(int)Date.DayOfWeek].ToHour;
                if (!String.IsNullOrEmpty(time))
                {
                    int hh;
                    int mm;
                    if (Int32.TryParse(time.Split(':')[0], out hh) &&
                        Int32.TryParse(time.Split(':')[1], out mm))
                    {
                        float min = hh*60 + mm;
                        DateTime tohour = Date.Date.AddMinutes(min);
                        // A time after the end hour rolls to the next day, where the day-skip and
                        // start-hour rules apply again.
                        if (tohour < Date)
                        {
                            return GetNewWorkDateForPrincipal(Date.Date.AddDays(1), principalID);
                        }
                    }
                }
            }
            //else returns initial date
            return Date;
        }

        /// <summary>
        /// Raises OnBeforeNotification with a clone of args, so handlers can set Cancel and Message
        /// without altering args. A cancel becomes a LogicException with CancelByLogic, and
        /// OnNotification is then not raised. Otherwise OnNotification gets the original args. With
        /// MailOptions None, neither event is raised.
        /// </summary>
        private void activateNotification(NotificationEventArgs args)
        {
            NotificationEventArgs eventArgs = (NotificationEventArgs)args.Clone();

            if (args.MailOptions == SendMailEnum.None)
                return;

            if (OnBeforeNotification != null)
                OnBeforeNotification(this,eventArgs);

            if (eventArgs.Cancel)
                throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, eventArgs.Message), ServerErrorCodes.CancelByLogic);

            if (OnNotification != null)
                OnNotification(this, args);
        }

        /// <summary>
        /// For each user, sets a personal reminder a number of hours before the task's due date. If
        /// the task has no due date, it instead marks the reminder as sent for that user, with the
        /// user as both account and recipient. Users with a reminder setting of zero or less are
        /// skipped.
        /// </summary>
        private void SetSelfRecipientReminder(long taskID, long[] users)
        {
            var task = (Task)DocCache.GetDoc(taskID);
            var principals = PrincipalCache.GetPrincipals(users);
            foreach (var user in principals)
            {
                if (Entity.IsNullDate(task.DueDate))
                {
                    DitributionCommands.SetReminderSent(new[] { taskID }, new[] { user.EntityID }, new[] { user.EntityID }, true);
                    continue;
                }
                if (user.PrivateReminderTaskIRecieve <= 0)
                    continue;

                DateTime remind;
                try
                {
                    // The subtraction starts from midnight of the due date. For example, a due
                    // date on the 10th with 24 hours gives the 9th at 00:00, before the
                    // defaultReminderTime offset is added.
                    remind = task.DueDate.Date.AddHours(-user.PrivateReminderTaskIRecieve);
                }
                catch (Exception exception)
                {
                    // A failed calculation, such as one that goes below DateTime.MinValue, is
                    // logged and only that user is skipped.
                    Log.GetLog().Error(string.Format("Failed to calculate self reminder for recipient #{0}.", user.EntityID), exception);
                    continue;
                }

                // A reminder that would fall in the past is moved to today, then offset by
                // defaultReminderTime.
                if (remind < DateTime.Today)
                    remind = DateTime.Today;

                SetReminderForMeUtc(taskID, user.EntityID, user.EntityID, remind.Add(defaultReminderTime).ToUniversalTime());
            }
        }
        /// <summary>
        /// Converts date to UTC before storing. customFieldId defaults to 0 and active to true. A
        /// value already of UTC kind is returned unchanged by ToUniversalTime.
        /// </summary>
        private void SetReminderForMeUtc(long taskID, long accountID, long userID, DateTime date, int customFieldId = 0, bool active = true)
        {
            TaskCommands.SetReminderForMe(taskID, accountID, userID, date.ToUniversalTime(), customFieldId, active);
        }
        /// <summary>
        /// Stores the scheduled date in UTC together with the calendar reference for the given
        /// task, account and user.
        /// </summary>
        private void SetScheduledToAndCalendarReference(long taskID, long accountID, long userID, DateTime date, string calendarReference)
        {
            TaskCommands.SetScheduledToAndCalendarReference(taskID, accountID, userID, date.ToUniversalTime(), calendarReference);
        }

        /// <summary>
        /// Copies the plain and rich description of the user-response activity added in data into
        /// details. Does nothing if data is null, has no docs, or contains no such activity.
        /// </summary>
        private void FillUserResponse(CDocDataSet data, ref TaskComplete details)
        {
            if (data == null || data.Docs.Count == 0)
                return;

            var activity = data.FindAddedUserResponse();
            if (activity != null)
            {
                details.Comment = activity.Description;
                details.RichComment = activity.RichDescription;
            }
        }

        /// <summary>
        /// When other documents share all of the task's key-field values, fills the
        /// DuplicationSuspects HTML template with one row per duplicate. Each row shows the id and
        /// an HTML-encoded subject link. The result is added to the task as a UTF-8 HTML
        /// attachment, and the task is marked to be saved as a draft.
        /// </summary>
        private static void PerformDuplicationCheck(long taskID, ref TaskDetails details)
        {
            var duplicates = new Dictionary<long, string>();
            GetDuplicateDocsInformation(taskID, ref details, out duplicates);
            if (duplicates.Count > 0)
            {
                var principal = PrincipalCache.GetPrincipal(details.From);
                var html = Resources.DuplicationSuspects;
                if (!string.IsNullOrEmpty(html))
                {
                    var rows = new StringBuilder();
                    foreach (var duplicate in duplicates)
                    {
                        rows.AppendLine("<tr>");
                        rows.AppendFormat(
                            "<td class=\"cell1 FieldDocID \" style=\"width: auto\">{0}</td>",
                            duplicate.Key);

                        rows.AppendFormat(
                            "<td class=\"cell1 FieldSubject \" style=\"width: 85%\"><a href=\"selrania://{0}/{1}\" class=\"\">{2}</a></td>",
                            -3, duplicate.Key, WebUtility.HtmlEncode(duplicate.Value));
                        rows.AppendLine("</tr>");
                    }

                    // ReSharper disable LocalizableElement
                    html = html.Replace("[TABLE_ROWS]", rows.ToString());
                    html = html.Replace("[LOGO]", GlobalSettings.Logic.SettingsLogic.Read<string>(SettingsKey.LogoUrl));
                    // An Interface of exactly "en-US" gives left-to-right layout and English
                    // labels. Any other value gives right-to-left layout and the other-language
                    // labels.
                    html = html.Replace("[DIR]", principal.Interface == "en-US" ? "ltr" : "rtl");
                    html = html.Replace("[TITLE]", principal.Interface == "en-US" ? "Suspected in duplication" : "פריטים החשודים בכפילות");
                    html = html.Replace("[COL_ID]", principal.Interface == "en-US" ? "ID" : "מס' פריט");
                    html = html.Replace("[COL_SUBJECT]", principal.Interface == "en-US" ? "Subject" : "נושא");
                }

                // Interface is used as a culture name both for the attachment caption and in the
                // checks above.
                var attach = Captions.ResourceManager.GetString("DuplicateSuspects", new CultureInfo(principal.Interface));
                var content = Encoding.UTF8.GetBytes(html);
                GlobalSettings.Logic.DocLogic.AddAttachment(taskID, attach, AttachmentTypeEnum.Html, string.Empty, content, string.Empty, false, details.Reference, 0);
                details.SaveAsDraft = true;
            }
        }

        /// <summary>
        /// Fills duplicates with the id and subject of every other document whose key-field values
        /// include all of the task's values, with identical text. Extra fields on the other
        /// document are ignored. For example, if the task has {1:"A", 2:"5"}, a document with
        /// {1:"A", 2:"5", 3:"x"} matches and one with only {1:"A"} does not. A task with no key
        /// fields yields no duplicates.
        /// </summary>
        private static void GetDuplicateDocsInformation(long taskID, ref TaskDetails details, out Dictionary<long, string> duplicates)
        {
            duplicates = new Dictionary<long, string>();

            var cFields = DocLogic.GetDocsByKeyFields(taskID, details);
            var columns = new Dictionary<long, Dictionary<long, valueSubject>>();
            foreach (var field in cFields)
            {
                // Only the first row for each document and field pair is kept.
                if (!columns.ContainsKey(field.DocID))
                    columns.Add(field.DocID, new Dictionary<long, valueSubject>());
                if (!columns[field.DocID].ContainsKey(field.FieldID))
                {
                    // Turns the field into text by taking the first present value in this order:
                    // string, integer, float, date. Here null or the type's MinValue means absent,
                    // and if none is present the text is empty.
                    string value = field.StringValue == null
                                       ? (field.IntValue == long.MinValue
                                              ? (field.FloatValue == Double.MinValue ? (field.DateValue == DateTime.MinValue ? string.Empty : field.DateValue.ToString()) : field.FloatValue.ToString())
                                              : field.IntValue.ToString())
                                       : field.StringValue;
                    columns[field.DocID].Add(field.FieldID, new valueSubject() { Value = value, Subject = field.Subject });
                }
            }

            // The task's own rows, if returned, form the reference set that every other document
            // is compared with.
            var newDoc = columns.ContainsKey(taskID) ? columns[taskID] : new Dictionary<long, valueSubject>();
            foreach (var docx in columns)
            {
                bool identical = false;
                if (docx.Key != taskID)
                {
                    foreach (var field in newDoc)
                    {
                        // The loop stops at the first field that differs or is missing, leaving
                        // identical false.
                        identical = docx.Value.ContainsKey(field.Key) && docx.Value[field.Key].Value == field.Value.Value;
                        if (!identical)
                            break;
                    }

                    if(identical && !duplicates.ContainsKey(docx.Key))
                    {
                        // The subject shown is the one stored with the other document's entry for
                        // the task's first field.
                        var firstField = newDoc.First();
                        duplicates.Add(docx.Key, docx.Value[firstField.Key].Subject);
                    }
                }
            }
        }
    }
}
