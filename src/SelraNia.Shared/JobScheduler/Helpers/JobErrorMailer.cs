using System;
using System.Diagnostics;

namespace SelraNia.Shared.JobScheduler.Helpers
{
    /// <summary>
    /// Sends the error mails of jobs (Job.SendErrorEmail). The host of the jobs registers the sender
    /// (title, body, user ids) that knows the users' addresses and the mail settings; without one the
    /// mail is written to the trace.
    /// </summary>
    public static class JobErrorMailer
    {
        private static Action<string, string, long[]> _sender;

        public static void Register(Action<string, string, long[]> sender)
        {
            _sender = sender;
        }

        public static bool HasSender
        {
            get { return _sender != null; }
        }

        public static void Send(string title, string body, long[] userIds)
        {
            Action<string, string, long[]> sender = _sender;
            if (sender == null)
            {
                Trace.TraceError("Job error mail (no mail sender registered) to users {0}: {1}\r\n{2}",
                    string.Join(",", userIds ?? new long[0]), title, body);
                return;
            }

            sender(title, body, userIds ?? new long[0]);
        }

        public static string GetErrorBody(string text, string subject, Exception ex)
        {
            string error = ex == null ? string.Empty : ex.Message;
            string details = ex == null ? string.Empty : ex.ToString();
            string body;
            try
            {
                body = string.Format(text ?? string.Empty, subject, error);
            }
            catch (FormatException)
            {
                body = (text ?? string.Empty) + Environment.NewLine + subject + Environment.NewLine + error;
            }

            if (!string.IsNullOrEmpty(details))
            {
                body += Environment.NewLine + Environment.NewLine + details;
            }

            return body;
        }
    }
}
