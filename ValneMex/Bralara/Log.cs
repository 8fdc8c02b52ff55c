/*
 * Tagged, level-filtered logging that writes each message as the level name, an optional bracketed
 * tag and the text, then hands it to Utils.LogMsg. A shared default instance starts at the EVENT
 * threshold. InitLoggingDefaults replaces that threshold with the integer "LogLevel" setting read
 * from the native library, so it should run once early in startup. Child loggers copy their
 * parent's threshold when built.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Bralara
{

	/// <summary>
	/// Provides very basic logging functionality calling out to native logging.
	/// </summary>
	public class Log
	{
        /// <summary>
        /// A message passes when its level is at or above the logger's threshold, so the numeric
        /// order matters.
        /// </summary>
        public enum Level
        {
            VERBOSE = -1,
            DEBUG   = 0,
            TRACE   = 1,
            INFO    = 2,
            EVENT   = 3,
            PERF    = 4,
            WARN    = 5,
            ERROR   = 6,
            ASSERT  = 7,
            FATAL   = 8,

            /// <summary>
            /// As a threshold it blocks every level; loggers built with Log() or Log(tag) keep it
            /// and drop all unforced messages.
            /// </summary>
            NOT_SET = 9 // Highest value
        };

        /// <summary>
        /// Until InitLoggingDefaults runs, only EVENT through FATAL get through.
        /// </summary>
        private static Log   Default = new Log(Level.EVENT);

        private String  mTag;

        public Boolean Enabled
        {
            get; set;
        }

        /**
         * Default log object for application wide logging.
         */
        public static Log DefaultLog()
        {
            return Default;
        }

        /**
         * Reads the log level from the native settings. Call this
         * once right after application initialization.
         */
        public static void InitLoggingDefaults()
        {
            Default.Initialize();
        }

        private Level   mCurrentLevel = Level.NOT_SET;

		/** No tag. */
		public Log()
		{
			// Every constructor chains here, so new loggers start enabled.
			Enabled = true;
		}

        public Log(Level level) : this()
        {
            mCurrentLevel = level;
        }

		/** Specify ourselves a tag */
		public Log(String tag) : this()
		{
			mTag = tag;
		}

		/** Use logging output from a parent; can change this object's tag */
		public Log(String tag, Log parent) : this()
		{
			mTag = tag;
			// The threshold is copied once; later changes to the parent do not reach this logger.
			mCurrentLevel = parent.mCurrentLevel;
            LogAt(Level.INFO, String.Format(".NET Version: {0}, Log level (from parent): {1}", Environment.Version, mCurrentLevel.ToString()));
		}

        public void Initialize()
        {
            // The native integer is cast straight to Level; e.g. 5 gives WARN, and the INFO line
            // logged next is then filtered out.
            mCurrentLevel = (Level)ValneMex.CppLibs.GetPropertyInteger("LogLevel");
            LogAt(Level.INFO, String.Format(".NET Version: {0}, Log level {1}", Environment.Version, mCurrentLevel.ToString()));
        }

        public void Verbose(String msg)
        {
            LogAt(Level.VERBOSE, msg);
        }

        public void Debug(string msg)
        {
            LogAt(Level.DEBUG, msg);
        }

        public void Trace(string msg)
        {
            LogAt(Level.TRACE, msg);
        }

        public void Info(String msg)
        {
            LogAt(Level.INFO, msg);
        }

        public void Event_(String msg)
        {
            LogAt(Level.EVENT, msg);
        }

        public void Perf(String msg)
        {
            LogAt(Level.PERF, msg);
        }

        public void Warn(String msg)
        {
            LogAt(Level.WARN, msg);
        }

        public void Error(String msg)
        {
            LogAt(Level.ERROR, msg);
        }

        public void Assert(String msg)
        {
            LogAt(Level.ASSERT, msg);
        }

        public void Fatal(String msg)
        {
            LogAt(Level.FATAL, msg);
        }

        
        /** Internal logging function -- don't use in apps, use Verbose/Debug/Info/Warn instead */
        private void LogAt(Level level, String msg, bool force)
        {
            // Don't write for disabled logging objects
            if (!Enabled) return;
            // A disabled logger drops even forced messages, since force skips only the level
            // comparison; e.g. with threshold WARN an INFO message returns here.
            if (!force && level < mCurrentLevel) return;

            // Output looks like "WARN [Net] disk full" with a tag, or "WARN disk full" without
            // one.
            StringBuilder S = new StringBuilder(level.ToString());
            if (mTag != null)
            {
                S.Append(" [").Append(mTag).Append("]");
            }

            S.Append(" ").Append(msg);

            Utils.LogMsg(S.ToString());
        }

        /** Internal logging function -- don't use in apps, use Verbose/Debug/Info/Warn instead */
        public void LogAt(Level level, String msg)
        {
            LogAt(level, msg, false);
        }

        public void DumpCallStack(Level logLevel)
        {

            int headerTid = Thread.CurrentThread.ManagedThreadId;
            // The header, each frame and the footer are separate entries at logLevel, so the same
            // threshold filters all of them.
            LogAt(logLevel, String.Format("CALLSTACK for managed thread {0}:", headerTid));

            StackTrace t = new StackTrace(true);
            // Frame 0 is DumpCallStack itself, so the loop starts at 1.
            for (int i = 1; i < t.FrameCount; i++)
            {
                StackFrame f = t.GetFrame(i);
                // File and line data exist only when debug symbols can be found; without them only
                // the method is printed.
                if (String.IsNullOrEmpty(f.GetFileName()))
                {
                    LogAt(logLevel, String.Format("  {0} thread: {1}", f.GetMethod(), headerTid));
                    continue;
                }
                // A line number of 0 means the line is unknown, so only the file is shown.
                if (f.GetFileLineNumber() == 0)
                {
                    LogAt(logLevel, String.Format("  {0} file: {1} thread: {2}", f.GetMethod(), f.GetFileName(), headerTid));
                }
                else
                {
                    LogAt(logLevel, String.Format("  {0} file: {1} line: {2} thread: {3}", f.GetMethod(), f.GetFileName(), f.GetFileLineNumber(), headerTid));
                }
            }
            LogAt(logLevel, String.Format("END OF CALLSTACK for managed thread {0}", headerTid));
        }
	}
}
