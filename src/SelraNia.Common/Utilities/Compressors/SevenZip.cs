using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SelraNia.Common.Config;

namespace SelraNia.Common.Utilities.Compressors
{
	/// <summary>
	/// Runs the 7-Zip command line program (appSettings "SevenZipPath", else 7z or 7za found on the PATH)
	/// on an archive, its output going to the archive's folder.
	/// </summary>
	public static class SevenZip
	{
		/// <summary>
		/// 5 × 60 × 1000 = 300000 ms, which is five minutes per run. A run still going then is
		/// killed.
		/// </summary>
		public const int TimeoutMilliseconds = 5 * 60 * 1000;

		/// <summary>
		/// Runs "7z command archive file" (e.g. command "e" extracts file without its path), with -y when overwrite
		/// is set so that existing files are replaced. Throws when 7-Zip can't be started or fails.
		/// </summary>
		public static void Run(string command, string archivePath, string fileName, bool overwrite)
		{
			if (string.IsNullOrEmpty(command))
			{
				// An empty string is rejected the same way as null.
				throw new ArgumentNullException("command");
			}
			if (string.IsNullOrEmpty(archivePath))
			{
				throw new ArgumentNullException("archivePath");
			}
			// GetFullPath resolves a relative archive path against the process's current
			// directory, not against WorkingDirectory.
			string directory = Path.GetDirectoryName(Path.GetFullPath(archivePath));
			StringBuilder arguments = new StringBuilder();
			arguments.Append(command).Append(' ').Append(Quote(archivePath));
			// Without fileName, the command applies to every entry of the archive.
			if (!string.IsNullOrEmpty(fileName))
			{
				arguments.Append(' ').Append(Quote(fileName));
			}
			// 7-Zip needs the output folder right after -o with no space, for example -o"C:\data".
			arguments.Append(" -o").Append(Quote(directory));
			if (overwrite)
			{
				arguments.Append(" -y");
			}

			ProcessStartInfo start = new ProcessStartInfo(FindExecutable(), arguments.ToString());
			start.UseShellExecute = false;
			start.CreateNoWindow = true;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			start.WorkingDirectory = directory;
			// Throws Win32Exception when the executable cannot be found or started.
			using (Process process = Process.Start(start))
			{
				// Both pipes are drained asynchronously before waiting. Reading them one after
				// another, or after WaitForExit, could block once the other pipe's buffer fills.
				Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
				Task<string> errorTask = process.StandardError.ReadToEndAsync();
				if (!process.WaitForExit(TimeoutMilliseconds))
				{
					process.Kill();
					throw new TimeoutException("7-Zip did not finish: " + arguments);
				}
				// The process has exited, so these complete once 7-Zip closes its output.
				string output = outputTask.Result;
				string error = errorTask.Result;
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException(string.Format("7-Zip failed ({0}): {1} {2}", process.ExitCode, error, output).Trim());
				}
			}
		}

		/// <summary>
		/// Looks in this order: the configured path, each PATH folder in turn (7z before 7za), and
		/// finally the bare name "7z", which Process.Start resolves itself.
		/// </summary>
		private static string FindExecutable()
		{
			string configured = ConfigReader.GetValue("SevenZipPath");
			if (!string.IsNullOrEmpty(configured))
			{
				return configured;
			}
			string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
			foreach (string dir in path.Split(Path.PathSeparator))
			{
				foreach (string name in new[] { "7z", "7z.exe", "7za", "7za.exe" })
				{
					// Path.Combine throws ArgumentException on a PATH entry with invalid
					// characters. That entry is skipped.
					try
					{
						string candidate = Path.Combine(dir.Trim(), name);
						if (File.Exists(candidate))
						{
							return candidate;
						}
					}
					catch (ArgumentException)
					{
					}
				}
			}
			return "7z";
		}

		private static string Quote(string value)
		{
			// Wraps the value in quotes and escapes inner quotes, so a"b becomes "a\"b".
			return "\"" + value.Replace("\"", "\\\"") + "\"";
		}
	}
}
