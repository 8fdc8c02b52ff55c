using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using SHDocVw;

namespace TeldaVik
{
    /// <summary>
    /// Forwards one URL to Internet Explorer. The URL goes into a new tab of a window this program
    /// opened in the last 3 s, or else into a new window.
    /// </summary>
    internal class Program
    {
        // Only want to open one window per batch of navigations
        private static Mutex mutex = new Mutex(false, "{926B88E7-9B42-4094-B3BD-D36FB7181AFA}");
        private const int kMaxBatchDelayMs = 15000; // There is delay that can build up at least during
                                                    // session switch when it takes a long time to get
                                                    // the message over to us

        private const int kFlag_navOpenInNewTab = 0x0800;

        // Community consensus follows that you have to use old school P/Invoke (below).
        [DllImport("shell32.dll", SetLastError = false)] // Vista and above
        static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        /// <summary>
        /// Property name stamped on each window this program creates. A later run uses it to spot a
        /// window that is still fresh enough to take more tabs.
        /// </summary>
        private const string kCreatedTime = "TeldaVikCreationTime";

        private static void Main(string[] args)
        {
            // Set only after WaitOne succeeds, so the finally block releases only a mutex this
            // process owns. ReleaseMutex on an unowned mutex throws.
            bool locked = false;
            try
            {
                string url = null;

                // Initial releases caused double launch because of race condition at login but
                // Internet Explorer was already up and running.  Defeat this for a batch of messages.
                // Not an issue with registry registration (which sends all urls as command line).
                // Ignores any messages received in batch window.

                // Urls can come as either
                //   "<path-to-exe>\BrNav.exe" <url>     (command line protocol from registry)
                //   TeldaVik.exe <url>                     (IPC from Pipename.cs)
                switch (args == null ? 0 : args.Length)
                {
                    case 0:
                        logError("No arguments, cannot redirect");
                        return;
                    case 1:
                        url = args[0];
                        break;
                    // In the registry form the first argument is the exe path, so the URL is the
                    // second. Any arguments after it are ignored.
                    default:
                        url = args[1];
                        break;
                }
                // On timeout the URL is still forwarded, just without the lock. A slow batch may
                // then open a second window, but no navigation is dropped.
                if (!mutex.WaitOne(kMaxBatchDelayMs)) // Blocking - mutex avoids race condition
                {
                    logError("Timeout while waiting on batch mutex. Args: " + String.Join(" ", args));
                }
                else
                {
                    locked = true;
                }
                // Runs while the mutex is held, so the next process in the batch waits until the
                // new window carries its stamp.
                ForwardToIE(url);
            }
            catch (Exception e)
            {
                logError("TeldaVik encountered exception: " + e
                    + ". Args: " + String.Join(" ", args));
            }
            finally
            {
                if (locked)
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Any failure while looking for a reusable window falls back to a new one, so a URL is
        /// never dropped for that reason.
        /// </summary>
        private static void ForwardToIE(string url)
        {
            InternetExplorer ieWindow = null;
            try
            {
                ieWindow = GetExistingRecentIE();
            }
            catch (Exception e)
            {
                logError("TeldaVik encountered exception while trying to get recent IE, just make a new one: " + e);
            }
            if (ieWindow == null)
            {
                ieWindow = new InternetExplorerClass();
                // Stamp before Navigate2, while the mutex is still held. The value is UtcNow
                // ticks, matching the UtcNow comparison in GetExistingRecentIE.
                ieWindow.PutProperty(kCreatedTime, DateTime.UtcNow.Ticks);
                ieWindow.Visible = true;
                ieWindow.Navigate2(url, 0);
            }
            else
            {
                ieWindow.Navigate2(url, kFlag_navOpenInNewTab);
            }
        }

        /// <summary>
        /// Returns the first iexplore window whose stamp is under 3000 ms old. Windows without a
        /// stamp, such as ones the user opened, are never reused.
        /// </summary>
        private static InternetExplorer GetExistingRecentIE()
        {
            var shellWindows = new ShellWindowsClass();
            foreach (InternetExplorer ie in shellWindows)
            {
                // ShellWindows also lists Explorer folder windows. Only the exe name tells them
                // apart, compared case-insensitively.
                if( Path.GetFileNameWithoutExtension( ie.FullName).ToLower().Equals("iexplore"))
                {
                    var jsStamp = ie.GetProperty(kCreatedTime);
                    if (jsStamp != null)
                    {
                        string sStamp = jsStamp.ToString();
                        long lStamp;
                        // The DateTime constructor throws ArgumentOutOfRangeException outside
                        // these tick bounds. A corrupt stamp is logged instead.
                        if (long.TryParse(sStamp, out lStamp)
                            && lStamp <= DateTime.MaxValue.Ticks
                            && lStamp >= DateTime.MinValue.Ticks)
                        {
                            DateTime createdTime = new DateTime(lStamp);
                            // Ticks came from UtcNow, so subtracting from UtcNow is consistent
                            // even though createdTime has Kind Unspecified. A negative age, after
                            // a clock step back, also passes.
                            if ((DateTime.UtcNow - createdTime).TotalMilliseconds < 3000)
                            {
                                // ie is a candidate
                                return ie;
                            }
                        }
                        else
                        {
                            logError("Unexpected created stamp: " + sStamp);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Never throws. Every failure, including a missing log folder that cannot be created, is
        /// swallowed.
        /// </summary>
        private static void logError(String s)
        {
            try
            {
                string logFile = "TeldaVik.log";
                // Cannot use %USERPROFILE% (only gets BrowserSubstate)
                string path = Path.Combine(GetLocalLow(), @"Bralara\vSentry\Logs");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                using (StreamWriter log = File.AppendText(Path.Combine(path, logFile)))
                {
                    // Local time with milliseconds and UTC offset, in the form yyyy-MM-dd
                    // HH:mm:ss.fff+hh:mm.
                    string stamp = DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss'.'fffzzz");
                    int pid = Process.GetCurrentProcess().Id;
                    int tid = Thread.CurrentThread.ManagedThreadId;
                    // Pid padded to 5 digits and thread id to 3. For example, pid 1234 and thread
                    // 7 give "P01234T007".
                    log.WriteLine("{0} P{1:D5}T{2:D3} {3}", stamp, pid, tid, s);
                    log.Flush();
                    log.Close();
                }
            }
            catch (Exception)
            {
                // Nowhere to write trouble about trouble
            }
        }

        /// <summary>
        /// LocalLow folder path. Falls back to roaming AppData when the shell call fails.
        /// </summary>
        private static string GetLocalLow()
        {
            IntPtr pPath = IntPtr.Zero;
            try
            {
                // HRESULT success is any value >= 0, so S_FALSE counts as success as well as S_OK.
                if ( SHGetKnownFolderPath( 
                    new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16"), 
                    0, IntPtr.Zero, out pPath) >= 0
                    )
                {
                    // The string is copied into managed memory here, before the finally block
                    // frees the native buffer.
                    return Marshal.PtrToStringAuto(pPath);
                }
                else
                {
                    // Assume this can't fail, the above function just fails in XP
                    return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
            }
            finally
            {
                if (pPath != IntPtr.Zero)
                {
                    // SHGetKnownFolderPath docs say to CoTaskMemFree this string, not LocalFree
                    Marshal.FreeCoTaskMem(pPath);
                }
            }
        }
    }
}
