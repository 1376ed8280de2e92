/*
 * Adds an "ExitPoints: " prefix to each message and sends it to the shared log at the chosen
 * level.
 */
using System;
using SelraNia.Common.Logging;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>Writes what happens while exit point modules load and run to the server log.</summary>
    public static class ExitPointsLog
    {
        public enum Level
        {
            Information,
            Warning,
            Error
        }

        public static void WriteEntry(string format, Level level, object[] args)
        {
            WriteEntry(format, null, level, args);
        }

        public static void WriteEntry(string format, Exception error, Level level, object[] args)
        {
            // The text is formatted only when arguments are given, so a message containing braces
            // but no arguments is logged as written and does not throw.
            string message = "ExitPoints: " + (args != null && args.Length > 0 ? string.Format(format, args) : format);

            switch (level)
            {
                case Level.Error:
                    if (error != null)
                    {
                        // Only the Error level passes the exception object itself. Warning and
                        // other levels append its string form to the text.
                        Log.GetLog().Error(message, error);
                    }
                    else
                    {
                        Log.GetLog().Error(message);
                    }
                    break;
                case Level.Warning:
                    Log.GetLog().Warn(error != null ? message + " " + error : message);
                    break;
                // Information and any other level value end up here.
                default:
                    Log.GetLog().Info(error != null ? message + " " + error : message);
                    break;
            }
        }
    }
}
