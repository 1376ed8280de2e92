/*
 * Base for numerator helpers that maps date and time tokens to functions producing the matching
 * part of the current local time. Derived classes must call InitDateBookmarkDic before reading
 * ReplaceDateBookmarkDic, which is null until then. Each function reads DateTime.Now on its own
 * call, so several tokens replaced one after another can come from slightly different instants.
 */
using SelraNia.Server.Common.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Common.Helpers
{
    public abstract class NumeratorHelperBase
    {
        protected Dictionary<string, Func<string>> ReplaceDateBookmarkDic;

        protected void InitDateBookmarkDic()
        {
            // Keys are case-sensitive, so "MM" is the month and "mm" the minutes; none of the
            // values are zero-padded, and the 5th day gives "5".
            ReplaceDateBookmarkDic = new Dictionary<string, Func<string>>
            {
                {"dd", ReplaceShortDayBookmark},
                {"dddd", ReplaceDayNameBookmark},
                {"yy", ReplaceShortYearBookmark},
                {"yyyy", ReplaceLongYearBookmark},
                {"MM", ReplaceShortMonthBookmark},
                {"MMMM", ReplaceMonthNameBookmark},
                {"mm", ReplaceMinutesBookmark},
                {"tt", ReplaceAMPMBookmark},
                {"hh", ReplaceHourBookmark},
            };
        }

        private string ReplaceShortDayBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to short day");
            return DateTime.Now.Day.ToString();
        }

        private string ReplaceDayNameBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to day name");
            // The English day name, such as Monday, is used as a resource key; a missing key gives
            // null from the resource manager.
            return Strings.ResourceManager.GetString(DateTime.Now.DayOfWeek.ToString());
        }

        private string ReplaceShortYearBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to short year");
            // Drops the first two digits of the year, so 2024 gives "24".
            return DateTime.Now.Year.ToString().Substring(2);
        }

        private string ReplaceLongYearBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to long year");
            return DateTime.Now.Year.ToString();
        }

        private string ReplaceShortMonthBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to short month");
            return DateTime.Now.Month.ToString();
        }

        private string ReplaceMonthNameBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to month name");
            return Strings.ResourceManager.GetString(DateTime.Now.ToString("MMMM", CultureInfo.InvariantCulture));
        }

        private string ReplaceMinutesBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to minutes");
            return DateTime.Now.Minute.ToString();
        }

        private string ReplaceAMPMBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to time of day (AM/PM)");
            return DateTime.Now.ToString("tt", CultureInfo.InvariantCulture);
        }

        private string ReplaceHourBookmark()
        {
            Log.GetLog().Debug("Replacing bookmark to hour");
            // Hour runs 0 to 23, so 3 PM gives "15", while "tt" separately yields "PM".
            return DateTime.Now.Hour.ToString();
        }
    }
}
