/*
 * Times a block of code: the stopwatch starts in the constructor and stops in Dispose, which logs
 * "'action' took N ms." under the given debug flag. Wrap the timed code in a using block so the
 * message is written even when that code throws.
 */
using System;
using System.Diagnostics;

namespace SelraNia.Server.Data
{
    class DebugStopwatch : IDisposable
    {
        private readonly DebugFlags flag;
        private readonly string action;
        private readonly Stopwatch stopwatch = new Stopwatch();

        public DebugStopwatch(DebugFlags flag, string action, string data)
        {
            this.flag = flag;
            this.action = action;
            stopwatch.Start();
        }

        public void Dispose()
        {
            stopwatch.Stop();
            ServerDebug.Log(flag, "'{0}' took {1} ms.", action, stopwatch.ElapsedMilliseconds);
        }
    }
}
