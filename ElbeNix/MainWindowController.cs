/*
 * Drives the desktop console's main window by linking an IDesktopConsole to a DeviceServiceSM and
 * to native property and license calls. StartFetchingState must run first: it does one forced
 * refresh of every section, subscribes to the device service's poll, ready and state-change
 * events, and starts the background fetch. FinishFetchingState undoes those steps in reverse.
 * After that, each poll refreshes only the sections chosen by SetUpdating. User requests such as
 * templating, enable or disable, activation, restart, policy pull, error reports and log clearing
 * are queued through Threads and return at once, with results shown through console progress calls
 * or message boxes. The report and message-box helpers are static, so they also work with no
 * console and fall back to plain message boxes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Bralara;
using ValneMex;
using ValneMex.Controls;
using ManageabilityLib;

namespace ElbeNix
{
    /// <summary>
    /// Holds the console, its own log, a Threads helper for queuing work and the device service.
    /// All UI output goes through mInstance, or through plain message boxes when a static helper
    /// gets a null console.
    /// </summary>
    internal class MainWindowController : IController
    {
        /// <summary>
        /// True when native configuration allows template creation or the current user is an
        /// administrator. InitializationRequest checks it before it starts a template.
        /// </summary>
        public bool CanTemplate { get { return (CppLibs.GetPropertyBoolean("LCM.UserCanCreateTemplate") || Utils.IsAdmin()); } }
        /// <summary>
        /// Set only by UpdateLicenseState when the license fingerprint changes, so it can trail a
        /// license change until the next license refresh.
        /// </summary>
        public bool IsDeveloperKeyActive { get { return mDeveloperKeyActive; } }
        /// <summary>
        /// The wrapper is created on the first read and the same instance is returned after that.
        /// UpdateSecurity counts severities through this property rather than through the backing
        /// list.
        /// </summary>
        public ReadOnlyCollection<SecurityFile> SecurityTableList
        {
            get
            {
                if (mRoSecurityTableList == null)
                {
                    // Since the lists are readonly, we can cache their wrappers.
                    mRoSecurityTableList = new ReadOnlyCollection<SecurityFile>(mSecurityTableList);
                }
                return mRoSecurityTableList;
            }
        }

        // Exit code of the reporter when the report is too large to send.
        private const int ReporterTooLargeExitCode = ValneMex.Constants.Win.ERROR_FILE_TOO_LARGE;

        // Constructors ------------------------------------------------------------
        private readonly IDesktopConsole mInstance;	//the console window
        /// <summary>
        /// Created and initialized in the constructor. The static report and log helpers make their
        /// own Log instances instead, because they have no instance to use.
        /// </summary>
        private readonly Log mLog;  //for logging errors and debug messages
        /// <summary>
        /// Initialized in the constructor with a null dispatcher. Every SendToBackgroundThread call
        /// in this class queues work through it.
        /// </summary>
        private Threads mThreads = new Threads();   //for running methods in antoher thread
        /// <summary>
        /// Created with its poll thread enabled. Nothing is fetched and no events are handled until
        /// StartFetchingState subscribes and calls BeginFetch.
        /// </summary>
        private DeviceServiceSM mDeviceService;     //pipe to talk to the device service, also supplies the console with most of its information

        // The file location of the security table txt files.
        private string mSecurityThreatDir = "";

        // Backing Store for SecurityTableList
        private List<SecurityFile> mSecurityTableList = new List<SecurityFile>();
        /// <summary>
        /// Cached read-only view returned by SecurityTableList; null until that property is first
        /// read.
        /// </summary>
        private ReadOnlyCollection<SecurityFile> mRoSecurityTableList;

        /// <summary>
        /// Volatile because it is written during poll actions and can be read through
        /// IsDeveloperKeyActive from another thread.
        /// </summary>
        private volatile bool mDeveloperKeyActive;

        // Which parts of the console are refreshed on each poll
        private volatile bool mUpdatingCounters = true;
        /// <summary>
        /// License and policy refresh on every poll by default. Settings, security and support stay
        /// off until SetUpdating turns them on.
        /// </summary>
        private volatile bool mUpdatingLicense = true;
        private volatile bool mUpdatingPolicy = true;
        /// <summary>
        /// Each flag is replaced as a whole by SetUpdating, and DoPollActions reads them on every
        /// poll.
        /// </summary>
        private volatile bool mUpdatingSettings;
        private volatile bool mUpdatingSecurity;
        private volatile bool mUpdatingSupport;

        /// <summary>
        /// Keeps the console for all later UI calls and sets up logging and threading. It does not
        /// start fetching; StartFetchingState does that.
        /// </summary>
        public MainWindowController(IDesktopConsole c)
        {
            // Validates the console argument before it is stored, because nearly every method
            // later calls through mInstance.
            Helpers.ThrowIfNullP(c);
            mInstance = c;
            mLog = new Log("MainWindowController");
            mLog.Initialize();
            // The dispatcher argument is an explicit null cast to the Dispatcher type, together
            // with this controller's log.
            mThreads.Init((System.Windows.Threading.Dispatcher)null, mLog);

            //start device service state managment
            mDeviceService = new DeviceServiceSM(DeviceServiceSM.PollThread.Enabled);
        }

        // Setup the update properties.
        public void SetUpdating(params ControlUpdate[] update)
        {
            // Every flag is overwritten, so sections not listed are switched off. Example:
            // SetUpdating(ControlUpdate.Policy, ControlUpdate.Support) leaves only policy and
            // support on, and a call with no arguments turns all six off. Forced refreshes still
            // update every section either way.
            mUpdatingCounters = update.Contains(ControlUpdate.DocCounters);
            mUpdatingLicense = update.Contains(ControlUpdate.License);
            mUpdatingPolicy = update.Contains(ControlUpdate.Policy);
            mUpdatingSettings = update.Contains(ControlUpdate.Settings);
            mUpdatingSecurity = update.Contains(ControlUpdate.Security);
            mUpdatingSupport = update.Contains(ControlUpdate.Support);
        }

        //subclassed controller
        public virtual void StartFetchingState()
        {
            // The forced refresh runs on the calling thread before any handler is attached, so
            // every section is filled once before polling begins.
            Setup();

            // Handlers must be attached before BeginFetch so that no early state change, ready or
            // poll event is missed.
            mDeviceService.OnStateChanged += deviceService_OnStateChanged;
            mDeviceService.OnServiceReady += deviceService_OnServiceReady;
            mDeviceService.OnPoll += deviceService_OnPoll;

            //start fetching device service state on a background thread
            mDeviceService.BeginFetch();
        }

        /// <summary>
        /// Detaches the three handlers in the reverse order of StartFetchingState and then stops
        /// the device service. After this the controller no longer refreshes the console.
        /// </summary>
        public virtual void FinishFetchingState()
        {
            mDeviceService.OnPoll -= deviceService_OnPoll;
            mDeviceService.OnServiceReady -= deviceService_OnServiceReady;
            mDeviceService.OnStateChanged -= deviceService_OnStateChanged;
            mDeviceService.StopAll();
        }
        
        /// <summary>
        /// Protected so subclasses can run the same forced refresh. It passes force as true, so
        /// every section updates whatever the SetUpdating flags say.
        /// </summary>
        protected void Setup()
        {
            DoPollActions(true);
        }
        
        /// <summary>
        /// Raised by the device service for each poll. It refreshes only the sections whose flags
        /// are on.
        /// </summary>
        private void deviceService_OnPoll(object sender, EventArgs e)
        {
            DoPollActions(false);
        }
        
        /// <summary>
        /// Runs once the device service reports ready. The assertion documents that this handler is
        /// expected off the UI thread.
        /// </summary>
        private void deviceService_OnServiceReady(object sender, EventArgs e)
        {
            mThreads.DebugAssert_BackgroundThread();
            // The console's launch actions that need the device service run first, before any
            // product-active setup.
            mInstance.DoLaunchActionsRequiringDeviceService();

            // The security directory and system info are only set up once the product is
            // activated. Otherwise ActivateRequest does this after activating.
            if (IsProductActivated())
            {
                OnProductActive();
            }
        }
        
        /// <summary>
        /// Forwards each state change to the console and logs, in milliseconds, how long SetState
        /// took.
        /// </summary>
        private void deviceService_OnStateChanged(object sender, DeviceServiceSM.StateChangedArgs e)
        {
            DateTime t = DateTime.UtcNow;
            SetState(e.State, e.Health);
            mLog.Verbose("SetState took: " + DateTime.UtcNow.Subtract(t).TotalMilliseconds);
        }
        
        /// <summary>
        /// Refreshes the console in a fixed order. Tabs always update; each other section updates
        /// when its flag is on or when force is true.
        /// </summary>
        private void DoPollActions(bool force)
        {
            // Runs on every call, forced or not, before any other section.
            mInstance.UpdateTabs();

            if(mUpdatingCounters || force)
            {
                UpdateDocumentCounters();
            }

            if(mUpdatingLicense || force)
            {
                UpdateLicenseState();
            }

            if(mUpdatingPolicy || force)
            {
                UpdateManagementConfig();
            }

            if(mUpdatingSettings || force)
            {
                mInstance.RefreshSettings();
            }

            if(mUpdatingSecurity || force)
            {
                // The force flag is passed on so that a forced refresh redraws the threat counters
                // even when the security files have not changed.
                UpdateSecurity(force);
            }

            if(mUpdatingSupport || force)
            {
                UpdateSupport();
            }

            // Settings restrictions are refreshed when either the license flag or the settings
            // flag is on, not only the settings flag.
            if((mUpdatingLicense || mUpdatingSettings) || force)
            {
                UpdateSettingsRestrictions();
            }
        }
        
        /// <summary>
        /// Called after the service becomes ready on an activated product and after ActivateRequest
        /// activates it. Both callers run it off the UI thread.
        /// </summary>
        private void OnProductActive()
        {
            BrUserDirectoryRecord r = mDeviceService.BrGetCurrentUserDirectory();
            // The security directory is set only when a user directory record with a non-empty
            // LocalAppData is returned. Otherwise mSecurityThreatDir keeps its earlier value and
            // no forced security refresh happens here.
            if(r != null && !string.IsNullOrEmpty(r.LocalAppData))
            {
                mSecurityThreatDir = Path.Combine(r.LocalAppData, @"Bralara\vSentry\BrMVData\Security\Events");
                // Forced so the counters and table are redrawn for the new directory even if
                // Reload reports no change.
                UpdateSecurity(true);
            }
            
            // The system info panel is filled only when capabilities come back non-null; otherwise
            // the panel is left as it was.
            BrKryptonDeviceCapabilities devicecap = mDeviceService.BrFindDeviceCapabilities(SystemInfo.VersionFormat.LongVersion);
            if(devicecap != null)
            {
                mInstance.ShowSystemInfo(devicecap.SystemInfoList);
            }
        }
        
        // Yes/No Prompt
        private bool Confirm(string question, string title, bool yesNo = false)
        {
            // The yesNo flag determines whether the user is allowed to cancel
            MessageBoxButton buttons = yesNo ? MessageBoxButton.YesNo : MessageBoxButton.OKCancel;
            // The expected result matches the positive button. With yesNo false the buttons are OK
            // and Cancel, and the method returns true only for OK. With yesNo true it returns true
            // only for Yes. Any other result returns false.
            MessageBoxResult res = yesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
			return ShowMessageBox(mInstance, question, title, buttons, MessageBoxImage.Exclamation) == res;
        }
        
        //update the GUI
        private void SetState(BrUserState state, BrHealthStatus health)
        {
            // The state update is dropped when either value is null, so the console never gets a
            // partial update.
            if(state == null || health == null)
            {
                return;
            }
            mInstance.ShowUserState(state, health);
        }

        // Writes the comments the user entered for a report to the log
        public void WriteTextToLog(string text)
        {
            if(text == null)
            {
                return;
            }
            //all this fun stuff to get the cr and lf to show up
            string[] lines = text.Split(new []{'\n'});
            // The comment lines are logged one per message between these start and end markers, so
            // they can be found together in the log.
            Utils.LogMsg("*** Send/Save Report - comments entered by user:");
            foreach(string s in lines)
            {
                Utils.LogMsg(s);
            }
            Utils.LogMsg("*** Send/Save Report - end of comments entered by user.");
        }

        /// <summary>
        /// Static entry point with no console. It asks with a plain message box, then runs the
        /// report on the calling thread, which blocks until the reporter exits. No progress is
        /// shown because the console is null.
        /// </summary>
        public static void ExternalSendErrorReport()
        {
            MessageBoxResult result = ShowMessageBox(null, Properties.Resources.SendErrorReportConfirmMsg, Properties.Resources.SendErrorReportTitle, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                SendErrorInner(null);
            }
        }

        /// <summary>
        /// Returns true as soon as the user agrees and the work is queued, not when the report
        /// succeeds. The outcome reaches the user through SetErrorReportProgress.
        /// </summary>
        public bool SendErrorReport()
        {
            MessageBoxResult result = ShowMessageBox(mInstance, Properties.Resources.SendErrorReportConfirmMsg, Properties.Resources.SendErrorReportTitle, MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                mThreads.SendToBackgroundThread(() =>
                {
                    SendErrorInner(mInstance);
                });
                return true;         
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the reporter with the automated argument, waits for it and turns any nonzero exit
        /// code into an exception. The catch then logs the error and picks the failure message.
        /// Progress is sent only when a console is given.
        /// </summary>
        private static void SendErrorInner(IDesktopConsole console)
        {
            Log log = new Log("SendErrorReport");
            log.Initialize();

            if (console != null)
            {
                console.SetErrorReportProgress(ProcessState.InProgress, Properties.Resources.SendErrorReportProgressMsg);
            }

            Process reporter = null;
            // Stays 0 unless the reporter actually exits. A start failure therefore never selects
            // the too-large message.
            int exitCode = 0;
            try
            {
                reporter = new Process();
                reporter.StartInfo.UseShellExecute = true;
                reporter.StartInfo.FileName = Utils.InstallLaunchDir() + @"servers\BrReporter.exe";
                reporter.StartInfo.Arguments = "--automated";
                reporter.StartInfo.CreateNoWindow = false;
                reporter.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                log.Info("Calling " + reporter.StartInfo.FileName + " with args " + reporter.StartInfo.Arguments);
                if (!reporter.Start())
                {
                    throw new Exception("Failed to start BrReporter");
                }

                // Blocks the calling thread until the reporter ends, which is why SendErrorReport
                // queues this work on a background thread.
                reporter.WaitForExit();
                exitCode = reporter.ExitCode;
                // Example: if the reporter exits with ReporterTooLargeExitCode, an exception is
                // thrown here and the catch shows the too-large message. Any other nonzero code
                // shows the general failure message.
                if (exitCode != 0)
                {
                    throw new Exception("BrReporter failed with exit code 0x" + exitCode.ToString("X"));
                }

                if (console != null)
                {
                    console.SetErrorReportProgress(ProcessState.Succeeded, Properties.Resources.SendErrorReportSuccessMsg);
                }
            }
            catch (Exception e)
            {
                log.Error("Send error report thread exception: " + e);

                if (console != null)
                {
                    // Chooses between the two failure texts based only on the exit code saved
                    // before the exception.
                    string message = exitCode == ReporterTooLargeExitCode ? Properties.Resources.SendErrorReportFailTooLarge : Properties.Resources.SendErrorReportFailMsg;
                    console.SetErrorReportProgress(ProcessState.Failed, message);
                }
            }
            finally
            {
                // Disposes the Process object in every case, including when Start or WaitForExit
                // throws.
                if (reporter != null)
                {
                    reporter.Dispose();
                }
            }
        }

        /// <summary>
        /// Always returns true after queuing. Success, failure and cancellation are visible only
        /// through console progress or its absence.
        /// </summary>
        public bool SaveErrorReport()
        {
            mThreads.SendToBackgroundThread(() =>
            {
                SaveErrorInner(mInstance);
            });
            return true;            
        }
        
        /// <summary>
        /// Asks for a target file, then runs the log manager to zip the logs there. It returns true
        /// only when that step finishes with exit code 0; ClearLogFiles relies on this to decide
        /// whether clearing may proceed.
        /// </summary>
        private static bool SaveErrorInner(IDesktopConsole console)
        {
            Log log = new Log("SaveErrorReport");
            log.Initialize();

            try
            {
                string title = Properties.Resources.SaveErrorReportTitle;
                // The timestamp uses hyphens instead of colons, which Windows file names do not
                // allow, and invariant culture keeps the digits and layout the same on every
                // locale.
                string defaultName = Properties.Resources.SaveErrorReportName + " " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
                // Pairs of display text and pattern separated by pipes, offering two archive
                // types.
                string filter = "7-Zip File|*.7z|Zip File|*.zip";

                string fileName;
                if (console == null)
                {
                    fileName = Helpers.ShowSaveFileDialog(null, title, defaultName, filter);
                }
                else
                {
                    fileName = console.ShowSaveFileDialog(title, defaultName, filter);
                }

                // A null or empty name means the dialog was cancelled. The method returns false
                // without any progress update.
                if (string.IsNullOrEmpty(fileName))
                {
                    log.Info("User cancelled save file dialog");
                    return false;
                }

                if (console != null)
                {
                    console.SetErrorReportProgress(ProcessState.InProgress, Properties.Resources.SaveErrorReportProgressMsg);
                }

                string logMgr = Utils.InstallLaunchDir() + @"servers\BrLogMgr.exe";
                // The output path is wrapped in quotes so a path with spaces reaches the log
                // manager as one argument.
                string logMgrArgs = "zip " + "--output_zip=\"" + fileName + "\"";
                log.Info("Calling " + logMgr + " with args " + logMgrArgs);
                int iret = Utils.CallLow(logMgr, logMgrArgs, false);
                // A nonzero exit code is turned into an exception so that logging and the failed
                // progress state are handled in one place in the catch.
                if (iret != 0)
                {
                    throw new Exception("BrLogMgr failed to save error report with exit code 0x" + iret.ToString("X"));
                }

                if (console != null)
                {
                    console.SetErrorReportProgress(ProcessState.Succeeded, Properties.Resources.SaveErrorReportSuccessMsg, fileName);
                }

                return true;
            }
            catch (Exception e)
            {
                log.Error("Save error report thread exception: " + e);

                if (console != null)
                {
                    console.SetErrorReportProgress(ProcessState.Failed, Properties.Resources.SaveErrorReportFailMsg);
                }

                return false;
            }
        }

        /// <summary>
        /// The prompt and all the work run inside the queued action, so this method returns true
        /// before the user has even answered.
        /// </summary>
        public bool ClearLogFiles()
        {
            mThreads.SendToBackgroundThread(() =>
            {
                MessageBoxResult saveFirst = ShowMessageBox(mInstance, Properties.Resources.SaveErrorReportBeforeClearLogs, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                // Cancel stops everything. Yes saves a report first and stops if the save returns
                // false (cancelled dialog or failure). No goes straight to clearing.
                if (saveFirst == MessageBoxResult.Cancel)
                {
                    return;
                }
                else if (saveFirst == MessageBoxResult.Yes)
                {
                    if (!SaveErrorInner(mInstance))
                    {
                        return;
                    }
                }

                ClearLogFilesInner(mInstance);
            });
            return true;
        }

        /// <summary>
        /// Rotates the logs through the log manager, keeping nothing, and reports in-progress,
        /// success or failure to the console when one is given.
        /// </summary>
        private static void ClearLogFilesInner(IDesktopConsole console)
        {
            Log log = new Log("ClearLogFiles");
            log.Initialize();

            if (console != null)
            {
                console.SetClearLogsProgress(ProcessState.InProgress, Properties.Resources.ClearLogFilesProgressMsg);
            }
            
            try
            {
                string logMgr = Utils.InstallLaunchDir() + @"servers\BrLogMgr.exe";
                // Keeping zero files and zero dumps means the rotation leaves no earlier log files
                // or dumps.
                string logMgrArgs = "rotate " + "--files_to_keep=0 " + "--dumps_to_keep=0";
                log.Info("Calling " + logMgr + " with args " + logMgrArgs);
                int iret = Utils.CallLow(logMgr, logMgrArgs, false);
                if (iret != 0)
                {
                    throw new Exception("BrLogMgr failed to clear logs with exit code 0x" + iret.ToString("X"));
                }

                if (console != null)
                {
                    console.SetClearLogsProgress(ProcessState.Succeeded, Properties.Resources.ClearLogFilesSuccessMsg);
                }
            }
            catch (Exception e)
            {
                log.Error("Clear log files thread exception: " + e);

                if (console != null)
                {
                    console.SetClearLogsProgress(ProcessState.Failed, Properties.Resources.ClearLogFilesFailMsg);
                }
            }
        }

		/// <summary>
		/// Each overload sends the box to the console when one is given and falls back to a plain
		/// MessageBox when it is null, so the static helpers can use them either way.
		/// </summary>
		public static MessageBoxResult ShowMessageBox(IDesktopConsole instance, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
		{
			if (instance == null)
			{
				return MessageBox.Show(text, caption, buttons, image);
			}
			else
			{
				return instance.ShowMessageBox(text, caption, buttons, image);
			}
		}

		public static MessageBoxResult ShowMessageBox(IDesktopConsole instance, string text, string caption, MessageBoxButton buttons)
		{
			if (instance == null)
			{
				return MessageBox.Show(text, caption, buttons);
			}
			else
			{
				return instance.ShowMessageBox(text, caption, buttons);
			}
		}

		public static MessageBoxResult ShowMessageBox(IDesktopConsole instance, string text, string caption)
		{
			if (instance == null)
			{
				return MessageBox.Show(text, caption);
			}
			else
			{
				return instance.ShowMessageBox(text, caption);
			}
		}

        /// <summary>
        /// Returns true once the work is queued. The key is applied off the UI thread, the
        /// console's license info is refreshed whatever the result, and a success or failure box
        /// follows.
        /// </summary>
        public bool ApplyLicense(string licenseKey, BrUserState state)
        {
            mThreads.SendToBackgroundThread(() =>
                {
                    bool ok = CppLibs.AddLicenseKey(licenseKey);

                    // Get the license information even if the key failed to apply.
                    BrLicenseInfo info = CppLibs.GetLicenseInformation();

                    // We should always update because the license might have 
                    // changed this process, so update license as well, fingerprint will
                    // be updated in the UpdateLicenceState which gets called from the update action
                    mInstance.UpdateLicenseInfo(info);

                    if(ok)
                    {
                        // The disabled-product success text is chosen only when native
                        // configuration marks the product as explicitly disabled and the given
                        // state is disabled. state.IsDisabled is read only when the property is
                        // true.
                        string message = CppLibs.GetPropertyBoolean("vSentry.ExplicitlyDisabled") && state.IsDisabled ? Properties.Resources.ApplyLicenseSuccessDisabledMsg : Properties.Resources.ApplyLicenseSuccessMsg;
						ShowMessageBox(mInstance, message, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
						ShowMessageBox(mInstance, Properties.Resources.ApplyLicenseFailMsg, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            return true;
        }

        protected virtual void UpdateLicenseState()
        {
            // Full license information is fetched only when the fingerprint differs from the last
            // one stored. The developer-key flag and the console are updated only in that case.
            string newFingerprint = CppLibs.GetLicenseFingerprint();
            if (newFingerprint != mLastLicenseFingerprint)
            {
                BrLicenseInfo info = CppLibs.GetLicenseInformation();
                mDeveloperKeyActive = info.DeveloperKeyLicensed;
                mInstance.UpdateLicenseInfo(info);
                mLog.Debug("Updated license state");
                // Stored last, after the console has been updated, so an exception while fetching
                // or showing info leaves the old fingerprint in place and the next poll tries
                // again.
                mLastLicenseFingerprint = newFingerprint;
            }
        }

        // Track last license fingerprint to know when it's been updated
        private string mLastLicenseFingerprint = "";

        /// <summary>
        /// Querys the policy to see if there is policy set associated with any
        /// of the 'Settings' tab configs.
        /// </summary>
        private void UpdateSettingsRestrictions()
        {
            // Any stops at the first name configured by policy. The later groups are checked only
            // while restricted is still false. The trusted-site names are always checked; an OEM
            // product then checks only the OEM names, and other products check the feature names
            // when features are shown and the containment names when containment is enabled.
            // Example: on a non-OEM product with features shown, containment off and only a
            // feature name set by policy, restricted ends up true.
            bool restricted = mTrustedSiteConfigNames.Any((configName) => { return CppLibs.PropertyIsConfiguredByPolicy(configName); });

            if (!restricted && CppLibs.GetPropertyBoolean("IsOEMProduct"))
            {
                restricted |= mOEMConfigNames.Any((configName) => { return CppLibs.PropertyIsConfiguredByPolicy(configName); });
            }
            else
            {
                if (!restricted && CppLibs.GetPropertyBoolean("UserInteraction.ShowFeatures"))
                {
                    restricted |= mFeatureConfigNames.Any((configName) => { return CppLibs.PropertyIsConfiguredByPolicy(configName); });
                }

                if (!restricted && CppLibs.GetPropertyBoolean("Containment.Enabled"))
                {
                    restricted |= mContainmentConfigNames.Any((configName) => { return CppLibs.PropertyIsConfiguredByPolicy(configName); });
                }
            }
            // The console gets a single flag for the whole settings tab, not a per-setting result.
            mInstance.UpdateSettingsRestrictions(restricted);
        }

        // From ucsettings.cs
        private readonly string[] mFeatureConfigNames = new[] { "Browser.IE", 
                                                              "Browser.Chrome",
                                                              "Browser.Firefox", 
                                                              "Untrusted.Enabled", 
                                                              "Untrusted.OutlookAttachmentTrustLevel", 
                                                              "Untrusted.FileSystems", 
                                                              "MimeHandler.Winword.EscapeOut", 
                                                              "MimeHandler.Powerpnt.EscapeOut", 
                                                              "MimeHandler.Excel.EscapeOut", 
                                                              "MimeHandler.Winword.InstalledOnHost", 
                                                              "MimeHandler.Powerpnt.InstalledOnHost", 
                                                              "MimeHandler.Excel.InstalledOnHost", 
                                                              "MimeHandler.Acrobat.EscapeOut", 
                                                              "MimeHandler.Photoviewer.EscapeOut",
                                                              "MimeHandler.Wmplayer.EscapeOut", 
                                                              "MimeHandler.Zip.EscapeOut", 
                                                              "MimeHandler.Executable.EscapeOut", 
                                                              "MimeHandler.Other.EscapeOut" };
        
        // From ucsettings.cs
        private readonly string[] mTrustedSiteConfigNames = new[] { "Browser.TrustedSites", 
                                                              "Browser.TrustSitesInIETrustedZone" };

        // From ucsettings.cs
        private readonly string[] mContainmentConfigNames = new[] { "Browser.IntranetSites", 
                                                              "Browser.TrustIntranetSites", 
                                                              "Browser.TreatIEIntranetZoneAsIntranet",
                                                              "Browser.CloudSaaSSites", 
                                                              "Browser.EnableCookies",
                                                              "Browser.CookiesNonTLDAccessMode",
                                                              "Browser.LinkedTabPlacementMode" };


        /// <summary>
        /// Checked only on OEM products, and then instead of the feature and containment names.
        /// </summary>
        private readonly string[] mOEMConfigNames = new[] { "AdvancedProtectionEnabled", 
                                                              "LAVA.Cloud.WebConfiguration.Trusted.Enable", 
                                                              "CloudUploadEnabled", 
                                                              "UserInteraction.AllowSecureBrowserInStartMenu" };

        //update document counters on main window
        private void UpdateDocumentCounters()
        {
            //dont bother if the product is not processing documents
            if (!mDeviceService.IsReady() || !IsProductActivated()) return;
            
            // Returning here when the stats are null leaves the console's counters as they were.
            BrApplicationStats appstats = mDeviceService.BrGetApplicationStats(false, false, false);
            if (appstats == null) return;

            long webPages = 0;
            long docs = 0;
            long previews = 0;
            
            foreach(BrMicroVMInfo vm in appstats.VMInfoList)
            {
                // Only pages open in VMs that have started and have not failed are counted;
                // system VMs are not counted.
                if (vm.FirstActivationTimeSpan == TimeSpan.Zero) continue;
                if (vm.DetailState == VMDetailState.VMDetailStateRecoveryFailed) continue;
                if (vm.DetailState == VMDetailState.VMDetailStateStartFailed) continue;
                if (vm.DetailState == VMDetailState.VMDetailStateTerminatedFailed) continue;
                BrAppInfo v = appstats.AppInfoList.FirstOrDefault(app => app.AppId == vm.ActiveAppId);    // Prefer AppId, otherwise fall back to VM Id
                // VMs whose active app cannot be matched by either id are skipped below.
                if (v == null) v = appstats.AppInfoList.FirstOrDefault(app => app.VMId == vm.Id);
                if (v == null) continue;

                // Maps each matched app into one of three counters, and other types are ignored.
                // Example: three counted VMs running IE, Chrome and an untrusted document give
                // webPages 2, docs 1 and previews 0.
                switch(v.Type)
                {
                case AppType.AppTypeBrowserIE:
                case AppType.AppTypeBrowserChrome:
                case AppType.AppTypeBrowserFirefox:
                case AppType.AppTypeBLP:
                    ++webPages;
                    break;
                case AppType.AppTypeUntrustedDoc:
                    ++docs;
                    break;
                case AppType.AppTypeUntrustedPreview:
                    ++previews;
                    break;
                default:
                    break;
                }
            }

            // TotalPagesEmulated includes page count of all docs opened. 
            long totalPagesEmulated = webPages + docs + previews;
            long cumulativeDocs = appstats.MicroVMStatistics.DocsOpened; // This value is the number of docs which have been opened. It can be smaller than the number of pages.
            long cumulativeWebPages = appstats.MicroVMStatistics.PagesOpened; // Container pages requires its own counter

            // The first four values come from currently counted VMs, and the last two are the
            // service's running totals.
            mInstance.SetDocumentCounters(docs, previews, webPages, totalPagesEmulated, cumulativeDocs, cumulativeWebPages);
        }

        // Updated in the one poll action
        protected virtual void UpdateManagementConfig()
        {
            // The server line is always refreshed, even when no policy has been pulled. The
            // connection status integer is cast straight to BMSConnectivityStatus.
            mInstance.ShowBMSServer(
                CppLibs.GetPropertyString("BMS.ServerUrl"),
                (BMSConnectivityStatus)CppLibs.GetBRMPropertyInteger("BMS.ConnectionStatus"),
                CppLibs.GetBRMPropertyString("BMS.LastGroupName")
            );    
            
            string policyURL = CppLibs.GetBRMPropertyString("BMS.LastPulledPolicyURL");
            // With no recorded policy URL, the console is told there is no policy, all details are
            // passed as null, and the remaining properties are not read.
            if (policyURL == "")
            {
                mInstance.ShowBMSPolicy(ConfigType.None, null, null, null, null);
                return;
            }

            string policyName = CppLibs.GetBRMPropertyString("BMS.LastPulledPolicyName");

            DateTime? lastPolicyChanged = null;
            long brmLastPolicyChangedTime = CppLibs.GetBRMPropertyInteger("BMS.LastPolicyChangedTime");
            if (brmLastPolicyChangedTime != 0) // 0 means never
            {
                lastPolicyChanged = Helpers.ParseBaseTime(brmLastPolicyChangedTime);
            }

            DateTime? lastStatusTime = null;
            DateTime? nextStatusTime = null;

            long brmLastStatusCallTime = CppLibs.GetBRMPropertyInteger("BMS.LastStatusCallTime"); 
            if (brmLastStatusCallTime != 0) // 0 means never
            {
                lastStatusTime = Helpers.ParseBaseTime(brmLastStatusCallTime);

                int brmStatusUpdateInterval = CppLibs.GetPropertyInteger("BMS.UpdateInterval");
                // Example: with an update interval of 3600 seconds, the next status time shown is
                // one hour after the last status call. Both times stay null when no status call
                // has happened.
                nextStatusTime = lastStatusTime.Value.AddSeconds(brmStatusUpdateInterval);
            }

            mInstance.ShowBMSPolicy(ConfigType.Remote, policyName, lastPolicyChanged, lastStatusTime, nextStatusTime);
        }

        protected virtual void UpdateSupport()
        {
            mInstance.RefreshLogLevel();
            mInstance.ShowOEMFingerprint(CppLibs.GetBRMPropertyString("BMS.OEMFingerprint"));
            mInstance.ShowAppPackInfo(Utils.GetAppPackSummary());
        }

        /// <summary>
        /// Templating states either start a paused template or offer to cancel the running one. The
        /// listed idle and blocked states start a new template when allowed. Any other state is
        /// logged and refused. A true result means work was queued, not that it succeeded.
        /// </summary>
        public virtual bool InitializationRequest(BrUserState state)
        {
            UserStateType st = state.DeviceState;
            switch(st)
            {
                case UserStateType.UserStateForegroundTemplating:
                case UserStateType.UserStateBackgroundTemplating:
                    {
                        // If the state is not a BrUserStateTemplating, the cast yields null and
                        // the cancel branch below runs.
                        BrUserStateTemplating templateState = state as BrUserStateTemplating;
                        if(templateState != null && templateState.IsPaused)
                        {
                            if(!CanTemplate)
                            {
                                // Button should be disabled.
                                mLog.Error("User unable to perform any template type, button should have been disabled. State: " + state);
                                return false;
                            }

                            return StartTemplate();
                        }
                        else
                        {
                            // Got here from standard "Template" btn - offer to cancel
                            if (Confirm(ValneMex.Properties.Resources.InitLabel_ConfirmCancel, ValneMex.Properties.Resources.GenericTitle, true))
                            {
                                mLog.Event_("Cancel initialization request");
                                // The cancel is sent off the UI thread, and a failure is shown in
                                // a message box from that thread, after this method has already
                                // returned true.
                                mThreads.SendToBackgroundThread(() =>
                                {
                                    if (!mDeviceService.BrCancelTemplate(Properties.Resources.TemplateCancelReason))
                                    {
										ShowMessageBox(mInstance, Properties.Resources.InitCancelFailMsg, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.OK);
                                    }
                                }); 
                                return true;
                            }
                            return false;
                        }
                    }
                // All of these states share the same path: refuse when CanTemplate is false,
                // otherwise start a template.
                case UserStateType.UserStateStopped:
                case UserStateType.UserStateNoTemplate:
                case UserStateType.UserStateBlockedTransient:
                case UserStateType.UserStateUpdatePowerCycling:
                case UserStateType.UserStateBlockedPermanent:
                case UserStateType.UserStateRunning:
                case UserStateType.UserStateDisabled:
                    if(!CanTemplate)
                    {
                        // Button should be disabled.
                        mLog.Error("User unable to perform any template type, button should have been disabled. State: " + state);
                        return false;
                    }

                    return StartTemplate();
                default:
                    mLog.Error("InitializationRequest state is not valid for requesting or cancelling template: " + state);
                    return false;
            }
        }

        // Called by InitializationRequest()
        private bool StartTemplate()
        {
            mLog.Event_("System template initialization request");
            mThreads.SendToBackgroundThread(() =>
            {
                if (!mDeviceService.BrStartTemplateCreation(Properties.Resources.TemplateCreateReason))
                {
                    ShowMessageBox(mInstance, Properties.Resources.InitRequestFailMsg, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.OK);
                }
            });
            return true;
        }

        /// <summary>
        /// Uses OK and Cancel buttons. The restart is queued only after OK.
        /// </summary>
        public virtual bool RestartRequest()
        {
            if(Confirm(ValneMex.Properties.Resources.RestartConfirmMsg, ValneMex.Properties.Resources.GenericTitle))
            {
                mThreads.SendToBackgroundThread(mDeviceService.BrRestart);
                return true;
            }
            return false;
        }
        
        public virtual void StartRequest()
        {
            mThreads.SendToBackgroundThread(mDeviceService.BrStart);
        }

        /// <summary>
        /// Reads the allowed mode from configuration first. None refuses at once. Admins relaunches
        /// a non-admin console elevated with the enable argument and returns the relaunch result.
        /// Any other mode goes straight on to enabling or disabling.
        /// </summary>
        public virtual bool EnableDisableRequest(BrUserState state)
        { 
            // Get the level from config settings.
            EnableDisableMode m = (EnableDisableMode)CppLibs.GetPropertyInteger("vSentry.AllowDisableFromConsole");

            if (m == EnableDisableMode.None)
            {
                // If the console is launched by a non-admin user with 
                // elevated by an administrator, Utils.IsAdmin would return false.
                return false;
            }
            else if (m == EnableDisableMode.Admins)
            {
                if(!Utils.IsAdmin())
                {
                    return mInstance.RelaunchAsAdmin(App.kArgEnable);
                }
            }
            
            // Either a disabled device state or the state's disabled flag leads to enabling. The
            // native Chrome check runs on this thread before the enable is queued.
            if(state.DeviceState == UserStateType.UserStateDisabled || state.IsDisabled)
            {
                Utils.DoNativeChromeCheck();
                mThreads.SendToBackgroundThread(mDeviceService.BrEnable);
            }
            else
            {
                // A reason is required only from non-administrators. Closing the dialog or
                // cancelling it gives null or false, and the method returns false.
                DisableDialog d = new DisableDialog(requireReason:!Utils.IsAdmin());
                bool? dialogRes = d.ShowDialog();
                if(!dialogRes.HasValue || !dialogRes.Value)
                {
                    return false;
                }

                // The reason is copied into a local variable before queuing, so the background
                // action uses the text entered here.
                string reason = d.Reason;
                mThreads.SendToBackgroundThread(() => { mDeviceService.BrDisable(reason); });
            }

            return true;
        }

        /// <summary>
        /// A non-admin user gets an elevated relaunch with the options encoded in the argument. An
        /// admin sets both options system-wide, then activates and runs the product-active setup on
        /// a background thread.
        /// </summary>
        public virtual bool ActivateRequest(bool addToStartMenu, bool enableCloudUpload)
        {
            if(!Utils.IsAdmin())
            {
                string args = "activate";
                if (addToStartMenu)
                {
                    // Options are appended without separators. Example: both flags true give
                    // "activate-addToStartMenu-enableCloudUpload".
                    args += "-addToStartMenu";
                }
                if (enableCloudUpload)
                {
                    args += "-enableCloudUpload";
                }
                return mInstance.RelaunchAsAdmin(args);
            }

            // This is a system wide activation regardless of the security permissions of the end user launching this.
            CppLibs.SetProperty("UserInteraction.AllowSecureBrowserInStartMenu", addToStartMenu);
            CppLibs.SetProperty("CloudUploadEnabled", enableCloudUpload);

            mThreads.SendToBackgroundThread(() => 
            {
                // OnProductActive runs only after BrActivate returns on the same background
                // thread, so the security directory and system info come from the activated
                // product.
                mDeviceService.BrActivate();
                OnProductActive();
            });

            return true;
        }

        /// <summary>
        /// Virtual so subclasses can replace the activation check. Both the ready handler and the
        /// counter refresh rely on it.
        /// </summary>
        public virtual bool IsProductActivated()
        {
            return Utils.IsProductActivated();
        }

        public virtual void RequestRemoteManagementUpdate()
        {
            // The whole policy pull, including its progress updates, runs off the calling thread.
            mThreads.SendToBackgroundThread(RequestRemoteManagementUpdateThread);
        }
       
        /// <summary>
        /// Runs the remote-management tool and reads its JSON reply. Only the first output line is
        /// examined, by exact substring matches that include the space after each colon.
        /// </summary>
        private void RequestRemoteManagementUpdateThread()
        {
            mInstance.SetUpdatePolicyProgress(ProcessState.InProgress, Properties.Resources.PolicyUpdateProgressMsg);

            string brRemoteMgmtPath = Utils.InstallLaunchDir() + @"servers\BrRemoteManagement.exe";
            ProcessResult p = Utils.Call(brRemoteMgmtPath, "--update-status-and-policy --jsonpipe", false, false);

            // A nonzero exit code or empty output counts as failure without the output being
            // examined. The exit code is logged in hexadecimal.
            if (p.ExitCode == 0 && p.Output.Length != 0)
            {
                // Any one of the five error markers makes the result Failed, whatever the other
                // fields say.
                bool error = p.Output[0].Contains("\"error\": true");
                error |= p.Output[0].Contains("\"noservice\": true");
                error |= p.Output[0].Contains("\"callfailed\": true");
                error |= p.Output[0].Contains("\"timeout\": true");
                error |= p.Output[0].Contains("\"policyfailed\": true");
                if (error)
                {
                    mInstance.SetUpdatePolicyProgress(ProcessState.Failed, ValneMex.Properties.Resources.UpdatePolicyFailMsg);
                }
                else
                {
                    // Checked only after no error marker was found. A reply that did not pull a
                    // policy is reported as success with the no-update message.
                    bool noUpdate = p.Output[0].Contains("\"pulledpolicy\": false");
                    if (noUpdate)
                    {
                        mInstance.SetUpdatePolicyProgress(ProcessState.Succeeded, ValneMex.Properties.Resources.UpdatePolicyNoMsg);
                    }
                    else
                    {
                        // Example: a first line containing "\"pulledpolicy\": true" and
                        // "\"changedpolicy\": false" gives success with the same-policy message.
                        // If changedpolicy is anything else, the general success message is shown.
                        bool sameSignature = p.Output[0].Contains("\"changedpolicy\": false");
                        if (sameSignature)
                        {
                            mInstance.SetUpdatePolicyProgress(ProcessState.Succeeded, ValneMex.Properties.Resources.UpdatePolicySameMsg); // Local policy signature same as remote, overlay was not updated
                        }
                        else
                        {
                            mInstance.SetUpdatePolicyProgress(ProcessState.Succeeded, ValneMex.Properties.Resources.UpdatePolicySuccessMsg);
                        }
                    }
                }
            }
            else
            {
                mLog.Error("Failed calling BrRemoteManagement for policy import - exit code 0x" + p.ExitCode.ToString("X"));
                mInstance.SetUpdatePolicyProgress(ProcessState.Failed, ValneMex.Properties.Resources.UpdatePolicyFailMsg);
            }
        }

        public virtual void RescanMachineSpec()
        {
            // The rescan request and its log event both run on the background thread; the result
            // is not checked.
            mThreads.SendToBackgroundThread(() =>
            {
                mLog.Event_("Requesting machine spec rescan");
                mDeviceService.BrRescanMachineSpec();
            });
        }

        public void LaunchStatusMonitor()
        {
            // Spawns the status monitor without waiting for it. Only a false spawn result is
            // reported, in a message box.
            bool ok = Utils.SpawnLow(Utils.InstallLaunchDir() + @"servers\BellaLia.exe", "", true);
            if (!ok)
            {
                ShowMessageBox(mInstance, Properties.Resources.LaunchStatusMonitorFailMsg, ValneMex.Properties.Resources.GenericTitle);
            }
        }

        // If 'topic' is null or empty string then this will open default help topic
        public void LaunchHelpPage(string topic)
        {
            try
            {
                // Only valid for OEM builds
                if (!CppLibs.GetPropertyBoolean("IsOEMProduct"))
                {
                    return;
                }

                UriBuilder uri = new UriBuilder(@"https://help.example");
                // The path combines a fixed version folder with the resource-supplied help
                // language, and the topic becomes the URL fragment.
                uri.Path = @"v4.0.2/" + Properties.Resources.HelpFileLanguage + @"/help.html";
                uri.Fragment = topic;
                Utils.Call(uri.Uri.AbsoluteUri, "", true, true);
            }
            catch (Exception e)
            {
                // Any failure while building or opening the URL is logged with the topic, and
                // nothing is shown to the user.
                mLog.Error("Unexpected error opening help page (with topic '" + topic + "'): " + e);
            }
        }

        public void LaunchAboutPage()
        {
            // Opens a local HTML page from the install directory rather than a web address.
            Helpers.OpenFile(Utils.InstallLaunchDir() + @"servers\About\about.html");
        }

        public void LaunchPrivacyPolicy()
        {
            string link = @"http://privacy.example/privacy.html";
            // Opened through the same Utils.Call path that the help page uses.
            Utils.Call(link, "", true, true);
        }

        /// <summary>
        /// Reloads the security files and, unless the reload reports a change or force is set,
        /// stops there. Otherwise it recounts severities and redraws the console's counters and
        /// table.
        /// </summary>
        private void UpdateSecurity(bool force)
        {
            bool changed = false;

            try
            {
                // Reload receives the backing list by reference. If it throws, changed stays
                // false, so only a forced call still redraws.
                changed = SecurityFile.Reload(mSecurityThreatDir, ref mSecurityTableList);
            }
            catch(DirectoryNotFoundException)
            {
                // This happens when the security file directory does not exist.
                // Not considered an error condition.
            }
            catch(Exception e)
            {
                // None of the other expected exceptions, which include IO and Security exceptions.
                mLog.Error("Unexpected error when getting security table list: " + e);
            }

            // Poll-driven calls return here when nothing changed, so the console is redrawn only
            // when there is something new or a refresh is forced.
            if (!changed && !force)
            {
                return;
            }

            int infoCount = 0; // Blue, previously Green
            int lowCount = 0; // Green, previously Yellow
            int mediumCount = 0; // Yellow, previously Orange
            int highCount = 0; // Red
            // Each file counts toward at most one severity. Unknown severities are logged but left
            // out of the four counts.
            foreach (SecurityFile tu in this.SecurityTableList)
            {
                if (tu.SeverityDisplay == SecurityFile.kSeverityInfo)
                {
                    infoCount++;
                }
                else if (tu.SeverityDisplay == SecurityFile.kSeverityLow)
                {
                    lowCount++;
                }
                else if (tu.SeverityDisplay == SecurityFile.kSeverityMedium)
                {
                    mediumCount++;
                }
                else if (tu.SeverityDisplay == SecurityFile.kSeverityHigh)
                {
                    highCount++;
                }
                else
                {
                    mLog.Debug("Unknown security file severity: " + tu.SeverityDisplay);
                }
            }
            // The total is the full list count, so unknown-severity files are included. Example:
            // two info files, one high file and one unknown give 2, 0, 0, 1 and a total of 4.
            this.mInstance.SetThreatCounters(infoCount, lowCount, mediumCount, highCount, this.SecurityTableList.Count);
            this.mInstance.RefreshSecurityTable();
        }
    }
}
