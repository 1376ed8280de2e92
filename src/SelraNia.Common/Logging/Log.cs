/*
 * Writes text entries to one file shared by every named InnerLog. Write builds each entry from
 * time, thread, level, logger name, the thread's wrapper texts and the message, then appends it
 * under a lock. The path and level are read from appSettings once and cached in static fields;
 * SetLogPath and the Level setter override them. Wrapper texts live in a per-thread list that
 * AddWrapperText pushes to and the returned scope cuts back on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SelraNia.Common.Logging
{
	/// <summary>
	/// The server's log. Entries are appended to the file that appSettings "LogFile" names
	/// (relative paths are taken from the application's folder; default Logs\SelraNia.Server.log),
	/// from the level that appSettings "LogLevel" names (default Debug).
	/// While a block opened with AddWrapperText is open, its text stands in front of each entry of that thread.
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// One lock for all threads and all named logs, since they append to the same file.
		/// </summary>
		private static readonly object fileLock = new object();
		private static readonly InnerLog serverLog = new InnerLog("Server");
		private static readonly InnerLog distributionLog = new InnerLog("Distribution");
		private static string logPath;
		/// <summary>
		/// Null until the first read, when Level fills it from the setting.
		/// </summary>
		private static LogLevel? level;

		/// <summary>
		/// Each thread has its own list, so an open block on one thread never marks another
		/// thread's entries; the list is created on that thread's first push.
		/// </summary>
		[ThreadStatic]
		private static List<string> wrapperTexts;

		public static InnerLog ServerLog
		{
			get { return serverLog; }
		}

		public static InnerLog DistributionLog
		{
			get { return distributionLog; }
		}

		public static InnerLog GetLog()
		{
			return serverLog;
		}

		/// <summary>Full path of the log file.</summary>
		public static string GetLogPath()
		{
			// Once cached, the path ignores later changes to the setting until SetLogPath(null)
			// clears it.
			string path = logPath;
			if (path == null)
			{
				string configured = null;
				try
				{
					configured = ConfigurationManager.AppSettings["LogFile"];
				}
				catch (ConfigurationErrorsException)
				{
				}
				if (string.IsNullOrEmpty(configured))
				{
					configured = Path.Combine("Logs", "SelraNia.Server.log");
				}
				// Backslashes become the platform's separator so configured and default paths also
				// work where the separator is '/'.
				configured = configured.Replace('\\', Path.DirectorySeparatorChar);
				path = Path.IsPathRooted(configured) ? configured : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configured);
				logPath = path;
			}
			return path;
		}

		/// <summary>Sets the log file (a full path); null goes back to the setting.</summary>
		public static void SetLogPath(string path)
		{
			logPath = path;
		}

		public static LogLevel Level
		{
			get
			{
				if (!level.HasValue)
				{
					LogLevel parsed = LogLevel.Debug;
					try
					{
						string configured = ConfigurationManager.AppSettings["LogLevel"];
						if (!string.IsNullOrEmpty(configured))
						{
							// Matching ignores case, so "warn" works; on an unknown name TryParse
							// leaves parsed at default(LogLevel), which is Debug, so everything is
							// logged.
							Enum.TryParse(configured, true, out parsed);
						}
					}
					catch (ConfigurationErrorsException)
					{
					}
					level = parsed;
				}
				return level.Value;
			}
			set { level = value; }
		}

		internal static string WrapperText
		{
			get
			{
				List<string> texts = wrapperTexts;
				if (texts == null || texts.Count == 0)
				{
					return null;
				}
				return string.Join(" ", texts.ToArray());
			}
		}

		internal static IDisposable PushWrapperText(string text)
		{
			if (wrapperTexts == null)
			{
				wrapperTexts = new List<string>();
			}
			wrapperTexts.Add(text ?? string.Empty);
			// The scope keeps the index of its text, so disposing it removes that text and
			// everything pushed after it: disposing the outer of two open blocks drops both.
			return new WrapperScope(wrapperTexts, wrapperTexts.Count - 1);
		}

		internal static void Write(string loggerName, LogLevel entryLevel, object message, Exception exception)
		{
			// Off is 5, above every entry level, so the first test already drops all entries once
			// Off is set.
			if (entryLevel < Level || Level == LogLevel.Off)
			{
				return;
			}
			StringBuilder entry = new StringBuilder();
			// An entry starts like "... [7] WARN Server - ", followed by the wrapper texts and the
			// message.
			entry.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff", CultureInfo.InvariantCulture));
			entry.Append(" [").Append(Thread.CurrentThread.ManagedThreadId).Append("] ");
			entry.Append(entryLevel.ToString().ToUpperInvariant()).Append(' ').Append(loggerName).Append(" - ");
			string wrapper = WrapperText;
			if (wrapper != null)
			{
				entry.Append(wrapper).Append(' ');
			}
			entry.Append(message);
			if (exception != null)
			{
				entry.Append(Environment.NewLine).Append(exception);
			}
			entry.Append(Environment.NewLine);
			// Only IO and access errors are swallowed; any other exception from writing still
			// reaches the caller.
			try
			{
				string path = GetLogPath();
				lock (fileLock)
				{
					string dir = Path.GetDirectoryName(path);
					// The folder is created on demand, so a missing Logs folder does not lose
					// entries.
					if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
					{
						Directory.CreateDirectory(dir);
					}
					File.AppendAllText(path, entry.ToString(), Encoding.UTF8);
				}
			}
			catch (IOException)
			{
				// Logging never breaks the caller.
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		private sealed class WrapperScope : IDisposable
		{
			private readonly List<string> texts;
			private readonly int index;
			private bool disposed;

			public WrapperScope(List<string> texts, int index)
			{
				this.texts = texts;
				this.index = index;
			}

			public void Dispose()
			{
				// A second Dispose does nothing, so it cannot remove texts pushed after the first.
				if (disposed)
				{
					return;
				}
				disposed = true;
				// An outer scope disposed earlier may already have removed this text along with
				// the ones after it.
				if (index < texts.Count)
				{
					texts.RemoveRange(index, texts.Count - index);
				}
			}
		}

		/// <summary>One named log writing to the log file.</summary>
		public class InnerLog
		{
			private readonly string name;

			public InnerLog(string name)
			{
				this.name = name;
			}

			public string Name
			{
				get { return name; }
			}

			/// <summary>Full path of the log file this log writes to.</summary>
			public string GetLogPath()
			{
				return Log.GetLogPath();
			}

			public bool IsDebugEnabled { get { return IsEnabled(LogLevel.Debug); } }
			public bool IsInfoEnabled { get { return IsEnabled(LogLevel.Info); } }
			public bool IsWarnEnabled { get { return IsEnabled(LogLevel.Warn); } }
			public bool IsErrorEnabled { get { return IsEnabled(LogLevel.Error); } }
			public bool IsFatalEnabled { get { return IsEnabled(LogLevel.Fatal); } }

			private static bool IsEnabled(LogLevel entryLevel)
			{
				return Log.Level != LogLevel.Off && entryLevel >= Log.Level;
			}

			/// <summary>Puts text in front of every entry of this thread until the result is disposed.</summary>
			public IDisposable AddWrapperText(string text)
			{
				return Log.PushWrapperText(text);
			}

			public IDisposable AddWrapperText(string format, params object[] args)
			{
				return Log.PushWrapperText(SafeFormat(format, args));
			}

			public void Debug(object message) { Log.Write(name, LogLevel.Debug, message, null); }
			public void Debug(object message, Exception exception) { Log.Write(name, LogLevel.Debug, message, exception); }
			public void DebugFormat(string format, params object[] args) { Write(LogLevel.Debug, format, args); }

			public void Info(object message) { Log.Write(name, LogLevel.Info, message, null); }
			public void Info(object message, Exception exception) { Log.Write(name, LogLevel.Info, message, exception); }
			public void InfoFormat(string format, params object[] args) { Write(LogLevel.Info, format, args); }

			public void Warn(object message) { Log.Write(name, LogLevel.Warn, message, null); }
			public void Warn(object message, Exception exception) { Log.Write(name, LogLevel.Warn, message, exception); }
			public void WarnFormat(string format, params object[] args) { Write(LogLevel.Warn, format, args); }

			public void Error(object message) { Log.Write(name, LogLevel.Error, message, null); }
			public void Error(object message, Exception exception) { Log.Write(name, LogLevel.Error, message, exception); }
			public void ErrorFormat(string format, params object[] args) { Write(LogLevel.Error, format, args); }

			public void Fatal(object message) { Log.Write(name, LogLevel.Fatal, message, null); }
			public void Fatal(object message, Exception exception) { Log.Write(name, LogLevel.Fatal, message, exception); }
			public void FatalFormat(string format, params object[] args) { Write(LogLevel.Fatal, format, args); }

			private void Write(LogLevel entryLevel, string format, object[] args)
			{
				// The formatted calls test the level before formatting, so dropped entries cost no
				// formatting; Log.Write tests it again.
				if (IsEnabled(entryLevel))
				{
					Log.Write(name, entryLevel, SafeFormat(format, args), null);
				}
			}

			private static string SafeFormat(string format, object[] args)
			{
				// Without arguments the format is returned unchanged, so braces in plain text
				// cannot throw.
				if (format == null || args == null || args.Length == 0)
				{
					return format;
				}
				try
				{
					return string.Format(CultureInfo.InvariantCulture, format, args);
				}
				catch (FormatException)
				{
					// A bad format still logs: "x {1}" with the single argument "a" gives "x {1}
					// a".
					return format + " " + string.Join(", ", Array.ConvertAll(args, a => a == null ? "null" : a.ToString()));
				}
			}
		}
	}
}
