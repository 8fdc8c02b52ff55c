/*
 * Connects the device service state machine to the tray UI behind ITray. StartFetchingState must
 * run first: it stores the thread helper and creates the polling DeviceServiceSM whose events
 * drive the rest. State changes are cached and forwarded, action lists are reduced to a single
 * action for the UI, polls trigger the intranet check, and readiness is reported. User commands
 * such as restart, enable/disable and license acknowledgements are posted to the background
 * thread. AdminEnable and AdminDisable are static so the elevated process started from
 * Program.Main can call them without a tray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using Bralara;
using System.Windows.Controls.Primitives;
using System.Reflection;
using System.Security.Principal;
using ValneMex;
using ValneMex.Controls;
using ManageabilityLib;
using ValneMex.Properties;

namespace QuaraTec
{
    public class TrayController : ITrayController
    {
        public TrayController(ITray instance, Bralara.Log log)
        {
            mInstance = instance;
            mLog = new Bralara.Log("TrayController", log);
        }

        public void OpenStatusMonitor()
        {
            String home_path = Utils.InstallLaunchDir();
            Utils.Spawn(home_path + "servers\\BellaLia.exe", "", true);
        }

        public void OpenDesktopConsole()
        {
            String home_path = Utils.InstallLaunchDir();
            Utils.Spawn(home_path + "servers\\ElbeNix.exe", "", true);
        }

        public void StartFetchingState(Threads threads)
        {
            mThreads = threads;
            StartDeviceService();
        }

        protected virtual void StartDeviceService()
        {
            // This instance runs with its poll thread enabled, unlike the one-shot instances built
            // in AdminEnable and AdminDisable.
            mDeviceService = new DeviceServiceSM(DeviceServiceSM.PollThread.Enabled);
            mDeviceService.OnStateChanged += DeviceServiceStateChanged;
            mDeviceService.OnActionsChanged += DeviceServiceActionsChanged;
            mDeviceService.OnServiceReady += mDeviceService_OnServiceReady;
            mDeviceService.OnPoll += mDeviceService_OnPoll;
            mDeviceService.BeginFetch();
        }

        public void StopFetchingState()
        {
            // stop vSentry state fetching
            mDeviceService.StopAll();
            mDeviceService.OnStateChanged -= DeviceServiceStateChanged;
            mDeviceService.OnActionsChanged -= DeviceServiceActionsChanged;
        }

        protected void mDeviceService_OnPoll(object sender, EventArgs e)
        {
            CheckForIntranet();
        }

        protected void mDeviceService_OnServiceReady(object sender, EventArgs e)
        {
            mInstance.OnReady();
        }

        protected void DeviceServiceStateChanged(object sender, DeviceServiceSM.StateChangedArgs e)
        {
            // Cached so EnableDisable can decide between enabling and disabling; it stays null
            // until the first state event.
            mLastState = e.State;
            mInstance.ApplyState(e.State, e.Health);
        }

        protected void DeviceServiceActionsChanged(object sender, DeviceServiceSM.ActionsChangedArgs e)
        {
            mCurrentActions = e.CurrentActions;
            HandleCurrentActions();
        }

        protected void HandleCurrentActions()
        {
            BrManagementAgentAction currentAction = null;

            if (mCurrentActions != null)
            {
                foreach (BrManagementAgentAction action in mCurrentActions)
                {
                    // Keeps the highest priority action; when priorities are equal, the earlier
                    // action in the list wins.
                    if (currentAction == null || action.GetPriority() > currentAction.GetPriority())
                    {
                        currentAction = action;
                    }
                }
            }

            if (mInstance.ShowingPopup() && currentAction == null)
            {
                mLog.Info("Dialog is being auto closed as no mgmt actions are present.");
            }

            // While a dialog is open for the current action and that action is still in the list,
            // a different, higher priority action waits. For example, with A (priority 2) shown
            // and B (priority 5) arriving, B is picked only after A leaves the list or its dialog
            // is no longer showing.
            if (currentAction != null && mCurrentAction != null &&
                mInstance.ShowingPopup() &&
                currentAction.Action != mCurrentAction.Action &&
                mCurrentActions.Exists(mCurrentAction.Matches))
            {
                mLog.Info($"Higher priority action {currentAction.Action} is queued behind {mCurrentAction.Action} as it still has a dialog open");
                return;
            }

            // When the chosen action matches the one already handed to the UI, HandleAction is not
            // called again.
            if (currentAction != null && mCurrentAction != null && mCurrentAction.Matches( currentAction)) return;

            mCurrentAction = currentAction;
            // A null action is passed on as well, which happens when the list is empty or null.
            mInstance.HandleAction(currentAction);
        }

        public virtual void DoRestart()
        {
            mLog.Event_("User requested restart of vSentry");
            // Runs BrRestart through the thread helper, which requires StartFetchingState to have
            // run first.
            mThreads.SendToBackgroundThread(mDeviceService.BrRestart);
        }

        public static void AdminEnable(Bralara.Log log)
        {
            // A separate instance without a poll thread. Fetch must succeed before a command is
            // sent; otherwise the failure is logged and nothing else happens.
            DeviceServiceSM deviceService = new DeviceServiceSM(DeviceServiceSM.PollThread.Disabled);
            if (!deviceService.Fetch())
            {
                log.Error("Failed to fetch service before BrEnable"); return;
            }
            Utils.DoNativeChromeCheck();
            log.Event_("Calling BrEnable");
            deviceService.BrEnable();
        }

        public static void AdminDisable(Bralara.Log log, string reason)
        {
            DeviceServiceSM deviceService = new DeviceServiceSM(DeviceServiceSM.PollThread.Disabled);
            if (!deviceService.Fetch())
            {
                log.Error("Failed to fetch service before BrDisable"); return;
            }
            log.Event_("Calling BrDisable");
            deviceService.BrDisable(reason);
        }

        public virtual void EnableDisable()
        {
            mLog.Event_("User requested enable/disable");

            if (mLastState == null)
            {
                mLog.Error("Cannot enable/disable as state is unknown");
                return;
            }

            // The property's integer is read as an EnableDisableMode: None refuses, Admins
            // requires elevation, and any other value lets the user act without it.
            EnableDisableMode enableDisableMode = (EnableDisableMode)CppLibs.GetPropertyInteger("vSentry.AllowDisableFromConsole");
            if (enableDisableMode == EnableDisableMode.None)
            {
                mLog.Error("Configuration does not allow user to enable/disable");
                return;
            }

            bool requireAdmin = enableDisableMode == EnableDisableMode.Admins;
            // Without admin rights and with UAC off, the runas launch below cannot elevate, so the
            // user is shown an error instead.
            if (requireAdmin && !Utils.IsAdmin() && !Utils.IsUacEnabled())
            {
                mLog.Warn("Unable to enable/disable - not admin user and UAC is disabled");
                System.Windows.MessageBox.Show(Resources.UacRequiredMsg, Resources.GenericTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // Toggles the state: a disabled state leads to enable, anything else leads to disable,
            // which first needs a reason from the dialog.
            bool enable = mLastState.IsDisabled;
            string disableReason = "";
            if (!enable)
            {
                DisableDialog dialog = new DisableDialog(!requireAdmin);
                if (dialog.ShowDialog() != true)
                {
                    mLog.Event_("User cancelled disable request"); return;
                }
                disableReason = dialog.Reason;
            }

            mLog.Debug($"Starting {(enable ? "enable" : "disable" )} request");

            mThreads.SendToBackgroundThread(() =>
            {
                // In admin mode, the executable re-launches itself elevated with the command line
                // built by Program, and Main carries out the command in that new process. This
                // path is taken even when the current user is already an admin.
                if (requireAdmin)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            UseShellExecute = true,
                            Verb = "runas",
                            FileName = Assembly.GetExecutingAssembly().Location,
                            Arguments = enable ? Program.GetEnableArgs() : Program.GetDisableArgs(disableReason),
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = true
                        });
                    }
                    catch (Exception e) { mLog.Error($"{(enable ? "enable" : "disable")} request failed: {e}"); }
                }
                else
                {
                    // Without the admin requirement, the command runs in this process on the
                    // background thread, using this controller's log.
                    if (enable)
                    {
                        AdminEnable(mLog);
                    }
                    else
                    {
                        AdminDisable(mLog, disableReason);
                    }
                }
            });
        }

        public virtual void MgmtActionUserDisableVSentry()
        {
            mLog.Event_("User dismissed license expiry dialog, telling DeviceService");

            mThreads.SendToBackgroundThread(() =>
            {
                // Reports result 0 for the license-expired action type from the background thread.
                mDeviceService.BrSetActionResult(ManagementAgentActionType.MgmtActionLicenseExpired, 0u);
            });
        }

        public virtual void MgmtActionLicenseExpiring()
        {
            mLog.Event_("User dismissed license expiring dialog, telling DeviceService");

            mThreads.SendToBackgroundThread(() =>
            {
                mDeviceService.BrSetActionResult(ManagementAgentActionType.MgmtActionLicenseExpiring, 0u);
            });
        }

        private void CheckForIntranet()
        {
            // With detection off, nothing is read and the cached value is kept.
            if (!CppLibs.GetPropertyBoolean("Containment.EnableIntranetDetection"))
            {
                return;
            }

            bool onIntranet = CppLibs.GetPropertyBoolean("Containment.OnIntranet");
            // Notifies only on the first reading, while mOnIntranet is null, and on later changes;
            // for example, readings true, true, false notify twice.
            if (!mOnIntranet.HasValue || mOnIntranet.Value != onIntranet)
            {
                mInstance.ShowOnIntranet(onIntranet);
            }

            mOnIntranet = onIntranet;
        }

        private Log mLog;
        private Threads mThreads;
        private DeviceServiceSM mDeviceService;
        private BrUserState mLastState;
        private readonly ITray mInstance;
        private bool? mOnIntranet = null;

        protected List<BrManagementAgentAction> mCurrentActions;
        private BrManagementAgentAction mCurrentAction;
    }
}
