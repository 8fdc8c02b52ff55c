/*
 * Abstract base for a user's protection state: device and tray states, browsing and document
 * protection modes with derived safety flags, management-server connectivity, and template
 * initialization progress. MarshalState picks a concrete subclass from the reported state type.
 * Subclasses supply the detail, short and help strings, and they can extend change detection and
 * react to initialization updates. Callers can override the displayed detail string and help topic
 * for a time without changing the subclass values. Template failure and cancellation queries
 * report nothing until InitState moves off Unknown, which SetInitializationState or
 * SetNotInitializedState can do.
 */
using System;
using Bralara;

namespace ValneMex
{
    public abstract class BrUserState
    {
        public TrayStateType TrayUIState { get; protected set; }
        public ManageabilityLib.UserStateType DeviceState { get; protected set; }
        public ManageabilityLib.ProtectionMode BrowsingProtected { get; protected set; }
        public ManageabilityLib.ProtectionMode DocsProtected { get; protected set; }
        public bool AllSafe { get; protected set; }
        public bool AllProtected { get; protected set; }
        public bool IsDisabled { get; protected set; }
        public bool NeedsReboot { get; protected set; }
        public bool BMSPullingConfig { get; protected set; }
        public bool BMSPushingStatus { get; protected set; }
        public ConfigUpdateStatus BMSConfigConnectivity { get; protected set; }
        public BMSConnectivityStatus BMSStatusConnectivity { get; protected set; }
        public BrTemplateCreationStatus LastUserTemplateStatus { get; protected set; }
        public UserTemplateState CurrentUserTemplateState { get; protected set; }
        public InitializationState InitState { get; protected set; }
        /// <summary>
        /// While this is non-null it replaces DetailString in CurrentDetailString; setting it back
        /// to null brings the subclass text back.
        /// </summary>
        protected string mOverrideDetailString;
        public string CurrentDetailString
        {
            get
            {
                return mOverrideDetailString == null ? DetailString : mOverrideDetailString;
            }
            set
            {
                mOverrideDetailString = value;
            }
        }
        /// <summary>
        /// True while an override detail string is set, i.e. the real state's text is hidden behind
        /// it.
        /// </summary>
        public bool IsHidingTemporaryState { get{ return mOverrideDetailString != null; } }

        /// <summary>
        /// Same override scheme as the detail string, applied to the help topic.
        /// </summary>
        protected string mOverrideHelpTopic;
        public string CurrentHelpTopic
        {
            get { return mOverrideHelpTopic == null ? HelpTopic : mOverrideHelpTopic; }
            set { mOverrideHelpTopic = value; }
        }
        public abstract string DetailString { get; }
        public abstract string ShortString { get; }
        public abstract string HelpTopic { get; }
        public abstract bool Temporary { get; }

        public bool CurrentUserInitialized
        {
            get
            {
                // Only UsableTemplate counts; Unknown and NoTemplate both read as not initialized.
                return (CurrentUserTemplateState == UserTemplateState.UsableTemplate);
            }
        }
        public string InitializedString
        {
            get
            {
                // The order of checks matters: an initialization in progress shows as Initializing
                // even when a usable template already exists.
                if (InitState == InitializationState.Unknown)
                {
                    return Properties.Resources.Unknown;
                }
                else if (InitState == InitializationState.InitializingCurrentUser ||
                    InitState == InitializationState.InitializingOtherUser)
                {
                    return Properties.Resources.InitLabel_Initializing;
                }
                else if (CurrentUserInitialized)
                {
                    return Properties.Resources.InitLabel_Initialized;
                }
                else
                {
                    return Properties.Resources.InitLabel_NotInitialized;
                }
            }
        }

        /// <summary>
        /// Returns whichever of the two modes has the higher display priority. For example,
        /// browsing ProtectedMode (10) and documents DetectOnlyMode (40) give DetectOnlyMode.
        /// </summary>
        public ManageabilityLib.ProtectionMode ProtectionModeCombined
        {
            get
            {
                var list = new System.Collections.Generic.List<ManageabilityLib.ProtectionMode>();
                list.Add(BrowsingProtected);
                list.Add(DocsProtected);
                // Only a strictly higher priority replaces the current pick, so on a tie the
                // earlier value stays.
                var highestprio = ManageabilityLib.ProtectionMode.ProtectedMode;
                foreach (var mode in list)
                {
                    if (ProtectionModeDisplayPriority(mode) > ProtectionModeDisplayPriority(highestprio))
                    {
                        highestprio = mode;
                    }
                }
                return highestprio;
            }
        }

        /// <summary>
        /// A higher value means more prominent: disabled 70, detect-only 40, protected 10, anything
        /// else 0.
        /// </summary>
        private int ProtectionModeDisplayPriority(ManageabilityLib.ProtectionMode mode)
        {
            switch (mode)
            {
                case ManageabilityLib.ProtectionMode.UnProtectedModeDisabled:
                    return 70;
                case ManageabilityLib.ProtectionMode.DetectOnlyMode:
                    return 40;
                case ManageabilityLib.ProtectionMode.ProtectedMode:
                    return 10;
            }
            return 0;
        }

        /// <summary>
        /// Detect-only counts as safe but not as protected. AllSafe uses this check, while
        /// AllProtected needs ProtectedMode on both.
        /// </summary>
        private bool ProtectionModeIsSafe(ManageabilityLib.ProtectionMode mode)
        {
            return( (mode == ManageabilityLib.ProtectionMode.ProtectedMode) ||
                (mode == ManageabilityLib.ProtectionMode.DetectOnlyMode) );
        }
        /// <summary>
        /// Reports whether the change from other is worth logging. A difference in device or tray
        /// state always counts; otherwise the subclass decides through LogDerivedStateChange.
        /// Protection modes and connectivity are not compared here.
        /// </summary>
        public bool LogStateChange(BrUserState other)
        {
            if (DeviceState != other.DeviceState)
            {
                return true;
            }
            if (TrayUIState != other.TrayUIState)
            {
                return true;
            }
            return LogDerivedStateChange(other);
        }

        /// <summary>
        /// The base version treats no subclass-specific difference as significant.
        /// </summary>
        protected virtual bool LogDerivedStateChange(BrUserState other)
        {
            return false;
        }

        /// <summary>
        /// Default state before any report: unknown device state, tray showing SystemConfiguring,
        /// disabled, both protection modes disabled, and no server traffic in progress.
        /// </summary>
        protected BrUserState()
        {
            SetType(ManageabilityLib.UserStateType.UserStateUnknown, TrayStateType.SystemConfiguring, false);
            BrowsingProtected = ManageabilityLib.ProtectionMode.UnProtectedModeDisabled;
            DocsProtected = ManageabilityLib.ProtectionMode.UnProtectedModeDisabled;
            AllSafe = false;
            AllProtected = false;
            NeedsReboot = false;
            SetBMSConnectivity(null, null);
            CurrentUserTemplateState = UserTemplateState.Unknown;
            InitState = InitializationState.Unknown;
        }

        /// <summary>
        /// InitState always starts as Unknown here; only SetInitializationState or
        /// SetNotInitializedState moves it on.
        /// </summary>
        protected BrUserState(ManageabilityLib.UserState state, TrayStateType uiStateType)
        {
            // vSentryEnabled is an integer flag converted to bool; SetType stores its inverse as
            // IsDisabled.
            bool enabled = Helpers.BoolIntToBool(state.ProtectedState.vSentryEnabled);
            SetType(state.state, uiStateType, enabled);
            BrowsingProtected = state.ProtectedState.ieBrowsing;
            DocsProtected = state.ProtectedState.documents;
            // E.g. browsing ProtectedMode with documents DetectOnlyMode gives AllSafe true but
            // AllProtected false.
            AllSafe = (ProtectionModeIsSafe(BrowsingProtected) && ProtectionModeIsSafe(DocsProtected));
            AllProtected = (BrowsingProtected == ManageabilityLib.ProtectionMode.ProtectedMode &&
                DocsProtected == ManageabilityLib.ProtectionMode.ProtectedMode);
            NeedsReboot = false;
            SetBMSConnectivity(null, null);
            CurrentUserTemplateState = UserTemplateState.Unknown;
            InitState = InitializationState.Unknown;
        }

        protected void SetType(ManageabilityLib.UserStateType deviceState, TrayStateType uiStateType, bool enabled)
        {
            TrayUIState = uiStateType;
            DeviceState = deviceState;
            IsDisabled = !enabled;
        }

        /// <summary>
        /// A null argument marks that direction as idle: its in-progress flag is cleared and its
        /// status is reset to success. Passing null for both, as the constructors do, therefore
        /// reports idle, successful connectivity.
        /// </summary>
        public void SetBMSConnectivity(ConfigUpdateStatus? configConnectivity, BMSConnectivityStatus? statusConnectivity)
        {
            if (configConnectivity != null)
            {
                BMSPullingConfig = true;
                BMSConfigConnectivity = (ConfigUpdateStatus)configConnectivity;
            }
            else
            {
                BMSPullingConfig = false;
                BMSConfigConnectivity = ConfigUpdateStatus.ConfigUpdateSuccess;
            }
            if (statusConnectivity != null)
            {
                BMSPushingStatus = true;
                BMSStatusConnectivity = (BMSConnectivityStatus)statusConnectivity;
            }
            else
            {
                BMSPushingStatus = false;
                BMSStatusConnectivity = BMSConnectivityStatus.BMSConnectSuccess;
            }
        }

        /// <summary>
        /// Records the last template result and whether a usable template exists. If this is a
        /// templating subclass, InitState is derived from it. OnInitializationStateChanged is
        /// called last, after all three values are updated.
        /// </summary>
        public void SetInitializationState(ManageabilityLib.OverallTemplateCreateData lastUserTemplateStatus, bool usableSystemTemplate)
        {
            LastUserTemplateStatus = new BrTemplateCreationStatus(lastUserTemplateStatus);
            CurrentUserTemplateState = usableSystemTemplate ? UserTemplateState.UsableTemplate : UserTemplateState.NoTemplate;
            // Only a BrUserStateTemplating instance can be initializing; any other state type
            // reports NotInitializing.
            var asTemplating = this as BrUserStateTemplating;
            if (asTemplating != null)
            {
                // A paused templating state reports NotInitializing; otherwise the target user
                // decides. If none of the three flags is set, InitState keeps its previous value.
                if (asTemplating.IsPaused)
                {
                    InitState = InitializationState.NotInitializing;
                }
                else if (asTemplating.ForCurrentUser)
                {
                    InitState = InitializationState.InitializingCurrentUser;
                }
                else if (asTemplating.ForOtherUser)
                {
                    InitState = InitializationState.InitializingOtherUser;
                }
            }
            else
            {
                InitState = InitializationState.NotInitializing;
            }

            OnInitializationStateChanged();
        }

        /// <summary>
        /// Hook for subclasses. SetInitializationState calls it at its end; SetNotInitializedState
        /// does not.
        /// </summary>
        protected virtual void OnInitializationStateChanged()
        {
        }

        /// <summary>
        /// Clears the last template result and marks no template and not initializing, without
        /// calling OnInitializationStateChanged.
        /// </summary>
        public void SetNotInitializedState()
        {
            LastUserTemplateStatus = null;
            CurrentUserTemplateState = UserTemplateState.NoTemplate;
            InitState = InitializationState.NotInitializing;
        }

        // return last template action status that failed
        public BrTemplateActionStatus GetFailedTemplate()
        {
            // While InitState is Unknown no failure is reported, even when a failed status is
            // stored.
            if (InitState == InitializationState.Unknown)
            {
                return null;
            }
            if ((LastUserTemplateStatus != null) &&
                (LastUserTemplateStatus.Failed))
            {
                return LastUserTemplateStatus;
            }
            return null;
        }

        /// <summary>
        /// Follows the same rule as GetFailedTemplate: false while InitState is Unknown or when no
        /// status is stored.
        /// </summary>
        public bool LastTemplateCancelled()
        {
            if (InitState == InitializationState.Unknown)
            {
                return false;
            }
            return ((LastUserTemplateStatus != null) &&
                (LastUserTemplateStatus.Cancelled));
        }

        /// <summary>
        /// Rounds seconds to the nearest minute and picks one of three strings. 20 s rounds to 0,
        /// giving underOneMin; 75 s rounds to 1, giving oneMin; 200 s rounds to 3 and is formatted
        /// with 3. Math.Round sends halves to the even number, so 90 s and 150 s both give 2.
        /// </summary>
        protected static String SecondsToMinuteDescription(Int64 secondsLeft, String underOneMin, String oneMin, String multipleMinFmt)
        {
            int minLeft = (int)Math.Round(secondsLeft / 60.0);
            if (minLeft < 1)
            {
                return underOneMin;
            }
            if (minLeft < 2)
            {
                return oneMin;
            }
            return String.Format(multipleMinFmt, minLeft);
        }

        /// <summary>
        /// Marshals an unmanaged struct into val. When ptr is zero or marshalling throws, it logs a
        /// message, leaves val at default(T) and returns false.
        /// </summary>
        protected static bool GetStruct<T>(IntPtr ptr, out T val)
        {
            Type t = typeof(T);
            val = default(T);

            if (ptr == IntPtr.Zero)
            {
                Utils.LogMsg("zero ptr to struct of type: " + t.Name);
                return false;
            }

            try
            {
                val = (T)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, t);
            }
            catch (Exception e)
            {
                Utils.LogMsg("Unexpected exception during marshal of " + t.Name + ": " + e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the reported state type to its concrete subclass; a type not listed returns null,
        /// so callers must handle null.
        /// </summary>
        internal static BrUserState MarshalState(ManageabilityLib.UserState state)
        {
            switch (state.state)
            {
                case ManageabilityLib.UserStateType.UserStateBlockedPermanent:
                    return new BrUserStateBlockedPermanent(state);

                case ManageabilityLib.UserStateType.UserStateBlockedTransient:
                    return new BrUserStateBlockedTransient(state);

                case ManageabilityLib.UserStateType.UserStateCheckingMachineStatus:
                    return new BrUserStateCheckingMachineStatus(state);

                case ManageabilityLib.UserStateType.UserStateCheckingRequirement:
                    return new BrUserStateCheckingRequirement(state);

                case ManageabilityLib.UserStateType.UserStateCheckingTemplate:
                    return new BrUserStateCheckingTemplate(state);

                case ManageabilityLib.UserStateType.UserStatePendingAutoUpdates:
                    return new BrUserStatePendingAutoUpdates(state);

                case ManageabilityLib.UserStateType.UserStateBackgroundTemplating:
                    return new BrUserStateBackgroundTemplating(state);

                case ManageabilityLib.UserStateType.UserStateDisabled:
                    return new BrUserStateDisabled(state);

                case ManageabilityLib.UserStateType.UserStateForegroundTemplating:
                    return new BrUserStateForegroundTemplating(state);

                case ManageabilityLib.UserStateType.UserStateNoTemplate:
                    return new BrUserStateNoTemplate(state);

                case ManageabilityLib.UserStateType.UserStateRunning:
                    return new BrUserStateRunning(state);

                case ManageabilityLib.UserStateType.UserStateRunningSuspended:
                    return new BrUserStateRunningSuspended(state);

                case ManageabilityLib.UserStateType.UserStateStopped:
                    return new BrUserStateStopped(state);

                case ManageabilityLib.UserStateType.UserStateUnknown:
                    return new BrUserStateUnknown(state);
            }
            return null;
        }

        public override String ToString()
        {
            String str = "[";
            str += "UiState: " + TrayUIState;
            str += ", DeviceState: " + DeviceState;
            str += ", BrowsingProtected: " + BrowsingProtected;
            str += ", DocsProtected: " + DocsProtected;
            str += ", AllProtected: " + AllProtected;
            str += ", AllSafe: " + AllSafe;
            str += ", IsDisabled: " + IsDisabled;
            str += ", NeedsReboot: " + NeedsReboot;
            str += ", BMSPullingConfig: " + BMSPullingConfig;
            str += ", BMSConfigConnectivity:" + BMSConfigConnectivity;
            str += ", BMSPushingStatus: " + BMSPushingStatus;
            str += ", BMSStatusConnectivity: " + BMSStatusConnectivity;
            str += ", CurrentUserTemplateState: " + CurrentUserTemplateState;
            str += ", InitState: " + InitState;
            // The override text is added only when set, so a log line shows when the displayed
            // detail is hiding the real state.
            if (mOverrideDetailString != null)
            {
                str += ", TemporaryDetailString: " + mOverrideDetailString;
            }
            return base.ToString() + str + "]";
        }

    } // class BrUserState
}
