/*
 * Shows the product's state through a Windows notification-area icon, using its image, tooltip,
 * balloons, context menu and popup dialogs. The constructor builds the icons and menu, then
 * creates a tray controller that calls back into ApplyState, HandleAction, ShowOnIntranet and
 * OnReady. All UI changes are sent through the shared Threads helper to the UI thread. The last
 * user state and health status are stored on each update and later read by the menu, the popups
 * and the reminders. The icon stays hidden, and balloons wait in a single pending slot, until
 * OnReady runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using ValneMex;
using Bralara;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.ComponentModel;
using System.Windows;

using QuaraTec.Properties;
using System.Diagnostics;
using QuaraTec.Test;

namespace QuaraTec
{
    /// <summary>
    /// Application context for the tray process and the ITray target the controller drives. Most
    /// public entry points can be called from non-UI threads, so each one marshals its work onto
    /// the UI thread before it touches the NotifyIcon or any dialog.
    /// </summary>
    public class TrayIcon : ApplicationContext, ITray
    {
        /// <summary>
        /// Used both as the balloon display time in seconds and as the seconds tolerance in
        /// CheckForRestart.
        /// </summary>
        private const int kBalloonDuration = 5;

        /// <summary>
        /// The single notification-area icon; its Icon, Text, balloon and ContextMenuStrip are all
        /// changed in place.
        /// </summary>
        NotifyIcon mIcon = new NotifyIcon();
        Log mLog;
        /// <summary>
        /// Start time of the running or disabled state last seen by CheckForRestart. A later start
        /// beyond the tolerance is treated as a restart.
        /// </summary>
        DateTime mLastObservedRunningStart = DateTime.MinValue;
        ITrayController mController;
        PopupDialog mPopupDialog;
        ActivateReminderDialog mActivateReminderDialog;
        DisabledReminderDialog mDisabledReminderDialog;

        /// <summary>
        /// Arguments for one balloon tip bundled as one object, so they can be queued or passed
        /// through the object-typed timer callback state.
        /// </summary>
        private class BalloonInfo
        {
            public string Text;
            public string Title;
            public int DurationSeconds;
            public ToolTipIcon Icon;
        }

        // Handle updates on separate thread
        private Threads mThreads = new Threads();

        // Icons
        private Icon mIconProtected;
        private Icon mIconUnprotected;
        private Icon mIconError;
        /// <summary>
        /// UAC shield bitmap shown on the enable/disable menu item when that action needs
        /// administrator rights.
        /// </summary>
        private Image mAdminShield;

        // device state
        private BrUserState mLastUserState;
        /// <summary>
        /// Health paired with mLastUserState. Both are set together in ApplyState, and readers only
        /// use them when neither is null.
        /// </summary>
        private BrHealthStatus mLastHealthStatus;

        // Context menu 
        private ToolStripItem[] mMenuItems;
        private ToolStripItem mStatusMenuItem;
        private ToolStripItem mStatusSeparator;
        private ToolStripItem mRestartMenuItem;
        private ToolStripItem mDisableMenuItem;
        private ToolStripItem mOpenSeparator;
        private ToolStripItem mOpenDCMenuItem;
        private ToolStripItem mOpenSMMenuItem;

        // Intranet
        private bool mReceivedIntranetInfo;
        /// <summary>
        /// One-shot timer for the delayed first intranet balloon. It is held in a field so the
        /// timer is not collected before it fires.
        /// </summary>
        private System.Threading.Timer mIntranetBalloonTimer;

        // Activation
        private System.Threading.Timer mActivationCheckTimer;
        /// <summary>
        /// Reminder objects that call back into the Show/Hide methods below when their dialogs
        /// should appear or close.
        /// </summary>
        private ActivateReminder mActivateReminder;

        // Disable-timer
        private DisabledReminder mDisabledReminder;

        // Manage balloon display delay
        private BalloonInfo mPendingBalloonInfo;

        /// <summary>
        /// Images are prepared before the menu because the disable item uses mAdminShield. The
        /// controller is created last, after the icons, menu, timers and reminders that its
        /// callbacks rely on.
        /// </summary>
        public TrayIcon(Log parentLog, bool testMode)
        {
            mLog = parentLog;

            PrepareImages();
            PrepareContextMenu();

            mIcon.BalloonTipClicked += balloon_Click;
            mIcon.Icon = mIconProtected;
            mIcon.Visible = false;  // only delegate should make visible

            // The helper receives the menu strip and the log. Every later InvokeOnUIThread call
            // goes through it.
            mThreads.Init(mIcon.ContextMenuStrip, mLog);

            // Created stopped (Infinite due time and period). ShowActivateReminder starts it and
            // HideActivateReminder stops it again.
            mActivationCheckTimer = new System.Threading.Timer(CheckActivation, null, Timeout.Infinite, Timeout.Infinite);
            
            mActivateReminder = new ActivateReminder(ShowActivateReminder, HideActivateReminder);

            mDisabledReminder = new DisabledReminder(ShowDisabledReminder, HideDisabledReminder);

            // testMode swaps in a TestTrayController; both are driven through the same
            // ITrayController calls.
            mController = testMode ? 
                new TestTrayController(this, mLog) 
                : new TrayController(this, mLog);
            mController.StartFetchingState(mThreads);
        }
        static UILevel GetUILevel()
        {
            // Converts the native effective UI level to the UILevel enum. Later comparisons such
            // as "<= NoDialogs" rely on that enum's ordering.
            return (UILevel)CppLibs.GetEffectiveUILevel();
        }

        static bool ShowTrayIcon()
        {
            return CppLibs.GetAllowSystemTrayIcon();
        }

        static bool AllowDesktopConsole()
        {
            return CppLibs.GetAllowConsole();
        }

        static bool AllowStatusMonitor()
        {
            return CppLibs.GetAllowStatusMonitor();
        }

        static bool ShowStatusMonitor()
        {
            return CppLibs.GetPropertyBoolean("UserInteraction.ShowStatusMonitor");
        }

        /// <summary>
        /// Stops the controller first so no more state arrives while the icons and menu items are
        /// being disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            mController.StopFetchingState();

            mIconError.Dispose();
            mIconUnprotected.Dispose();
            mIconProtected.Dispose();
            mIcon.Dispose();
            mAdminShield.Dispose();

            foreach (var item in mMenuItems)
            {
                item.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Called by the controller when it is ready. It is the only place that makes the icon
        /// visible, and it then flushes any balloon that was queued while the icon was hidden.
        /// </summary>
        public void OnReady()
        {
            mThreads.InvokeOnUIThread(() =>
            {
                // show tray icon
                if (ShowTrayIcon())
                {
                    mIcon.Visible = true;
                }
                else
                {
                    mLog.Info("Tray icon is hidden");
                }

                // display queued balloon
                if (mPendingBalloonInfo != null)
                {
                    // ShowBalloon finds the icon visible now and shows it straight away. If policy
                    // hid the icon, the balloon is queued again in the same slot.
                    ShowBalloon(mPendingBalloonInfo);
                    mPendingBalloonInfo = null;
                }
            });
        }

        /// <summary>
        /// Returns null when the named resource is missing, so a tray icon field can end up null.
        /// </summary>
        private Icon LoadTrayIcon(Assembly asm, string name)
        {
            Stream resStream = asm.GetManifestResourceStream(name);
            if (resStream != null)
            {
                // Asks for the system small-icon size so the notification area gets the matching
                // frame of the .ico file.
                return new Icon(resStream, SystemInformation.SmallIconSize);
            }
            return null;
        }

        private void PrepareImages()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Manifest resource names are prefixed with the assembly name plus a dot. For example,
            // an assembly named QuaraTec gives "QuaraTec.TrayProtected.ico".
            string prefix = asm.GetName().Name + ".";

            mIconProtected = LoadTrayIcon(asm, prefix + "TrayProtected.ico");
            mIconUnprotected = LoadTrayIcon(asm, prefix + "TrayUnprotected.ico");
            mIconError = LoadTrayIcon(asm, prefix + "TrayError.ico");

            mAdminShield = Utils.LoadIconBitmap(Utils.IconType.UacShield, Utils.IconSize.SmallIcon);
        }

        /// <summary>
        /// Asks for confirmation in a WPF message box. Only an OK result goes on to ask the
        /// controller for a restart; Cancel does nothing.
        /// </summary>
        private void PromptForRestart()
        {
            System.Windows.MessageBoxResult res = System.Windows.MessageBox.Show(
                ValneMex.Properties.Resources.RestartConfirmMsg,
                ValneMex.Properties.Resources.GenericTitle,
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Exclamation);
            if (res == System.Windows.MessageBoxResult.OK)
            {
                mController.DoRestart();
            }
        }

        /// <summary>
        /// Builds all menu items once. Their text, enabled state and visibility are set later by
        /// UpdateContextMenu each time the menu opens.
        /// </summary>
        private void PrepareContextMenu()
        {
            if (mIcon.ContextMenuStrip == null)
            {
                mIcon.ContextMenuStrip = new ContextMenuStrip();
            }
            mIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            mIcon.MouseUp += Icon_MouseUp;

            mStatusMenuItem = new ToolStripMenuItem();
            // The first item is a disabled, read-only line that shows the current health text.
            mStatusMenuItem.Enabled = false;

            mStatusSeparator = new ToolStripSeparator();

            mRestartMenuItem = new ToolStripMenuItem(ValneMex.Properties.Resources.RestartVSentry);
            mRestartMenuItem.Click += (o, i) =>
            {
                PromptForRestart();
            };

            mDisableMenuItem = new ToolStripMenuItem(ValneMex.Properties.Resources.DisableVSentry);
            mDisableMenuItem.Image = mAdminShield;
            mDisableMenuItem.Click += (o, i) =>
            {
                mController.EnableDisable();
            };

            mOpenSeparator = new ToolStripSeparator();

            mOpenDCMenuItem = new ToolStripMenuItem(ValneMex.Properties.Resources.OpenDesktopConsole);
            mOpenDCMenuItem.Click += OpenDCMenuItem_Click;
            mOpenSMMenuItem = new ToolStripMenuItem(ValneMex.Properties.Resources.OpenStatusMonitor);
            mOpenSMMenuItem.Click += OpenSMMenuItem_Click;

            // The array order is the order shown in the menu. It is also the list Dispose walks.
            mMenuItems = new ToolStripItem[]
            {
                mStatusMenuItem,
                mStatusSeparator,
                mRestartMenuItem,
                mDisableMenuItem,
                mOpenSeparator,
                mOpenDCMenuItem,
                mOpenSMMenuItem,
            };
            mIcon.ContextMenuStrip.Items.AddRange(mMenuItems);
        }

        /// <summary>
        /// On a left click, calls NotifyIcon's non-public ShowContextMenu method through
        /// reflection, so a left click opens the same menu as a right click.
        /// </summary>
        private void Icon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(mIcon, null);
            }
        }

        /// <summary>
        /// Policy is checked again when the item is clicked, not only when the menu is built.
        /// </summary>
        private void OpenSMMenuItem_Click(object sender, EventArgs e)
        {
            if (AllowStatusMonitor())
            {
                mController.OpenStatusMonitor();
            }
        }

        /// <summary>
        /// Shared target for the menu item, balloon clicks and the activate reminder. It does
        /// nothing when policy forbids the desktop console.
        /// </summary>
        private void OpenDesktopConsole()
        {
            if (AllowDesktopConsole())
            {
                mController.OpenDesktopConsole();
            }
        }

        private void OpenDCMenuItem_Click(object sender, EventArgs e)
        {
            OpenDesktopConsole();
        }

        private void balloon_Click(object sender, EventArgs e)
        {
            OpenDesktopConsole();
        }

        public void ActivateReminderClicked()
        {
            OpenDesktopConsole();
        }

        /// <summary>
        /// The reminder button enables the product only if the last known state really is disabled.
        /// Otherwise, including before any state has arrived, it falls back to opening the console.
        /// </summary>
        public void DisabledReminderClicked(bool enableVSentry)
        {
            if (enableVSentry && (mLastUserState != null) && mLastUserState.IsDisabled)
            {
                mController.EnableDisable();
            } 
            else
            {
                OpenDesktopConsole();
            }
        }

        /// <summary>
        /// Rebuilds the menu just before it appears, so it reflects the latest state and policy
        /// values.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            UpdateContextMenu();
        }

        private void UpdateContextMenu()
        {
            // Disable mode comes from a native integer property. None hides the item, and Admins
            // adds the UAC shield.
            EnableDisableMode mode = (EnableDisableMode)CppLibs.GetPropertyInteger("vSentry.AllowDisableFromConsole");
            bool allowRestart = CppLibs.GetPropertyBoolean("UserInteraction.ShowRestartButton");

            if ((mLastUserState != null) && (mLastHealthStatus != null))
            {
                mStatusMenuItem.Text = mLastHealthStatus.ShortDisplayString;

                // Allows the toggle unless the product is disabled and health says that disabled
                // state is due to licensing. An unlicensed disabled product therefore shows a
                // greyed-out "Enable" item.
                bool allowDisableUnlicensed = !mLastUserState.IsDisabled || !mLastHealthStatus.IsDisabledUnlicensed;
                bool allowDisable = (mode == EnableDisableMode.Admins);

                // Enable/Disable
                mDisableMenuItem.Text = mLastUserState.IsDisabled ? ValneMex.Properties.Resources.EnableVSentry : ValneMex.Properties.Resources.DisableVSentry;
                mDisableMenuItem.Enabled = allowDisableUnlicensed;
                mDisableMenuItem.Image = (allowDisableUnlicensed && allowDisable) ? mAdminShield : null;
                // A stopped state turns the restart item into "Start". The item is disabled while
                // a reboot is pending.
                mRestartMenuItem.Text = mLastUserState is BrUserStateStopped ? ValneMex.Properties.Resources.StartVSentry : ValneMex.Properties.Resources.RestartVSentry;
                mRestartMenuItem.Enabled = !mLastUserState.NeedsReboot;
            }
            else
            {
                mLog.Warn("No state/health on context menu open");
                mStatusMenuItem.Text = ValneMex.Properties.Resources.WaitingForvSentry;
                mDisableMenuItem.Enabled = false;
                mDisableMenuItem.Image = null;
                mRestartMenuItem.Enabled = true;
                mRestartMenuItem.Text = ValneMex.Properties.Resources.RestartVSentry;
            }

            // Without activation, the console item becomes the activation entry. The status,
            // restart and disable items are hidden below.
            bool isActivated = Utils.IsProductActivated();
            if (isActivated)
            {
                mOpenDCMenuItem.Text = ValneMex.Properties.Resources.OpenDesktopConsole;
            }
            else
            {
                mOpenDCMenuItem.Text = ValneMex.Properties.Resources.ActivateVSentry;
            }

            bool allowDesktopConsole = AllowDesktopConsole();
            bool allowStatusMonitor = AllowStatusMonitor() && ShowStatusMonitor() && isActivated;

            // Toggle visibility by role
            mStatusMenuItem.Available = isActivated;
            mRestartMenuItem.Available = allowRestart && isActivated;
            mDisableMenuItem.Available = (mode != EnableDisableMode.None) && isActivated;
            // A separator is shown only when it has items on both sides. For example, status
            // visible, restart hidden and disable visible shows the first separator. If both the
            // console and monitor items are hidden, the second separator is hidden.
            mStatusSeparator.Available = ((mStatusMenuItem.Available &&
                (mRestartMenuItem.Available || mDisableMenuItem.Available)));
            mOpenDCMenuItem.Available = allowDesktopConsole;
            mOpenSMMenuItem.Available = allowStatusMonitor;
            mOpenSeparator.Available = ((mStatusMenuItem.Available || mRestartMenuItem.Available || mDisableMenuItem.Available)
                && (mOpenDCMenuItem.Available || mOpenSMMenuItem.Available));
        }

        /// <summary>
        /// Turns a management action into a TrayAction, then decides on the UI thread whether to
        /// show a popup, a balloon or nothing. A null action, or a known action whose condition
        /// fails, leaves trayAction null, and that closes any popup that is showing. Unknown action
        /// types return before anything is queued, so the current popup is left as it is.
        /// </summary>
        public void HandleAction(BrManagementAgentAction action)
        {
            TrayAction trayAction = null;

            if (action != null)
            {
                switch (action.Action)
                {
                    case ManageabilityLib.ManagementAgentActionType.MgmtActionInitFailed:
                        // An init-failure popup appears only when no state is known yet or the
                        // current user is not yet initialized.
                        if ((mLastUserState == null) || !mLastUserState.CurrentUserInitialized)
                        {
                            trayAction = new TrayAction(action)
                            {
                                Confirm = OnPopupConfirmed,
                                Cancel = null,
                                Caption = QuaraTec.Properties.Resources.DialogInitFailedHeader,
                                Text = QuaraTec.Properties.Resources.DialogInitFailedDesc,
                            };
                        }
                        break;
                    case ManageabilityLib.ManagementAgentActionType.MgmtActionLicenseExpired:
                        // An immediate expiry only informs the user. Otherwise confirming the
                        // dialog calls the controller's disable handler.
                        if (action.LicenseExpiredImmediately)
                        {
                            trayAction = new TrayAction(action)
                            {
                                Confirm = OnPopupConfirmed,
                                Cancel = null,
                                Caption = QuaraTec.Properties.Resources.DialogLicenseExpiredHeader,
                                Text = QuaraTec.Properties.Resources.DialogLicenseExpiredDesc,
                            };
                        }
                        else
                        {
                            trayAction = new TrayAction(action)
                            {
                                Confirm = mController.MgmtActionUserDisableVSentry,
                                Cancel = null,
                                Caption = QuaraTec.Properties.Resources.DialogLicenseExpiredHeader,
                                Text = QuaraTec.Properties.Resources.DialogLicenseExpiredWillDisableDesc,
                            };
                        }
                        break;
                    case ManageabilityLib.ManagementAgentActionType.MgmtActionLicenseExpiring:
                        trayAction = new TrayAction(action)
                        {
                            Confirm = mController.MgmtActionLicenseExpiring,
                            Cancel = null,
                            Caption = QuaraTec.Properties.Resources.DialogLicenseExpiringHeader,
                        };
                        // Picks the wording by days left. 0 and 1 use fixed strings; for example,
                        // 7 is formatted into DialogLicenseExpiringDesc_Fmt.
                        if (action.LicenseExpiringDaysLeft == 0)
                        {
                            trayAction.Text = QuaraTec.Properties.Resources.DialogLicenseExpiringDesc_0day;
                        }
                        else if (action.LicenseExpiringDaysLeft == 1)
                        {
                            trayAction.Text = QuaraTec.Properties.Resources.DialogLicenseExpiringDesc_1day;
                        }
                        else
                        {
                            trayAction.Text = String.Format(QuaraTec.Properties.Resources.DialogLicenseExpiringDesc_Fmt, action.LicenseExpiringDaysLeft);
                        }
                        break;
                    case ManageabilityLib.ManagementAgentActionType.MgmtActionTmplCreateBlocked:
                        {
                            string defHeader = QuaraTec.Properties.Resources.DialogInitBlockedHeader;
                            string descFmt = QuaraTec.Properties.Resources.DialogInitBlockedDesc_Fmt;

                            // An already initialized user gets the re-initialization header and
                            // format instead.
                            if ((mLastUserState != null) && mLastUserState.CurrentUserInitialized)
                            {
                                defHeader = QuaraTec.Properties.Resources.DialogReInitBlockedHeader;
                                descFmt = QuaraTec.Properties.Resources.DialogReInitBlockedDesc_Fmt;
                            }

                            string text = QuaraTec.Properties.Resources.OpenDesktopConsoleForDetails;
                            // Only the first reason is shown, and permanent reasons take priority
                            // over transient ones. With no reasons at all, the text stays as the
                            // generic "open the console for details" string.
                            if (action.TemplateBlockedPermanentReasons.Count > 0)
                            {
                                ManageabilityLib.BlockedPermanentFlags reason = action.TemplateBlockedPermanentReasons[0];
                                text = String.Format(descFmt, BlockedFlags.GetBlockedPermanentDetailString(reason));
                            }
                            else if (action.TemplateBlockedTransientReasons.Count > 0)
                            {
                                ManageabilityLib.BlockedTransientFlags reason = action.TemplateBlockedTransientReasons[0];
                                text = String.Format(descFmt, BlockedFlags.GetBlockedTransientDetailString(reason));
                            }
                            trayAction = new TrayAction(action)
                            {
                                Confirm = OnPopupConfirmed,
                                Cancel = null,
                                Caption = defHeader,
                                Text = text,
                            };
                        }
                        break;
                    default:
                        return;
                }
            }

            // The closure captures trayAction, which is built on the calling thread and used only
            // on the UI thread.
            mThreads.InvokeOnUIThread(() =>
            {
                if (trayAction == null)
                {
                    // Dismiss existing matching action
                    HidePopup();
                }
                else if (Utils.IsProductActivated())
                {
                    if (ShouldShowPopup(trayAction))
                    {
                        // If the same action is already showing, it is left alone. A different
                        // open popup is closed and replaced, so at most one popup exists at a
                        // time.
                        if (ShowingPopup())
                        {
                            if (mPopupDialog.IsShowing(trayAction))
                            {
                                return;
                            }
                            HidePopup();
                        }

                        mLog.Event_(string.Format("Showing dialog for trayAction: {0} - {1}", trayAction.Caption, trayAction.Text));
                        mPopupDialog = new PopupDialog(trayAction);
                        mPopupDialog.Popup();
                    }
                    else if (ShouldShowBalloon(trayAction))
                    {
                        ShowBalloon(ValneMex.Properties.Resources.GenericTitle, trayAction.Caption, kBalloonDuration, ToolTipIcon.None);
                    }
                }
            });
        }
        private void OnPopupConfirmed()
        {
            mLog.Debug("User confirmed dialog");
        }
        /// <summary>
        /// Reads the popup field on the UI thread and waits for the answer. A popup that is closing
        /// counts as not showing.
        /// </summary>
        public bool ShowingPopup()
        {
            return mThreads.SyncInvokeOnUIThread(() =>
            {
                if ((mPopupDialog == null) || mPopupDialog.PopupClosing)
                {
                    return false;
                }
                return true;
            });
        }

        private void HidePopup()
        {
            if (mPopupDialog != null)
            {
                mPopupDialog.Close();
            }
            mPopupDialog = null;
        }

        /// <summary>
        /// Maps the UI level to the lowest importance that gets a popup. For example, MajorDialogs
        /// shows Critical and Major actions but not Minor ones. MinorDialogs and any unlisted level
        /// show everything.
        /// </summary>
        private bool ShouldShowPopup(TrayAction action)
        {
            BrManagementAgentAction.Importance importance = action.GetImportance();
            switch (GetUILevel())
            {
                case UILevel.NoDialogs:
                    return false;
                case UILevel.CriticalDialogs:
                    return importance == BrManagementAgentAction.Importance.Critical;
                case UILevel.MajorDialogs:
                    return ((importance == BrManagementAgentAction.Importance.Critical)
                        || (importance == BrManagementAgentAction.Importance.Major));
                case UILevel.MinorDialogs:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Balloons are suppressed only at NoDialogs; every other level allows them.
        /// </summary>
        private bool ShouldShowBalloon(TrayAction action)
        {
            switch (GetUILevel())
            {
                case UILevel.NoDialogs:
                    return false;
                case UILevel.CriticalDialogs:
                case UILevel.MinorDialogs:
                case UILevel.MajorDialogs:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Null state or health is ignored, and the stored state is left unchanged. Otherwise the
        /// previous state is kept in lastState, so the rest of the method can compare it with the
        /// new one to decide on balloons, restart detection and disabled-reminder changes.
        /// </summary>
        public void ApplyState(BrUserState state, BrHealthStatus health)
        {
            mThreads.InvokeOnUIThread(() =>
            {
                if ((state == null) || (health == null))
                {
                    return;
                }

                BrUserState lastState = mLastUserState;
                mLastUserState = state;
                mLastHealthStatus = health;

                lock (this)
                {
                    bool truncatedPopup = false;
                    string trayText = state.ShortString;

                    switch (state.TrayUIState)
                    {
                        case TrayStateType.ActionRequired:
                            // For action-required states, the console hint is added to the tooltip
                            // only when the result fits in 63 characters. Otherwise the short text
                            // is kept and the case is marked as truncated for logging.
                            if (AllowDesktopConsole())
                            {
                                // Adds a full stop only if ShortString does not already end with
                                // one, then a space and the console hint.
                                string longText = String.Format("{0}{1} {2}",
                                    state.ShortString,
                                    (state.ShortString.EndsWith(ValneMex.Properties.Resources.FullStop)) ? "" : ValneMex.Properties.Resources.FullStop,
                                    Resources.OpenDesktopConsoleForDetails);
                                if (longText.Length <= 63)
                                {
                                    trayText = longText;
                                }
                                else
                                {
                                    truncatedPopup = true;
                                }
                            }
                            break;
                        case TrayStateType.Running:
                            trayText = health.DetailDisplayString;
                            // Only running states are checked for a restart, by comparing start
                            // times.
                            CheckForRestart(lastState, state);
                            break;
                        case TrayStateType.SystemConfiguring:
                        default:
                            break;
                    }

                    // Picks the icon in priority order: error health first, then all-safe, then
                    // unprotected. The event is logged only when the icon actually changes.
                    if (health.Health == BrHealth.Error)
                    {
                        if (mIcon.Icon != mIconError)
                        {
                            mLog.Event_("Showing error icon");
                        }
                        mIcon.Icon = mIconError;
                    }
                    else if (state.AllSafe)
                    {
                        if (mIcon.Icon != mIconProtected)
                        {
                            mLog.Event_("Showing protected icon");
                        }
                        mIcon.Icon = mIconProtected;
                    }
                    else
                    {
                        if (mIcon.Icon != mIconUnprotected)
                        {
                            mLog.Event_("Showing unprotected icon");
                        }
                        mIcon.Icon = mIconUnprotected;
                    }

                    // A balloon is shown on the first state and on each change of tray UI state,
                    // not on every update.
                    if ((lastState == null) || (lastState.TrayUIState != state.TrayUIState))
                    {
                        ShowBalloon(ValneMex.Properties.Resources.GenericTitle, trayText, kBalloonDuration, ToolTipIcon.None);
                    }

                    // Starts the disabled reminder when the first state is already disabled or a
                    // state becomes disabled, and stops it when the disabled state ends.
                    if (lastState == null)
                    {
                        if (state.IsDisabled)
                        {
                            mDisabledReminder.Start();
                        }
                    }
                    else if (lastState.IsDisabled && !state.IsDisabled)
                    {
                        mDisabledReminder.Stop();
                    }
                    else if (!lastState.IsDisabled && state.IsDisabled)
                    {
                        mDisabledReminder.Start();
                    }

                    // Truncate shortens trayText in place and reports through its result whether
                    // it did. mLoggingLongTooltip makes only the first of a run of truncated
                    // tooltips log a warning; the next untruncated tooltip re-arms the warning.
                    bool longTooltip = Helpers.Truncate(ref trayText, 63) || truncatedPopup;
                    if (longTooltip)
                    {
                        if (mLoggingLongTooltip)
                        {
                            mLog.Warn("Tooltip truncated: " + trayText);
                            mLoggingLongTooltip = false;
                        }
                    }
                    else
                    {
                        mLoggingLongTooltip = true;
                    }

                    // Before activation, the tooltip always shows the window title instead of
                    // state details.
                    if (!Utils.IsProductActivated())
                    {
                        trayText = Resources.WindowTitle;
                    }

                    mIcon.Text = trayText;
                }
            });
        }
        private bool mLoggingLongTooltip = true;
        /// <summary>
        /// Detects a restart within the same device state by comparing start times. The first
        /// state, or a change of DeviceState, only records the start time. A later start time that
        /// differs by more than kBalloonDuration seconds shows a running or disabled balloon and
        /// records the new time. States that are neither running nor disabled are ignored.
        /// </summary>
        private void CheckForRestart(BrUserState lastState, BrUserState newState)
        {
            if (newState == null)
            {
                return;
            }

            DateTime stateStart;
            BrUserStateRunning runningState = newState as BrUserStateRunning;
            BrUserStateDisabled disabledState = newState as BrUserStateDisabled;

            if (runningState != null)
            {
                stateStart = runningState.StartDateTime;
            }
            else if (disabledState != null)
            {
                stateStart = disabledState.StartDateTime;
            }
            else
            {
                return;
            }

            if ((lastState == null) || (lastState.DeviceState != newState.DeviceState))
            {
                // first valid time
                mLastObservedRunningStart = stateStart;
                return;
            }

            if (!EqualWithinTolerance(mLastObservedRunningStart, stateStart, kBalloonDuration))
            {
                string text = (disabledState != null) ? Resources.vSentryDisabled : Resources.vSentryRunning;
                ShowBalloon(ValneMex.Properties.Resources.GenericTitle, text, kBalloonDuration, ToolTipIcon.None);
                mLastObservedRunningStart = stateStart;
            }
        }

        /// <summary>
        /// Subtracts ticks and divides by ticks per second using integer division, so fractions are
        /// dropped. For example, 5.9 s becomes 5, which is within a tolerance of 5, while 6.0 s
        /// becomes 6, which is not.
        /// </summary>
        private bool EqualWithinTolerance(DateTime t1, DateTime t2, int secondsTolerance)
        {
            return (Math.Abs(t1.Ticks - t2.Ticks) / TimeSpan.TicksPerSecond <= secondsTolerance);
        }

        private void ShowBalloon(string caption, string text, int seconds, ToolTipIcon icon)
        {
            BalloonInfo balloonInfo = new BalloonInfo()
            {
                DurationSeconds = seconds,
                Title = caption,
                Text = text,
                Icon = icon,
            };
            ShowBalloon(balloonInfo);
        }

        /// <summary>
        /// Takes an object so it can be used as the intranet timer's state callback. Balloons are
        /// dropped when the product is not activated, when dialogs are off, or when the title or
        /// text is empty. While the icon is hidden, the balloon is put in the single pending slot,
        /// replacing any earlier one, until OnReady shows it.
        /// </summary>
        private void ShowBalloon(object o)
        {
            if (!Utils.IsProductActivated())
            {
                return;
            }

            if (GetUILevel() <= UILevel.NoDialogs)
            {
                return;
            }

            if (!(o is BalloonInfo))
            {
                mLog.Error("ShowBalloon called with incorrect parameter type");
                return;
            }
            BalloonInfo balloonInfo = (BalloonInfo)o;

            if (string.IsNullOrEmpty(balloonInfo.Title) || string.IsNullOrEmpty(balloonInfo.Text))
            {
                mLog.Error("ShowBalloon called with null/empty title/text");
                return;
            }

            if (mIcon.Visible)
            {
                mLog.Event_(string.Format("Showing balloon: {0} - {1}", balloonInfo.Title, balloonInfo.Text));
                mIcon.BalloonTipTitle = balloonInfo.Title;
                mIcon.BalloonTipText = balloonInfo.Text;
                mIcon.BalloonTipIcon = balloonInfo.Icon;
                // ShowBalloonTip takes milliseconds, so 5 seconds becomes 5000.
                mIcon.ShowBalloonTip(balloonInfo.DurationSeconds * 1000);
            }
            else
            {
                // queue balloon
                mLog.Event_(string.Format("Pending balloon: {0} - {1}", balloonInfo.Title, balloonInfo.Text));
                mPendingBalloonInfo = balloonInfo;
            }
        }

        /// <summary>
        /// The indicator is allowed when the intranet setting is Enabled, or when it is Developer
        /// and a developer key is licensed. The first call only records that intranet info has
        /// arrived. It shows an "exiting intranet" balloon after a 5-second delay only if the
        /// indicator is allowed and the machine is off the intranet. Each later call shows an
        /// entering or exiting balloon at once.
        /// </summary>
        public void ShowOnIntranet(bool onIntranet)
        {
            ShowOnIntranetMode mode = (ShowOnIntranetMode)CppLibs.GetPropertyInteger("UserInteraction.ShowOnIntranet");
            bool developerKeyLicensed = CppLibs.GetLicenseInformation().DeveloperKeyLicensed;

            bool allowIndicator = (mode == ShowOnIntranetMode.Enabled)
                || (mode == ShowOnIntranetMode.Developer && developerKeyLicensed);

            if (!mReceivedIntranetInfo)
            {
                mReceivedIntranetInfo = true;
                if (!allowIndicator || onIntranet)
                {
                    return;
                }

                BalloonInfo balloonInfo = new BalloonInfo()
                {
                    DurationSeconds = kBalloonDuration,
                    Text = Resources.ExitingIntranet,
                    Title = ValneMex.Properties.Resources.GenericTitle,
                    Icon = ToolTipIcon.None,
                };

                int kShowSafebrowserIndicatorDelayMilliseconds = 5000;
                // The timer fires once on a thread-pool thread, so the balloon is sent back to the
                // UI thread. The BalloonInfo travels as the timer state.
                mIntranetBalloonTimer = new System.Threading.Timer(o => mThreads.InvokeOnUIThread(() => ShowBalloon(o)), balloonInfo, kShowSafebrowserIndicatorDelayMilliseconds, Timeout.Infinite);
            }
            else
            {
                if (allowIndicator)
                {
                    mThreads.InvokeOnUIThread(() => ShowBalloon(
                        ValneMex.Properties.Resources.GenericTitle,
                        onIntranet ? Resources.EnteringIntranet : Resources.ExitingIntranet,
                        kBalloonDuration,
                        ToolTipIcon.None));
                }
            }
        }

        /// <summary>
        /// Activation-check timer callback. Once the product is activated, it closes the reminder
        /// and passes on the stored "don't remind again" setting.
        /// </summary>
        public void CheckActivation(object o)
        {
            if (Utils.IsProductActivated())
            {
                bool dontRemindAgain = CppLibs.GetPropertyBoolean("UserInteraction.ActivateDontRemindAgain");
                HideActivateReminder(dontRemindAgain);
            }
        }

        /// <summary>
        /// Opens at most one activate-reminder dialog. The 10-second activation check is started or
        /// restarted even when a dialog is already open, so activation done elsewhere closes the
        /// reminder automatically.
        /// </summary>
        private void ShowActivateReminder()
        {
            mThreads.InvokeOnUIThread(() =>
            {
                if (GetUILevel() <= UILevel.NoDialogs)
                {
                    return;
                }

                if (mActivateReminderDialog == null)
                {
                    mLog.Event_("Showing activate reminder");
                    mActivateReminderDialog = new ActivateReminderDialog(ActivateReminderClicked, HideActivateReminder);
                    mActivateReminderDialog.Popup();
                }
                else
                {
                    mLog.Event_("Previous activate reminder has not been closed");
                }

                // Start activation check timer.
                mActivationCheckTimer.Change(10000, 10000);
            });
        }

        /// <summary>
        /// Reminder state is updated on the caller's thread. Closing the dialog and stopping the
        /// timer happen on the UI thread.
        /// </summary>
        private void HideActivateReminder(bool dontRemindAgain)
        {
            mActivateReminder.UpdateState(dontRemindAgain);
            mThreads.InvokeOnUIThread(() =>
            {
                if (mActivateReminderDialog != null)
                {
                    mActivateReminderDialog.ClosePopup();
                }
                mActivateReminderDialog = null;

                // stop activation check timer
                mActivationCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
            });
        }

        /// <summary>
        /// Same guards as balloons: activation, then UI level. The unlicensed flag passed to the
        /// dialog is false when no health status has arrived yet.
        /// </summary>
        private void ShowDisabledReminder()
        {
            mThreads.InvokeOnUIThread(() =>
            {
                if (!Utils.IsProductActivated())
                {
                    return;
                }

                if (GetUILevel() <= UILevel.NoDialogs)
                {
                    return;
                }

                if (mDisabledReminderDialog == null)
                {
                    bool isUnlicensed = (mLastHealthStatus != null) && mLastHealthStatus.IsDisabledUnlicensed;
                    mLog.Event_(string.Format("Showing disabled reminder - unlicensed = {0}", isUnlicensed));
                    mDisabledReminderDialog = new DisabledReminderDialog(DisabledReminderClicked, isUnlicensed);
                    mDisabledReminderDialog.Popup();
                }
                else
                {
                    mLog.Event_("Previous disabled reminder has not been closed");
                }
            });
        }

        private void HideDisabledReminder()
        {
            mThreads.InvokeOnUIThread(() =>
            {
                if (mDisabledReminderDialog != null)
                {
                    mDisabledReminderDialog.ClosePopup();
                }
                mDisabledReminderDialog = null;
            });
        }

        /// <summary>
        /// Bottom-right corner of the primary screen's working area, which leaves out the taskbar,
        /// as a WPF point.
        /// </summary>
        public static System.Windows.Point GetPrimaryScreenBottomRight()
        {
            System.Drawing.Rectangle rect = Screen.PrimaryScreen.WorkingArea;
            return new System.Windows.Point(rect.Right, rect.Bottom);
        }

        /// <summary>
        /// Finds the largest right and bottom edges across all screens' full bounds, starting from
        /// 0. The result is a point at the far corner of the whole desktop.
        /// </summary>
        public static System.Windows.Point GetOffscreenBottomRight()
        {
            double maxRight = 0;
            double maxBottom = 0;
            foreach (var screen in Screen.AllScreens)
            {
                System.Drawing.Rectangle bounds = screen.Bounds;
                if (maxRight < bounds.Right)
                {
                    maxRight = bounds.Right;
                }
                if (maxBottom < bounds.Bottom)
                {
                    maxBottom = bounds.Bottom;
                }
            }
            return new System.Windows.Point(maxRight, maxBottom);
        }
    }
}
