/*
 * Drives the desktop console from fixed lists of made-up states instead of fetched data, so a
 * tester can step through them. The constructor creates a TestStateMoverDialog with four step
 * callbacks and fills four lists: user state with health, management server, policy update and
 * license. Each list has a parallel list of summary strings and its own current index.
 * StartFetchingState shows the dialog and pushes the entry at each current index to the console.
 * Each later button press moves one index, and the matching update method redraws from it. The
 * request overrides do nothing beyond returning.
 */
using System;
using System.Collections.Generic;
using ManageabilityLib;
using Bralara;
using ValneMex;
using ElbeNix.Test;
using ElbeNix.Properties;

namespace ElbeNix
{
    /// <summary>
    /// Overrides the controller so that all shown state comes from in-memory lists. The
    /// IDesktopConsole it receives goes to the base constructor and is also kept in mInstance for
    /// direct display calls.
    /// </summary>
    class TestMainWindowController : MainWindowController
    {
        // test data and data display/selection
        internal class TestStateAndHealth
        {
            /// <summary>
            /// State and Health are always passed together to ShowUserState, so one entry sets both
            /// the displayed state and the displayed health.
            /// </summary>
            internal BrUserState State { get; set; }
            internal BrHealthStatus Health { get; set; }
            internal TestStateAndHealth(BrUserState state, BrHealthStatus health) { State = state; Health = health; }
        }

        /// <summary>
        /// Created once in the constructor. Its four callbacks point back to the ShowNext methods,
        /// and those methods write labels back into it, so the dialog and this controller call each
        /// other.
        /// </summary>
        private TestStateMoverDialog mDialog;
        /// <summary>
        /// This is the same console object that was given to the base constructor; every display
        /// call in this class goes through it.
        /// </summary>
        private readonly IDesktopConsole mInstance;

        /// <summary>
        /// mStates, mStateSummaries and mStateDescriptions are parallel lists that only AddState
        /// fills, so one index selects an entry in each. mStateIndex starts at 0, the first state
        /// added.
        /// </summary>
        private List<TestStateAndHealth> mStates = new List<TestStateAndHealth>();
        private int mStateIndex;
        private List<string> mStateDescriptions = new List<string>();
        private List<string> mStateSummaries = new List<string>();

        internal class TestBMSState
        {
            internal string ServerUrl { get; set; }
            internal BMSConnectivityStatus Status { get; set; }
            internal string Group { get; set; }
            internal ConfigType Type { get; set; }
            internal string PolicyName { get; set; }
            internal DateTime? LastPolicy { get; set; }
            internal DateTime? LastCheck { get; set; }
            internal DateTime? LastNextCheck { get; set; }
            /// <summary>
            /// All three timestamps are set to the local time at construction. So each entry shows
            /// the moment LoadBMSStates ran, not the moment the entry is displayed.
            /// </summary>
            internal TestBMSState(string serverUrl, BMSConnectivityStatus status, string groupName,
                ConfigType configType, string policyName)
            {
                ServerUrl = serverUrl;
                Status = status;
                Group = groupName;
                Type = configType;
                PolicyName = policyName;
                LastPolicy = DateTime.Now;
                LastCheck = DateTime.Now;
                LastNextCheck = DateTime.Now;
            }
        }
        /// <summary>
        /// This list runs parallel to mBMSStateSummaries; both are filled only by AddBMSState, so
        /// they always have the same length.
        /// </summary>
        private List<TestBMSState> mBMSStates = new List<TestBMSState>();
        private int mBMSStateIndex;
        private List<string> mBMSStateSummaries = new List<string>();

        /// <summary>
        /// ProcState and Message are handed unchanged to SetUpdatePolicyProgress when the entry is
        /// selected.
        /// </summary>
        internal class TestPolicyState
        {
            internal ProcessState ProcState { get; set; }
            internal string Message { get; set; }
            internal TestPolicyState(ProcessState procState, string message)
            {
                ProcState = procState; Message = message;
            }
        }
        private List<TestPolicyState> mPolicyStates = new List<TestPolicyState>();
        private int mPolicyStateIndex;
        private List<string> mPolicyStateSummaries = new List<string>();

        /// <summary>
        /// UpdateLicenseState turns these fields into a LicenseInformation value. Expired also
        /// decides baseFeaturesLicensed and the key string there.
        /// </summary>
        internal class TestLicenseState
        {
            internal LicenseSku Sku { get; set; }
            internal bool Perpetual { get; set; }
            internal bool Expired { get; set; }
            internal int DaysLeft { get; set; }
            internal TestLicenseState(LicenseSku sku, bool perpetual, bool expired, int daysLeft)
            {
                Sku = sku; Perpetual = perpetual; Expired = expired; DaysLeft = daysLeft;
            }

        }
        private List<TestLicenseState> mLicenseStates = new List<TestLicenseState>();
        private int mLicenseStateIndex;
        private List<string> mLicenseStateSummaries = new List<string>();

        /// <summary>
        /// c is checked by Helpers.ThrowIfNullP before it is stored. All four lists are filled
        /// here, before StartFetchingState can index them. Each loader adds at least one fixed
        /// entry, so index 0 is valid before any step.
        /// </summary>
        public TestMainWindowController(IDesktopConsole c) : base(c)
        {
            Helpers.ThrowIfNullP(c);

            mInstance = c;

            // The dialog is only shown later, in StartFetchingState, so the lists loaded below are
            // complete before any callback can fire.
            mDialog = new TestStateMoverDialog(ShowNextState, ShowNextBMSState, ShowNextPolicyState, ShowNextLicenseState);

            LoadStates();
            LoadBMSStates();
            LoadPolicyStates();
            LoadLicenseStates();
        }

        // show and state management
        private void ShowNextState(TestStateMoverDialog.ChangeDirection direction)
        {
            // Forward and Backward wrap around the ends of the list. Any other direction, such as
            // None, leaves the index unchanged and only redisplays the current entry. Example with
            // 6 entries: Forward from index 5 goes to 0, and Backward from 0 goes to 5.
            switch(direction)
            {
                case TestStateMoverDialog.ChangeDirection.Forward:
                    if (mStateIndex == mStates.Count - 1) mStateIndex = 0;
                    else mStateIndex++;
                    break;
                case TestStateMoverDialog.ChangeDirection.Backward:
                    if (mStateIndex == 0) mStateIndex = mStates.Count - 1;
                    else mStateIndex--;
                    break;
            }

            TestStateAndHealth s = mStates[mStateIndex];
            mInstance.ShowUserState(s.State, s.Health);

            // The position is shown one-based: index 2 of 6 entries gives "3/6: " followed by that
            // entry's summary. The second label gets the ToString text that AddState captured.
            string summary = string.Format("{0}/{1}: {2}", mStateIndex + 1, mStateSummaries.Count, mStateSummaries[mStateIndex]);
            mDialog.SetStateLabels(summary, mStateDescriptions[mStateIndex]);
        }

        /// <summary>
        /// This uses the same wrap-around stepping as ShowNextState. UpdateManagementConfig reads
        /// mBMSStateIndex, so the index must be changed before that call.
        /// </summary>
        private void ShowNextBMSState(TestStateMoverDialog.ChangeDirection direction)
        {
            switch (direction)
            {
                case TestStateMoverDialog.ChangeDirection.Forward:
                    if (mBMSStateIndex == mBMSStates.Count - 1) mBMSStateIndex = 0;
                    else mBMSStateIndex++;
                    break;
                case TestStateMoverDialog.ChangeDirection.Backward:
                    if (mBMSStateIndex == 0) mBMSStateIndex = mBMSStates.Count - 1;
                    else mBMSStateIndex--;
                    break;
            }

            UpdateManagementConfig();

            string summary = string.Format("{0}/{1}: {2}", mBMSStateIndex + 1, mBMSStateSummaries.Count, mBMSStateSummaries[mBMSStateIndex]);
            mDialog.SetBMSStateLabel(summary);
        }

        /// <summary>
        /// Steps mPolicyStateIndex, then calls RequestRemoteManagementUpdate, which in this class
        /// only reports the selected entry's progress state and message.
        /// </summary>
        private void ShowNextPolicyState(TestStateMoverDialog.ChangeDirection direction)
        {
            switch (direction)
            {
                case TestStateMoverDialog.ChangeDirection.Forward:
                    if (mPolicyStateIndex == mPolicyStates.Count - 1) mPolicyStateIndex = 0;
                    else mPolicyStateIndex++;
                    break;
                case TestStateMoverDialog.ChangeDirection.Backward:
                    if (mPolicyStateIndex == 0) mPolicyStateIndex = mPolicyStates.Count - 1;
                    else mPolicyStateIndex--;
                    break;
            }

            RequestRemoteManagementUpdate();

            string summary = string.Format("{0}/{1}: {2}", mPolicyStateIndex + 1, mPolicyStateSummaries.Count, mPolicyStateSummaries[mPolicyStateIndex]);
            mDialog.SetPolicyStateLabel(summary);
        }

        /// <summary>
        /// Steps mLicenseStateIndex and lets UpdateLicenseState rebuild the license info from the
        /// selected entry. With the 15 license entries, Forward from the last one returns to
        /// "unknown license".
        /// </summary>
        private void ShowNextLicenseState(TestStateMoverDialog.ChangeDirection direction)
        {
            switch (direction)
            {
                case TestStateMoverDialog.ChangeDirection.Forward:
                    if (mLicenseStateIndex == mLicenseStates.Count - 1) mLicenseStateIndex = 0;
                    else mLicenseStateIndex++;
                    break;
                case TestStateMoverDialog.ChangeDirection.Backward:
                    if (mLicenseStateIndex == 0) mLicenseStateIndex = mLicenseStates.Count - 1;
                    else mLicenseStateIndex--;
                    break;
            }

            UpdateLicenseState();

            string summary = string.Format("{0}/{1}: {2}", mLicenseStateIndex + 1, mLicenseStateSummaries.Count, mLicenseStateSummaries[mLicenseStateIndex]);
            mDialog.SetLicenseStateLabel(summary);
        }

        /// <summary>
        /// Setup runs before the dialog is shown. Passing None to each ShowNext method then pushes
        /// the entry at each current index to the console and the dialog labels without moving it.
        /// That is index 0 on first start.
        /// </summary>
        public override void StartFetchingState()
        {
            // show the dialog
            Setup();
            mDialog.Show();

            ShowNextState(TestStateMoverDialog.ChangeDirection.None);
            ShowNextBMSState(TestStateMoverDialog.ChangeDirection.None);
            ShowNextPolicyState(TestStateMoverDialog.ChangeDirection.None);
            ShowNextLicenseState(TestStateMoverDialog.ChangeDirection.None);
        }

        public override void FinishFetchingState()
        {
            /* nop, no async process to cancel */
        }
        /// <summary>
        /// This and the request overrides that follow perform no action: the boolean ones return
        /// true for any input. The displayed state changes only when the tester steps it in the
        /// dialog.
        /// </summary>
        public override bool InitializationRequest(BrUserState state)
        {
            return true;
        }

        public override bool RestartRequest()
        {
            return true;
        }

        public override void StartRequest()
        {
            return;
        }

        public override bool EnableDisableRequest(BrUserState state)
        {
            return true;
        }

        public override void RescanMachineSpec()
        {
            return;
        }

        // data population
        private void LoadStates()
        {
            // The order of the AddState calls is the order the dialog steps through. The first
            // entry, unknown state with Error health, is what StartFetchingState shows first.
            AddState("unknown state", new BrUserStateUnknown(), new BrHealthStatus(BrHealth.Error));
            AddState("checking status", new BrUserStateCheckingMachineStatus(), new BrHealthStatus(BrHealth.Unknown));
            AddState("checking requirement", new BrUserStateCheckingRequirement(), new BrHealthStatus(BrHealth.Unknown));
            AddState("pending auto updates", new BrUserStatePendingAutoUpdates(), new BrHealthStatus(BrHealth.Unknown));
            AddState("checking template", new BrUserStateCheckingTemplate(), new BrHealthStatus(BrHealth.Unknown));

            // The two numbers after the progress state are passed through as they are. The
            // summaries read them as a percentage and a time: 50 and 180 as 50% and 3 minutes, 100
            // and 10 as 100% and 10 seconds.
            AddState("foreground template in progress (0% 10mins)", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateInProgress, 0, 600), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template in progress (50% 3mins)", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateInProgress, 50, 180), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template in progress (100% 10secs)", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateInProgress, 100, 10), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template paused queued", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplatePausedQueued, 0, 600), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template paused in progress", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplatePausedInProgress, 50, 180), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template cancelling", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateCancelling, 50, 180), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template other user in progress (50% 3mins)", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplateInProgress, 50, 180), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template other user paused queued", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplatePausedQueued, 50, 180), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template other user paused in progress", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplatePausedInProgress, 50, 180), new BrHealthStatus(BrHealth.Warnings));
            AddState("foreground template other user cancelling", new BrUserStateForegroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplateCancelling, 50, 180), new BrHealthStatus(BrHealth.Warnings));
            
            // The background entries reuse the foreground progress states and numbers but pair
            // them with other health values. These are MaintenanceRunning, Disabled for the
            // current user's paused states, and Functional for every other-user state.
            AddState("background template in progress (0% 10mins)", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateInProgress, 0, 600), new BrHealthStatus(BrHealth.MaintenanceRunning));
            AddState("background template in progress (50% 3mins)", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateInProgress, 50, 180), new BrHealthStatus(BrHealth.MaintenanceRunning));
            AddState("background template in progress (100% 10secs)", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateInProgress, 100, 10), new BrHealthStatus(BrHealth.MaintenanceRunning));
            AddState("background template paused queued", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplatePausedQueued, 0, 600), new BrHealthStatus(BrHealth.Disabled));
            AddState("background template paused in progress", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplatePausedInProgress, 50, 180), new BrHealthStatus(BrHealth.Disabled));
            AddState("background template cancelling", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.CurrentUserTemplateCancelling, 50, 180), new BrHealthStatus(BrHealth.MaintenanceRunning));
            AddState("background template other user in progress (50% 3mins)", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplateInProgress, 50, 180), new BrHealthStatus(BrHealth.Functional));
            AddState("background template other user paused queued", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplatePausedQueued, 50, 180), new BrHealthStatus(BrHealth.Functional));
            AddState("background template other user paused in progress", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplatePausedInProgress, 50, 180), new BrHealthStatus(BrHealth.Functional));
            AddState("background template other user cancelling", new BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState.OtherUserTemplateCancelling, 50, 180), new BrHealthStatus(BrHealth.Functional));
            
            AddState("stopped", new BrUserStateStopped(), new BrHealthStatus(BrHealth.Unknown));

            // Adds one entry per value that Enum.GetValues returns, with the value's name in the
            // summary. A new BlockedPermanentFlags member therefore adds a step here with no other
            // change; the transient loop below works the same way.
            foreach (BlockedPermanentFlags f in Enum.GetValues(typeof(BlockedPermanentFlags)))
            {
                AddState("blocked permanent: " + f, new BrUserStateBlockedPermanent(f), new BrHealthStatus(BrHealth.Unknown));
            }

            foreach (BlockedTransientFlags f in Enum.GetValues(typeof(BlockedTransientFlags)))
            {
                AddState("blocked transient: " + f, new BrUserStateBlockedTransient(f), new BrHealthStatus(BrHealth.Unknown));
            }

            AddState("no template", new BrUserStateNoTemplate(), new BrHealthStatus(BrHealth.Error));
            // From here on, several BrHealthStatus values are built from a disabled or warning
            // reason rather than a BrHealth value. This lets reason-based health be shown
            // alongside a running or disabled state.
            AddState("disabled", new BrUserStateDisabled(), new BrHealthStatus(BrHealthDisabledReason.None));
            AddState("disabled unlicensed", new BrUserStateDisabled(), new BrHealthStatus(BrHealthDisabledReason.Unlicensed));
            AddState("init failed", new BrUserStateRunning(), new BrHealthStatus(BrHealthWarningReason.InitFailed));
            AddState("init blocked", new BrUserStateRunning(), new BrHealthStatus(BrHealthWarningReason.InitBlocked));
            AddState("policy apply failed", new BrUserStateRunning(), new BrHealthStatus(BrHealthWarningReason.PolicyApplyFailed));
            AddState("upgrade awaiting reboot", new BrUserStateRunning(), new BrHealthStatus(BrHealthWarningReason.UpgradeAwaitingReboot));
            AddState("running", new BrUserStateRunning(), new BrHealthStatus(BrHealth.Functional));
            AddState("suspended", new BrUserStateRunningSuspended(), new BrHealthStatus(BrHealthDisabledReason.None));
            // The summaries of the last four entries name the three booleans passed to
            // BrUserStateRunning: (true,false,false) prev init failed, (true,false,true) prev
            // reinit unsuccessful, (true,true,false) prev init cancelled, (true,true,true) prev
            // reinit cancelled.
            AddState("running, prev init failed", new BrUserStateRunning(true, false, false), new BrHealthStatus(BrHealth.Functional));
            AddState("running, prev reinit unsuccessful", new BrUserStateRunning(true, false, true), new BrHealthStatus(BrHealth.Functional));
            AddState("running, prev init cancelled", new BrUserStateRunning(true, true, false), new BrHealthStatus(BrHealth.Functional));
            AddState("running, prev reinit cancelled", new BrUserStateRunning(true, true, true), new BrHealthStatus(BrHealth.Functional));

            return;
        }

        /// <summary>
        /// s.ToString() is taken once at add time, so the description label shows text fixed when
        /// the list was built.
        /// </summary>
        private void AddState(string summary, BrUserState s, BrHealthStatus h)
        {
            mStateSummaries.Add(summary);
            mStateDescriptions.Add(s.ToString());
            mStates.Add(new TestStateAndHealth(s, h));
        }

        /// <summary>
        /// The first four entries build up from no connection to a full group and policy. Then each
        /// BMSConnectivityStatus value is paired with a full configuration, and a long server URL
        /// entry ends the list.
        /// </summary>
        private void LoadBMSStates()
        {
            AddBMSState("no connection", "", BMSConnectivityStatus.BMSConnectUnknown, "", ConfigType.None, "");
            AddBMSState("connection + no group, no policy", "http://bms.url.com", BMSConnectivityStatus.BMSConnectSuccess, "", ConfigType.None, "");
            AddBMSState("connection + group, no policy", "http://bms.url.com", BMSConnectivityStatus.BMSConnectSuccess, "My group name", ConfigType.None, "");
            AddBMSState("connection + group + policy", "http://bms.url.com", BMSConnectivityStatus.BMSConnectSuccess, "My group name", ConfigType.Remote, "My policy name");
            foreach(BMSConnectivityStatus s in Enum.GetValues(typeof(BMSConnectivityStatus)))
            {
                AddBMSState("status " + s.ToString(), "http://bms.url.com", s, "My group name", ConfigType.Remote, "My policy name");
            }
            AddBMSState("long server URL", "http://verylongremotemanagmentservername.test.corp.example", BMSConnectivityStatus.BMSConnectSuccess, "My group name", ConfigType.Remote, "My policy name");
        }

        /// <summary>
        /// The summary and the state go into the two parallel lists at the same index.
        /// </summary>
        private void AddBMSState(string summary, string serverUrl, BMSConnectivityStatus status, string groupName, ConfigType configType, string policyName)
        {
            mBMSStateSummaries.Add(summary);
            mBMSStates.Add(new TestBMSState(serverUrl, status, groupName, configType, policyName));
        }

        /// <summary>
        /// Because this is an override, base code may also call it; it then shows the currently
        /// selected BMS entry instead of fetched management data.
        /// </summary>
        protected override void UpdateManagementConfig()
        {
            TestBMSState s = mBMSStates[mBMSStateIndex];
            mInstance.ShowBMSServer(s.ServerUrl, s.Status, s.Group);
            // The three timestamps passed here were fixed when the TestBMSState was built, not at
            // display time.
            mInstance.ShowBMSPolicy(s.Type, s.PolicyName, s.LastPolicy, s.LastCheck, s.LastNextCheck);
        }

        /// <summary>
        /// The in-progress message comes from this project's Resources, the rest from ValneMex's.
        /// The "no policy" and "same policy" entries both report Succeeded and differ only in
        /// message.
        /// </summary>
        private void LoadPolicyStates()
        {
            AddPolicyState("none", ProcessState.None, "");
            AddPolicyState("in progress", ProcessState.InProgress, Resources.PolicyUpdateProgressMsg);
            AddPolicyState("succeeded", ProcessState.Succeeded, ValneMex.Properties.Resources.UpdatePolicySuccessMsg);
            AddPolicyState("failed", ProcessState.Failed, ValneMex.Properties.Resources.UpdatePolicyFailMsg);
            AddPolicyState("no policy", ProcessState.Succeeded, ValneMex.Properties.Resources.UpdatePolicyNoMsg);
            AddPolicyState("same policy", ProcessState.Succeeded, ValneMex.Properties.Resources.UpdatePolicySameMsg);
        }

        private void AddPolicyState(string summary, ProcessState procState, string message)
        {
            mPolicyStateSummaries.Add(summary);
            mPolicyStates.Add(new TestPolicyState(procState, message));
        }

        /// <summary>
        /// Instead of requesting an update, this reports the selected policy entry's state and
        /// message to the console. ShowNextPolicyState relies on this to display each step.
        /// </summary>
        public override void RequestRemoteManagementUpdate()
        {
            TestPolicyState s = mPolicyStates[mPolicyStateIndex];
            mInstance.SetUpdatePolicyProgress(s.ProcState, s.Message);
        }

        /// <summary>
        /// Fifteen entries: one unknown license, then two SKUs each with a perpetual case, three
        /// eval countdowns and an expired case, then a developer SKU with no perpetual case. Every
        /// expired entry carries 0 days left.
        /// </summary>
        private void LoadLicenseStates()
        {
            AddLicenseState("unknown license", LicenseSku.UnknownLicense, true, false, 0);

            AddLicenseState("vSentry perpetual license", LicenseSku.vSentryLicense, true, false, 0);
            AddLicenseState("vSentry eval license (3 days remaining)", LicenseSku.vSentryEvalLicense, false, false, 3);
            AddLicenseState("vSentry eval license (1 day remaining)", LicenseSku.vSentryEvalLicense, false, false, 1);
            AddLicenseState("vSentry eval license (0 days remaining)", LicenseSku.vSentryEvalLicense, false, false, 0);
            AddLicenseState("vSentry eval license (Evaluation expired)", LicenseSku.vSentryEvalLicense, false, true, 0);

            AddLicenseState("Endpoint Monitoring perpetual license", LicenseSku.BEMLicense, true, false, 0);
            AddLicenseState("Endpoint Monitoring eval license (3 days remaining)", LicenseSku.BEMEvalLicense, false, false, 3);
            AddLicenseState("Endpoint Monitoring eval license (1 day remaining)", LicenseSku.BEMEvalLicense, false, false, 1);
            AddLicenseState("Endpoint Monitoring eval license (0 days remaining)", LicenseSku.BEMEvalLicense, false, false, 0);
            AddLicenseState("Endpoint Monitoring eval license (Evaluation expired)", LicenseSku.BEMEvalLicense, false, true, 0);
 
            AddLicenseState("Developer Debug license (3 days remaining)", LicenseSku.DeveloperDebugLicense, false, false, 3);
            AddLicenseState("Developer Debug license (1 day remaining)", LicenseSku.DeveloperDebugLicense, false, false, 1);
            AddLicenseState("Developer Debug license (0 days remaining)", LicenseSku.DeveloperDebugLicense, false, false, 0);
            AddLicenseState("Developer Debug license (Evaluation expired)", LicenseSku.DeveloperDebugLicense, false, true, 0);
        }

        private void AddLicenseState(string summary, LicenseSku sku, bool perpetual, bool expired, int daysLeft)
        {
            mLicenseStateSummaries.Add(summary);
            mLicenseStates.Add(new TestLicenseState(sku, perpetual, expired, daysLeft));
        }

        protected override void UpdateLicenseState()
        {
            TestLicenseState s = mLicenseStates[mLicenseStateIndex];
            // LicenseInformation is filled field by field without a constructor. C# allows this
            // only for a struct, and only once each field is assigned before info is used as a
            // whole.
            LicenseInformation info;
            // Booleans become 0 or 1. Example: an expired eval entry gives baseFeaturesLicensed 0,
            // perpetual 0, expired 1 and daysLeft 0. A 3-day eval entry gives 1, 0, 0 and 3.
            info.baseFeaturesLicensed = s.Expired ? 0 : 1;
            info.developerKeyLicensed = 0;
            info.perpetual = s.Perpetual ? 1 : 0;
            info.expired = s.Expired ? 1 : 0;
            info.daysLeft = s.DaysLeft;
            // Expired entries get an empty key string; all other entries get the same fixed digit
            // string.
            info.mainLicenseKey = s.Expired ? "" : "0123456789";
            // The SKU is passed as its integer enum value, and the whole struct is wrapped in a
            // BrLicenseInfo for the console.
            info.mainLicenseSku = (int)s.Sku;
            mInstance.UpdateLicenseInfo(new BrLicenseInfo(info));
        }
    }
}
