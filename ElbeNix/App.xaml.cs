/*
 * Starts the application: it registers a logger for unhandled exceptions, runs install and
 * enablement checks, and exits unless console use is allowed. A named mutex keeps one instance per
 * session. A second launch either sends an error report or asks the running instance to come to
 * the front, then exits. The surviving instance builds the main window and configures it from the
 * command-line arguments. RelaunchAsAdmin hands the mutex over to an elevated copy of the program
 * and takes it back if that copy cannot be started.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Threading;
using Bralara;
namespace ElbeNix {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string kArgTabSettings = "TabSettings";
        public const string kArgActivate = "activate";
        /// <summary>
        /// These flags are searched as substrings inside the first argument itself, so
        /// "activate-addToStartMenu-enableCloudUpload" sets both flags to true.
        /// </summary>
        public const string kArgActivateAddToStartMenu = "-addToStartMenu";
        public const string kArgActivateEnableCloudUpload = "-enableCloudUpload";
        public const string kArgEnable = "enable";
        public const string kArgEditLicense = "editLicense";
        public const string kArgSubmitError = "submitError";
        public const string kArgTestMode = "testMode";
        /// <summary>
        /// The window location travels as the second argument in the form "xy=100,200";
        /// RelaunchAsAdmin writes it and ShowWindow parses it.
        /// </summary>
        public const string kArgLocationStart = "xy=";
        public const char kArgLocationSeparator = ',';

        /// <summary>
        /// The "Local\\" prefix scopes the mutex to the current logon session, so instances in
        /// other sessions do not block each other.
        /// </summary>
        const string kMutexName = "Local\\8F963EFE-9A38-489D-B352-2398202E0DC5";

        private void Application_DispatcherUnhandledException(object sender,
                System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Only logs the exception; e.Handled is left unset.
            Utils.LogMsg("Unhandled exception on UI thread");
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Utils.LogMsg("Unhandled exception on thread in current domain");
        }

        /// <summary>
        /// Held for the life of the process to mark it as the single instance. It is null only
        /// while RelaunchAsAdmin has released it, and a second call to RelaunchAsAdmin uses that
        /// null to bail out.
        /// </summary>
        static Mutex mMutex;

        private void OnStartup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Utils.CheckInstallAndVersionAndEnabled();

            bool showMainWindow = true;
            // "submitError" as the first argument means report-only mode, so no window is shown.
            if (e.Args.Length > 0 && e.Args[0] == kArgSubmitError) {
                showMainWindow = false;
            }
            // When console use is disallowed the process exits with code 0, after either sending
            // the report or showing a warning.
            if (!ValneMex.CppLibs.GetAllowConsole()) {
                if (!showMainWindow) {
                    MainWindowController.ExternalSendErrorReport();
                } else {
                    MessageBox.Show(global::ElbeNix.Properties.Resources.DesktopConsoleDisallowedMsg,
                        ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                Environment.Exit(0);
            }

            try {
                mMutex = new Mutex(false, kMutexName);
                // A zero timeout only probes the mutex. False means another instance owns it, so
                // this one forwards its request and exits.
                if (!mMutex.WaitOne(0, false)) {
                    try {
                        if (!showMainWindow) {
                            MainWindowController.ExternalSendErrorReport();
                        } else {
                            try {
                                // Fails with UnauthorizedAccessException when the running instance
                                // is elevated. This is logged, and the process still exits below.
                                Utils.SendBringToFront();
                            } catch (UnauthorizedAccessException ex) {
                                Utils.LogMsg("SendBringToFront (because other instance is privileged): " + ex);
                            }
                        }
                    } catch (Exception ex) {
                        Utils.LogMsg("Mutex handling failed: " + ex);
                    }
                    Environment.Exit(0);
                }
            } catch (Exception ex) {
                // Any failure to create or wait on the mutex is only logged, and startup continues
                // to show the window.
                Utils.LogMsg("Mutex failed: " + ex);
            }
            ShowWindow(e.Args);
        }

        private void ShowWindow(string[] args) {
            ElbeNix_MainWindow mainWindow = new ElbeNix_MainWindow();

            // process command line args
            if (args.Length > 0) {
                string arg0 = args[0];
                // Any argument that starts with "activate" is reduced to that word so the switch
                // can match it, while args[0] keeps the flags for the Contains checks.
                // Unrecognised arguments are ignored.
                if (arg0.StartsWith(kArgActivate)) {
                    arg0 = kArgActivate;
                    mainWindow.ExpectActivate();
                }
                switch (arg0) {
                    case kArgTestMode:
                        mainWindow.SetTestMode();
                        break;
                    case kArgSubmitError:
                        mainWindow.PrepareToShowSupportTab();
                        break;
                    case kArgTabSettings:
                        mainWindow.PrepareToShowSettingsTab();
                        break;
                    case kArgActivate:
                        bool addToStartMenu = args[0].Contains(kArgActivateAddToStartMenu);
                        bool enableCloudUpload = args[0].Contains(kArgActivateEnableCloudUpload);
                        mainWindow.PrepareToActivate(addToStartMenu, enableCloudUpload);
                        break;
                    case kArgEnable:
                        mainWindow.PrepareToEnable();
                        break;
                    case kArgEditLicense:
                        mainWindow.PrepareToEditLicense();
                        break;
                }
            }

            if (args.Length > 1) {
                string arg1 = args[1];
                // Example: "xy=100,200" splits into "100" and "200" and calls PrepareLocation(100,
                // 200). "xy=5" or "xy=a,b" is logged, and the window keeps its default position.
                if (arg1.StartsWith(kArgLocationStart)) {
                    try {
                        string[] xy = arg1.Substring(kArgLocationStart.Length).Split(kArgLocationSeparator);
                        if (xy.Length != 2) {
                            throw new Exception("Bad location arg");
                        }
                        mainWindow.PrepareLocation(int.Parse(xy[0]), int.Parse(xy[1]));
                    } catch (Exception) {
                        Utils.LogMsg("Couldn't parse windows coordinates " + arg1);
                    }
                }
            }
            mainWindow.Show();
        }

        /// <summary>
        /// Returns false whenever it returns at all, because a successful relaunch ends this
        /// process inside the try block.
        /// </summary>
        public static bool RelaunchAsAdmin(string firstArg, int xLocation, int yLocation)
        {
            Utils.LogMsg("RelaunchAsAdmin() with arg: " + firstArg);
            if (mMutex == null) {
                Utils.LogMsg("RelaunchAsAdmin() called when mutex is already null. Something might have been double-clicked.");
                return false;
            }
            // Elevation is impossible when the user is not an administrator and UAC is off.
            if (!Utils.IsAdmin() && !Utils.IsUacEnabled()) {
                Utils.LogMsg("Unable to relaunch as administrator - UAC not enabled");
                MessageBox.Show(ValneMex.Properties.Resources.UacRequiredMsg,
                    ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.OK,
                    MessageBoxImage.Stop);
                return false;
            }

            // Restart as administrator with the specified first command-line argument
            System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo();
            procInfo.UseShellExecute = true;
            procInfo.WorkingDirectory = Environment.CurrentDirectory;
            procInfo.FileName = System.Windows.Forms.Application.ExecutablePath;
            procInfo.Verb = "runas";
            // Produces arguments such as "TabSettings xy=100,200", which ShowWindow in the new
            // process reads as args[0] and args[1].
            procInfo.Arguments = firstArg + " " + kArgLocationStart +
                xLocation + kArgLocationSeparator + yLocation;

            try
            {
                // The mutex is released before the new process starts; otherwise the elevated copy
                // would see this instance and exit. Setting the field to null marks the handover.
                mMutex.ReleaseMutex();
                mMutex = null;
                System.Diagnostics.Process.Start(procInfo);
                Utils.UnregisterForBringToFront();
                Environment.Exit(0);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // ERROR_CANCELLED is what Windows reports when the user declines the UAC prompt.
                if (ex.NativeErrorCode != ValneMex.Constants.Win.ERROR_CANCELLED)
                {
                    Utils.LogMsg("Unexpected exception when relaunching as admin: " + ex);
                }
                else
                {
                    Utils.LogMsg("User cancelled attempt to relaunch as admin");
                }
            }
            // Takes the mutex back after a failed relaunch. If another instance has claimed it in
            // the meantime, this one exits.
            mMutex = new Mutex(false, kMutexName);
            if (!mMutex.WaitOne(0, false)) {
                Environment.Exit(0);
            }
            return false;
        }
    }
}
