/*
 * Times API calls with the Windows high-resolution counter and records the results in two
 * performance counters. Start reads the counter and returns a PerfInstance whose Dispose passes
 * that reading to Stop, so a using block brackets one call. Stop adds the scaled elapsed time to
 * the "API Calls" counter and adds one to its base counter.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelraNia.Server.Logic
{
  public class APIPerformance
  {
    private PerformanceCounter counter;
    private PerformanceCounter baseCounter;
    private long freq;

    [DllImport("kernel32.dll")]
    private static extern short QueryPerformanceCounter(ref Int64 x);

    [DllImport("kernel32.dll")]
    private static extern short QueryPerformanceFrequency(ref Int64 x);

    public APIPerformance(string instanceName)
    {
      counter = new PerformanceCounter("SelraNia API's", "API Calls", instanceName, false);
      baseCounter = new PerformanceCounter("SelraNia API's", "API Calls Base", instanceName, false);

      long temp = 0;
      QueryPerformanceFrequency(ref temp);
      freq = temp;
    }

    public IDisposable Start()
    {
      long start = 0;

      QueryPerformanceCounter(ref start);

      return new PerfInstance(this, start);
    }

    public void Stop(long startTime)
    {
      long endTime = 0;

      QueryPerformanceCounter(ref endTime);
      // Elapsed ticks times 10000, divided by ticks per second, gives tenths of a millisecond. For
      // example, 25000 ticks at 10,000,000 per second gives 25. Multiplying before dividing keeps
      // short calls from truncating to zero.
      long diffTime = ((endTime - startTime) * 10000) / freq;

      counter.IncrementBy(diffTime);
      baseCounter.Increment();
    }
  }

  /// <summary>
  /// Holds the start reading so Dispose can close the timing that Start opened.
  /// </summary>
  public class PerfInstance : IDisposable
  {
    private long start;
    private APIPerformance perf;

    internal PerfInstance(APIPerformance perf, long start)
    {
      this.perf = perf;
      this.start = start;
    }

    public void Dispose()
    {
      perf.Stop(start);
    }
  }
}
