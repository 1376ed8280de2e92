using System.Diagnostics;
using System.Globalization;

namespace SelraNia.Common.Logging
{
	/// <summary>Times a piece of work for the log: End(text) gives the text with the time since the timer started.</summary>
	public class LoggingTimer
	{
		private readonly Stopwatch stopwatch = Stopwatch.StartNew();

		public long ElapsedMilliseconds
		{
			get { return stopwatch.ElapsedMilliseconds; }
		}

		public string End(string text)
		{
			stopwatch.Stop();
			return string.Format(CultureInfo.InvariantCulture, "{0} ({1} ms)", text, stopwatch.ElapsedMilliseconds);
		}
	}
}
