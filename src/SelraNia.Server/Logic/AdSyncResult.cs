/*
 * Collects the outcome of a directory sync one user at a time. Each Append call raises at most one
 * of three counters and adds a "name - text" line to a shared message buffer. The UserDetails
 * overload chooses between Disabled and Updated and builds its text from the fields flagged in the
 * details masks. The Exception overload records a failure. Both feed into the three-argument
 * Append, and callers can compare CurrentCount with the TotalCount given at construction to follow
 * progress.
 */
using SelraNia.Common.Types;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace SelraNia.Server.Logic
{
    public class AdSyncResult
    {
        public enum Action { Updated, Disabled, Failed }
        private readonly int totalCount;
        private StringBuilder builder;
        private int updatedCount;
        private int disabledCount;
        private int failedCount;

        public AdSyncResult(int totalCount)
        {
            this.totalCount = totalCount;
            this.builder = new StringBuilder();
        }

        /// <summary>
        /// Returns a new instance with a total of zero on every read, so two callers never share
        /// one buffer.
        /// </summary>
        public static AdSyncResult Empty { [DebuggerNonUserCode] get { return new AdSyncResult(0); } }
        public string Message { [DebuggerNonUserCode] get { return builder.ToString(); } }
        public int TotalCount { [DebuggerNonUserCode] get { return totalCount; } }
        public int UpdatedCount { [DebuggerNonUserCode] get { return updatedCount; } }
        public int DisabledCount { [DebuggerNonUserCode] get { return disabledCount; } }
        public int FailedCount { [DebuggerNonUserCode] get { return failedCount; } }
        /// <summary>
        /// Counts only recorded entries; TotalCount is fixed at construction and is never checked
        /// against this sum.
        /// </summary>
        public int CurrentCount { [DebuggerNonUserCode] get { return updatedCount + disabledCount + failedCount; } }

        public void Append(string name, UserDetails details)
        {
            Action action;
            string text = null;

            // A flagged disabled user type takes priority, and any other flagged fields are then
            // left out of the text.
            if ((byte)(details.DetailsMask & UserDetailsMask.Type) != 0 && details.UserType == UserTypesEnum.IndividualDisabled)
            {
                action = Action.Disabled;
                text = "User entry was disabled.";
            }
            else
            {
                action = Action.Updated;
                var list = new List<string>();
                if ((byte)(details.DetailsMask & UserDetailsMask.PrincipalDetails) != 0)
                {
                    if ((details.principalDetails.DetailsMask & PrincipalDetailsMask.Name) != 0)
                    {
                        list.Add(details.principalDetails.Name);
                    }

                    if ((details.principalDetails.DetailsMask & PrincipalDetailsMask.Email) != 0)
                    {
                        // Only the first address in Emails is listed.
                        list.Add(details.principalDetails.Emails[0]);
                    }
                }
                if ((byte)(details.DetailsMask & UserDetailsMask.Department) != 0)
                {
                    list.Add(details.Department);
                }
                if ((byte)(details.DetailsMask & UserDetailsMask.JobTitle) != 0)
                {
                    list.Add(details.JobTitle);
                }
                // When no field is flagged, text stays null, so nothing is counted or written for
                // this user.
                if (list.Count > 0)
                {
                    for (int i = 0; i < list.Count; ++i)
                    {
                        // Null and empty values get placeholders so they stay visible in the
                        // joined text; for example, a flagged Name "X" with an empty Department
                        // gives "X, [empty]".
                        if (list[i] == null)
                            list[i] = "[nothing]";
                        else if (list[i].Length == 0)
                            list[i] = "[empty]";
                    }
                    text = string.Join(", ", list.ToArray());
                }
            }
            if (text != null)
                Append(name, text, action);
        }

        public void Append(string name, Exception error)
        {
            Append(name, error.Message, Action.Failed);
        }

        public void Append(string name, string text, Action action)
        {
            // An action outside the three cases raises no counter but still writes its line.
            switch (action)
            {
                case Action.Updated:
                    updatedCount++;
                    break;
                case Action.Disabled:
                    disabledCount++;
                    break;
                case Action.Failed:
                    failedCount++;
                    break;
            }
            // Each entry ends in CRLF, so Message reads as one line per recorded user.
            builder.AppendFormat("{0} - {1}\r\n", name, text);
        }
    }
}
