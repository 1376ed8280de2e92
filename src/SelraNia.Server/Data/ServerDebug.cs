using System;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// Contains information regarding debug on the server.
    /// </summary>
    public class ServerDebug
    {
        const string KEY_DEBUG_FLAGS = "DebugFlags";
        const string KEY_DEBUG_DATA = "DebugData";
        const string KEY_SQL_TIMEOUT = "SqlTimeout";

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        DebugFlags flags;
        string[] debugData;
        int sqlTimeout;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static ServerDebug singleton = new ServerDebug();

        /// <summary>
        /// Gets/Sets the current debug flags.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static DebugFlags Flags
        {
            get { return singleton.flags; }
            // The setter goes through SetDebug so that every change is logged.
            set { SetDebug(value); }
        }

        /// <summary>
        /// Gets/Sets the objects used for the various debug flags.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static string[] DebugData
        {
            get { return singleton.debugData; }
            set { singleton.debugData = value; }
        }

        /// <summary>
        /// Gets the SQL timeout in seconds. Default: 30 seconds.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public static int SqlTimeout
        {
            get { return singleton.sqlTimeout; }
            set { singleton.sqlTimeout = value; }
        }

        /// <summary>
        /// Initializes the debug settings.
        /// </summary>
        public static void Initialize()
        {
            string value = ConfigReader.GetValue(KEY_SQL_TIMEOUT);
            if (value == null || value.Trim().Length == 0)
            {
                singleton.sqlTimeout = 30;
            }
            else
            {
                // TryParse leaves 0 when parsing fails, so both unparsable and non-positive values
                // fall back to 30. For example, "abc" gives 30, "-5" gives 30 and "45" gives 45.
                int.TryParse(value, out singleton.sqlTimeout);
                singleton.sqlTimeout = singleton.sqlTimeout > 0 ? singleton.sqlTimeout : 30;
            }

            value = ConfigReader.GetValue(KEY_DEBUG_FLAGS);
            if (value == null || value.Trim().Length == 0)
            {
                SetDebug(DebugFlags.None);
                // Returning here skips reading DebugData, so that data is only loaded when some
                // flag is configured, and any earlier value is kept.
                return;
            }

            string[] tokens = value.Split(',');
            DebugFlags tempFlags = DebugFlags.None;
            DebugFlags debugFlag = DebugFlags.None;
            for (int i = 0; i < tokens.Length; i++)
            {
                try
                {
                    // Parsing ignores case. A bad or empty token, such as one left by a trailing
                    // comma, is logged and skipped, and the remaining flags are still applied.
                    debugFlag = (DebugFlags)Enum.Parse(typeof(DebugFlags), tokens[i], true);
                }
                catch (ArgumentException)
                {                    
                    SelraNia.Common.Logging.Log.GetLog().Error(tokens[i] + " is not a valid debug flag");
                    //Just let it ride
                    continue;
                }
                tempFlags |= debugFlag;
            }
            SetDebug(tempFlags);

            string debugDataString = ConfigReader.GetValue(KEY_DEBUG_DATA);
            if (debugDataString != null && debugDataString.Trim().Length > 0)
            {
                // Items are not trimmed. When the key is empty, debugData keeps its previous
                // value.
                singleton.debugData = debugDataString.Split(',');
            }
        }

        /// <summary>
        /// Sets the debug flags.
        /// </summary>
        /// <param name="flags">The flags.</param>
        public static void SetDebug(DebugFlags flags)
        {
            // The old state is captured before it is overwritten, so "switched off" is logged only
            // on a real change. Setting any non-None value logs a warning every time, even if
            // debug was already on.
            bool wasDebugOn = singleton.flags != DebugFlags.None;
            singleton.flags = flags;
            if (flags != DebugFlags.None)
            {
                SelraNia.Common.Logging.Log.GetLog().Warn(String.Format("Debug was switched on. Flags set to: {0}.", flags));
            }
            else if (wasDebugOn)
            {
                SelraNia.Common.Logging.Log.GetLog().Info("Debug was switched off.");
            }
        }

        /// <summary>
        /// Checks to see if a flag is currently set.
        /// </summary>
        /// <param name="flag">The flag.</param>
        /// <returns></returns>
        public static bool Debug(DebugFlags flag)
        {
            // True if any bit of flag is set, so a combined flag matches when even one of its
            // members is on. DebugFlags.None always gives false.
            return singleton != null && ((singleton.flags & flag) != 0);
        }

        /// <summary>
        /// Logs the specified flag debug message and wrie it to the log.
        /// </summary>
        /// <param name="flag">The flag.</param>
        /// <param name="msg">The MSG.</param>
        public static void Log(DebugFlags flag, string msg)
        {
            if (Debug(flag))
            {
                SelraNia.Common.Logging.Log.GetLog().Info(msg);
            }
        }

        /// <summary>
        /// Logs the specified flag.
        /// </summary>
        /// <param name="flag">The flag.</param>
        /// <param name="msg">The MSG.</param>
        /// <param name="args">The args.</param>
        public static void Log(DebugFlags flag, string msg, params object[] args)
        {
            if (Debug(flag))
            {
                // Formatting happens only when the flag is on, so disabled debug logging costs no
                // string work.
                SelraNia.Common.Logging.Log.GetLog().Info(string.Format(msg, args));
            }
        }

    }//end public class ServerDebug
    
}//end namespace SelraNia.Server.Data
