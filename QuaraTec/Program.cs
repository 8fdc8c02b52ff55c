/*
 * Process entry point that runs in one of two modes. With "enable" or "disable <reason>"
 * arguments, it carries out that command if elevated and then exits; this is how TrayController
 * re-launches the executable with the runas verb. Otherwise it takes a session-local named mutex
 * so only one tray instance runs, then runs TrayIcon on the Windows Forms message loop until it
 * ends. GetEnableArgs and GetDisableArgs build the argument strings that this parsing accepts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using Bralara;
using System.Threading;
using System.Windows.Controls.Primitives;
using ValneMex;
using ValneMex.Controls;
using ManageabilityLib;

namespace QuaraTec
{
    static class Program
    {
        const string kMutexName = "Local\\A409AAEC-E31C-40A9-BF18-EB86A71D74DE";

        const string kEnableArg = "enable";
        const string kDisableArg = "disable";

        const string kTestArg = "testMode";

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Utils.LogMsg("Unhandled exception on thread in current domain");
        }

        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                Bralara.Log log = new Bralara.Log("QuaraTec");
                log.Initialize();

                Log.InitLoggingDefaults();

                Bralara.Utils.CheckInstallAndVersionAndEnabled();

                // "disable" counts as a command only when a reason follows as the second argument;
                // a bare "disable" falls through to a normal tray start.
                bool isAdminCommand = args.Length > 0 && (args[0] == kEnableArg || (args.Length > 1 && args[0] == kDisableArg));

                if (isAdminCommand)
                {
                    if (Bralara.Utils.IsAdmin())
                    {
                        if (args[0] == kDisableArg)
                        {
                            TrayController.AdminDisable(log, args[1]);
                        }
                        else
                        {
                            TrayController.AdminEnable(log);
                        }
                    }
                    else
                    {
                        log.Warn("Cannot enable/disable because failed to launch as admin (is UAC disabled?)");
                    }

                    return;
                }

                using (Mutex mutex = new Mutex(false, kMutexName))
                {
                    // A zero timeout makes this a non-blocking check; if another process holds the
                    // mutex, this one exits at once.
                    if (!mutex.WaitOne(0, false))
                    {
                        log.Info("Another QuaraTec instance is running. This will exit!");
                        return;
                    }

                    log.Debug("QuaraTec will start TrayIcon app");

                    bool testMode = args.Length > 0 && args[0] == kTestArg;

                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                    using (TrayIcon app = new TrayIcon(log, testMode))
                    {
                        System.Windows.Forms.Application.Run(app);
                    }

                    log.Debug("TrayIcon app terminated");
                }

            }
            catch (Exception e)
            {
                // Exceptions from logging setup, the admin commands or the message loop all end
                // here and are only logged.
                Utils.LogMsg("Unhandled exception in Main(): " + e);
            }
        }

        public static string GetEnableArgs()
        {
            return kEnableArg;
        }

        public static string GetDisableArgs(string reason)
        {
            // Wraps the reason in quotes as a single argument, swapping double quotes for single
            // quotes and backslashes for forward slashes so neither can end or escape the quoting.
            // For example, the reason say "hi" at C:\x yields disable "say 'hi' at C:/x".
            return kDisableArg + " \"" + reason.Replace("\"", "'").Replace("\\", "/") + "\"";
        }
    }
}
