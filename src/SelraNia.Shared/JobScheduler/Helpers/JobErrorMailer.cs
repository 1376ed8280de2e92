using System;
using System.Diagnostics;

using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Shared.JobScheduler.Helpers
{
    /// <summary>
    /// Sends the error mails of jobs (Job.SendErrorEmail): from the server's SystemEmail setting to each user,
    /// as a system alert through the admin logic, as the server's other error mails go.
    /// </summary>
    public static class JobErrorMailer
    {
        /// <summary>
        /// Sends one mail per user. A user without an address, or a send that throws, is traced and
        /// skipped so the remaining users still get theirs. Null userIds sends nothing, and an
        /// unset SystemEmail gives an empty sender.
        /// </summary>
        public static void Send(string title, string body, long[] userIds)
        {
            string systemEmail = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SystemEmail", string.Empty);
            foreach (long userId in userIds ?? new long[0])
            {
                try
                {
                    Principal principal = PrincipalCache.GetPrincipal(userId);
                    if (principal == null || string.IsNullOrEmpty(principal.PrettyEmailAddress))
                    {
                        Trace.TraceError("Job error mail not sent: user {0} has no email address. {1}", userId, title);
                        continue;
                    }

                    GlobalSettings.Logic.AdminLogic.SendSystemAlert(new AlertDetails(systemEmail, principal.PrettyEmailAddress, title, body));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Job error mail to user {0} failed: {1}", userId, ex);
                }
            }
        }

        /// <summary>
        /// The (HTML) body of a job's error mail: text with {0} the subject and {1} the error's message, then the
        /// error's details.
        /// </summary>
        public static string GetErrorBody(string text, string subject, Exception ex)
        {
            string error = ex == null ? string.Empty : ex.Message;
            string details = ex == null ? string.Empty : ex.ToString();
            string body;
            try
            {
                // subject and error are HTML-encoded before insertion, but text is not, so it can
                // carry markup. A text whose placeholders don't fit, such as {2}, falls back to
                // plain concatenation.
                body = string.Format(text ?? string.Empty, System.Net.WebUtility.HtmlEncode(subject), System.Net.WebUtility.HtmlEncode(error));
            }
            catch (FormatException)
            {
                body = (text ?? string.Empty) + Environment.NewLine + System.Net.WebUtility.HtmlEncode(subject) + Environment.NewLine + System.Net.WebUtility.HtmlEncode(error);
            }

            if (!string.IsNullOrEmpty(details))
            {
                // The full exception text, encoded and kept preformatted so its line breaks
                // survive.
                body += "<br/><br/><pre>" + System.Net.WebUtility.HtmlEncode(details) + "</pre>";
            }

            return body;
        }
    }
}
