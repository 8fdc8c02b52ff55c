/*
 * Times a block of code used in a using statement: the stopwatch starts in the constructor and
 * stops in Dispose, which logs at debug level only when more than 1000 ms have passed. Exactly
 * 1000 ms is not logged, and 1001 ms logs "op took 1001ms".
 */
using System;
using System.Diagnostics;
using Bralara;

namespace ValneMex
{
    public class SlowCallLogger : IDisposable
    {
        private Bralara.Log mLog;
        private string mOperation;
        private Stopwatch mStopwatch = new Stopwatch();
        private const long kSlowCallTimeLimitMs = 1000L;

        public SlowCallLogger(Bralara.Log log, string operation)
        {
            mLog = log;
            mOperation = operation;
            mStopwatch.Start();
        }

        public void Dispose()
        {
            mStopwatch.Stop();
            if (mStopwatch.ElapsedMilliseconds > kSlowCallTimeLimitMs)
            {
                mLog.Debug(string.Format("{0} took {1}ms", mOperation, mStopwatch.ElapsedMilliseconds));
            }
        }
    }
}
