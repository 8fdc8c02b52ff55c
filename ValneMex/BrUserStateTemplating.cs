/*
 * Turns the native user state records from ManageabilityLib into managed state objects. Each
 * object gives display text, a help topic, a Temporary flag and fields specific to its state, such
 * as start times, progress, block reasons or the running system image. Every concrete class has a
 * constructor taking a UserState, which passes a TrayStateType to the base class and reads its own
 * qualifier struct through GetStruct. It also has at least one constructor that calls SetType and
 * fills in defaults itself. The abstract templating base class sorts the template-creation state
 * into nine progress states and chooses a localized description. Each LogDerivedStateChange
 * override compares only the fields its own type cares about.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManageabilityLib;
using System.Resources;
using Bralara;

namespace ValneMex
{
    /// <summary>
    /// Holds the progress of template creation shared by templating states. A derived class fills
    /// ProgressState and Progress, usually through SetUserProgress, and then calls
    /// UpdateDescriptions. The three display strings are stored in mutable protected fields, so a
    /// derived class can recompute them whenever the state or the initialization status changes.
    /// </summary>
    public abstract class BrUserStateTemplating : BrUserState
    {

        /// <summary>
        /// Splits template work into work for the current user and work for another user, with
        /// paused split into queued and in-progress. SetUserProgress checks the current user's
        /// request first and only falls back to the other-user values from the overall flags.
        /// </summary>
        public enum TemplateProgressState
        {
            NoneInProgress,
            CurrentUserTemplateInProgress,
            CurrentUserTemplateCancelling,
            CurrentUserTemplatePausedQueued,
            CurrentUserTemplatePausedInProgress,
            OtherUserTemplateInProgress,
            OtherUserTemplateCancelling,
            OtherUserTemplatePausedQueued,
            OtherUserTemplatePausedInProgress,
        }

        #region Public interface

        /// <summary>
        /// These return the protected fields, which stay empty until a derived class assigns them
        /// in UpdateDescriptions.
        /// </summary>
        public override String DetailString { get { return mDetailString; } }
        public override String ShortString { get { return mShortString; } }
        public override String HelpTopic { get { return mHelpTopic; } }

        /// <summary>
        /// Starts as the PleaseWait text set in both constructors, and is replaced whenever
        /// UpdateProgressDescription runs.
        /// </summary>
        public String ProgressDescription { get; protected set; }
        public BrStateProgress Progress { get; protected set; }
        public TemplateProgressState ProgressState { get; protected set; }

        public Boolean CurrentUserInProgress
        {
            get { return this.ProgressState == TemplateProgressState.CurrentUserTemplateInProgress; }
        }

        public Boolean OtherUserInProgress
        {
            get { return this.ProgressState == TemplateProgressState.OtherUserTemplateInProgress; }
        }

        /// <summary>
        /// True only for the two plain InProgress values; a paused in-progress template does not
        /// count, so IsInProgress and IsPaused are never true together.
        /// </summary>
        public Boolean IsInProgress
        {
            get { return this.CurrentUserInProgress || this.OtherUserInProgress; }
        }

        public Boolean CurrentUserCancelling
        {
            get { return this.ProgressState == TemplateProgressState.CurrentUserTemplateCancelling; }
        }

        public Boolean OtherUserCancelling
        {
            get { return this.ProgressState == TemplateProgressState.OtherUserTemplateCancelling; }
        }

        /// <summary>
        /// Covers both the current-user and other-user cancelling values; IsInProgress and IsPaused
        /// are both false for these.
        /// </summary>
        public Boolean IsCancelling
        {
            get { return this.CurrentUserCancelling || OtherUserCancelling; }
        }

        public Boolean CurrentUserPaused
        {
            get {
                return this.ProgressState == TemplateProgressState.CurrentUserTemplatePausedQueued ||
                       this.ProgressState == TemplateProgressState.CurrentUserTemplatePausedInProgress;
            }
        }

        public Boolean OtherUserPaused
        {
            get
            {
                return this.ProgressState == TemplateProgressState.OtherUserTemplatePausedQueued ||
                       this.ProgressState == TemplateProgressState.OtherUserTemplatePausedInProgress;
            }
        }

        /// <summary>
        /// True for any of the four paused values, two per user.
        /// </summary>
        public Boolean IsPaused
        {
            get { return this.CurrentUserPaused || this.OtherUserPaused; }
        }

        /// <summary>
        /// Each of the eight non-None values sets exactly one of ForCurrentUser and ForOtherUser;
        /// NoneInProgress leaves both false.
        /// </summary>
        public Boolean ForCurrentUser
        {
            get { return this.CurrentUserInProgress || this.CurrentUserCancelling || this.CurrentUserPaused; }
        }

        public Boolean ForOtherUser {
            get { return this.OtherUserInProgress || this.OtherUserCancelling || this.OtherUserPaused; }
        }

        /// <summary>
        /// Only a paused template makes this state temporary; in-progress, cancelling and idle
        /// templating states report false.
        /// </summary>
        public override bool Temporary { get { return this.IsPaused; } }
        #endregion


        #region Private and Derived types and support methods

        /// <summary>
        /// These start as empty strings rather than null, so the overridden string properties
        /// return text even before any description update.
        /// </summary>
        protected String mDetailString = "";
        protected String mShortString = "";
        protected String mHelpTopic = "";

        #endregion

        #region Construction


        /// <summary>
        /// Both constructors set the same three defaults: the please-wait text, a zero progress,
        /// and NoneInProgress, which SetUserProgress keeps when nothing matches.
        /// </summary>
        protected BrUserStateTemplating(UserState state, TrayStateType uiStateType)
            : base(state, uiStateType)
        {
            ProgressDescription = ValneMex.Properties.Resources.PleaseWait;
            Progress = new BrStateProgress(0, 0L);
            ProgressState = TemplateProgressState.NoneInProgress;
        }


        /// <summary>
        /// Unlike the UserState constructor, this one gives the base class no type; a derived class
        /// using it must call SetType itself, as BrUserStateForegroundTemplating does.
        /// </summary>
        protected BrUserStateTemplating()
        {
            ProgressDescription = ValneMex.Properties.Resources.PleaseWait;
            Progress = new BrStateProgress(0, 0L);
            ProgressState = TemplateProgressState.NoneInProgress;
        }

        #endregion


        #region UI State

        /// <summary>
        /// Decodes the current user's template record from templatePtr when the pointer is non-zero
        /// and GetStruct succeeds, and then picks a ProgressState. The current user's request state
        /// is checked first, the overall flags next; the first match wins. For example, a decoded
        /// TemplateCanceling request gives CurrentUserTemplateCancelling even if the overall flags
        /// show another user's template in progress.
        /// </summary>
        protected void SetUserProgress(OverallTemplateCreateData overall, String userSid, IntPtr templatePtr)
        {
            TemplateCreateRequestState? requestState = null;
            TemplateCreateProgress? progress = null;

            TemplateCreateState state;
            // With a zero pointer or a failed read, requestState and progress stay null, so only
            // the userSid test and the overall flags can choose the state.
            if (templatePtr != IntPtr.Zero && GetStruct<TemplateCreateState>(templatePtr, out state))
            {
                requestState = state.state;
                progress = state.progress;
            }

            // A null userSid alone gives CurrentUserTemplateInProgress, whatever the request or
            // overall state. A queued request is also shown as in progress rather than as a
            // separate waiting state.
            if (userSid == null ||
                ((requestState != null) && ((requestState == TemplateCreateRequestState.TemplateQueued) ||
                                            (requestState == TemplateCreateRequestState.TemplateInProgress))))
            {
                ProgressState = TemplateProgressState.CurrentUserTemplateInProgress;
            }
            else
            if ((requestState != null) && (requestState == TemplateCreateRequestState.TemplateCanceling))
            {
                ProgressState = TemplateProgressState.CurrentUserTemplateCancelling;
            }
            else
            if ((requestState != null) && (requestState == TemplateCreateRequestState.TemplatePausedQueued))
            {
                ProgressState = TemplateProgressState.CurrentUserTemplatePausedQueued;
            }
            else
            if ((requestState != null) && (requestState == TemplateCreateRequestState.TemplatePausedInProgress))
            {
                ProgressState = TemplateProgressState.CurrentUserTemplatePausedInProgress;
            }
            else
            if ((overall.state & OverallTemplateCreateStateFlags.OverallTemplateCreateStateInProgress) == OverallTemplateCreateStateFlags.OverallTemplateCreateStateInProgress)
            {
                ProgressState = TemplateProgressState.OtherUserTemplateInProgress;
            }
            else
            if ((overall.state & OverallTemplateCreateStateFlags.OverallTemplateCreateStateCanceling) == OverallTemplateCreateStateFlags.OverallTemplateCreateStateCanceling)
            {
                ProgressState = TemplateProgressState.OtherUserTemplateCancelling;
            }
            else
            if ((overall.state & OverallTemplateCreateStateFlags.OverallTemplateCreateStatePausedPending) == OverallTemplateCreateStateFlags.OverallTemplateCreateStatePausedPending)
            {
                ProgressState = TemplateProgressState.OtherUserTemplatePausedQueued;
            }
            else
            if ((overall.state & OverallTemplateCreateStateFlags.OverallTemplateCreateStatePausedInProgress) == OverallTemplateCreateStateFlags.OverallTemplateCreateStatePausedInProgress)
            {
                ProgressState = TemplateProgressState.OtherUserTemplatePausedInProgress;
            }
            // else State has already been set.

            Progress = (progress != null) ? new BrStateProgress(overall.progress, (TemplateCreateProgress)progress)
                                          : new BrStateProgress(overall.progress);
        }


        /// <summary>
        /// Picks the localized ProgressDescription from ProgressState, from CurrentUserInitialized
        /// (which chooses the re-init or "Initialized" text), and from the IsOEMProduct property
        /// (which chooses the _Wait variants). The default branch leaves the description as it was,
        /// so an unhandled value keeps the previous text.
        /// </summary>
        protected void UpdateProgressDescription()
        {
            // Read through CppLibs on every call rather than cached, so each update sees the
            // current property value.
            Boolean isOEMProduct = CppLibs.GetPropertyBoolean("IsOEMProduct");
            
            switch (ProgressState)
            {
                default:
                    break;

                case TemplateProgressState.NoneInProgress:
                    ProgressDescription = String.Empty;
                    break;

                case TemplateProgressState.CurrentUserTemplateInProgress:
                    // The remaining seconds are passed together with the zero-minute, one-minute
                    // and format texts to SecondsToMinuteDescription. A null Progress gives an
                    // empty description instead.
                    ProgressDescription = Progress != null
                                          ? SecondsToMinuteDescription(
                                              Progress.SecondsRemaining,
                                              ValneMex.Properties.Resources.InitLabel_InitInProgress_0Min,
                                              ValneMex.Properties.Resources.InitLabel_InitInProgress_1Min,
                                              ValneMex.Properties.Resources.InitLabel_InitInProgress_Fmt)
                                          : String.Empty;
                    break;

                case TemplateProgressState.CurrentUserTemplateCancelling:
                    ProgressDescription = ValneMex.Properties.Resources.InitLabel_CancelWait;
                    break;

                case TemplateProgressState.CurrentUserTemplatePausedQueued:
                    // For paused current-user work, both the initialized check and the OEM flag
                    // affect the text, giving four possible strings per paused state.
                    if (CurrentUserInitialized)
                    {
                        ProgressDescription = isOEMProduct ? ValneMex.Properties.Resources.InitLabel_ReInitPausedQueued_Wait : ValneMex.Properties.Resources.InitLabel_ReInitPausedQueued;
                    }
                    else
                    {
                        ProgressDescription = isOEMProduct ? ValneMex.Properties.Resources.InitLabel_InitPausedQueued_Wait : ValneMex.Properties.Resources.InitLabel_InitPausedQueued;
                    }
                    break;

                case TemplateProgressState.CurrentUserTemplatePausedInProgress:
                    if (CurrentUserInitialized)
                    {
                        ProgressDescription = isOEMProduct ? ValneMex.Properties.Resources.InitLabel_ReInitPausedInProgress_Wait : ValneMex.Properties.Resources.InitLabel_ReInitPausedInProgress;
                    }
                    else
                    {
                        ProgressDescription = isOEMProduct ? ValneMex.Properties.Resources.InitLabel_InitPausedInProgress_Wait : ValneMex.Properties.Resources.InitLabel_InitPausedInProgress;
                    }
                    break;

                case TemplateProgressState.OtherUserTemplateInProgress:
                    // For another user's in-progress or cancelling work, the OEM flag is ignored
                    // and only the current user's initialization status decides the text.
                    if (CurrentUserInitialized)
                    {
                        ProgressDescription = ValneMex.Properties.Resources.InitLabel_Initialized_OtherUserInitializing;
                    }
                    else
                    {
                        ProgressDescription = ValneMex.Properties.Resources.InitLabel_NotInitialized_OtherUserInitializing;
                    }
                    break;

                case TemplateProgressState.OtherUserTemplateCancelling:
                    if (CurrentUserInitialized)
                    {
                        ProgressDescription = ValneMex.Properties.Resources.InitLabel_Initialized_OtherUserCancelWait;
                    }
                    else
                    {
                        ProgressDescription = ValneMex.Properties.Resources.InitLabel_NotInitialized_OtherUserCancelWait;
                    }
                    break;

                case TemplateProgressState.OtherUserTemplatePausedQueued:
                    if (CurrentUserInitialized)
                    {
                        ProgressDescription = ValneMex.Properties.Resources.InitLabel_Initialized_OtherUserInitPausedQueued;
                    }
                    else
                    {
                        // For another user's paused work, the OEM _Wait variant is used only when
                        // the current user is not initialized; an initialized user always gets the
                        // plain text.
                        ProgressDescription = isOEMProduct ? ValneMex.Properties.Resources.InitLabel_NotInitialized_OtherUserInitPausedQueued_Wait : ValneMex.Properties.Resources.InitLabel_NotInitialized_OtherUserInitPausedQueued;
                    }
                    break;

                case TemplateProgressState.OtherUserTemplatePausedInProgress:
                    if (CurrentUserInitialized)
                    {
                        ProgressDescription = ValneMex.Properties.Resources.InitLabel_Initialized_OtherUserInitPausedInProgress;
                    }
                    else
                    {
                        ProgressDescription = isOEMProduct ? ValneMex.Properties.Resources.InitLabel_NotInitialized_OtherUserInitPausedInProgress_Wait : ValneMex.Properties.Resources.InitLabel_NotInitialized_OtherUserInitPausedInProgress;
                    }
                    break;
            }
        }


        /// <summary>
        /// Hook that derived classes extend. An override should call this base first, so
        /// ProgressDescription is current before it is copied into the display strings.
        /// </summary>
        protected virtual void UpdateDescriptions()
        {
            UpdateProgressDescription();
        }


        /// <summary>
        /// Many description texts depend on CurrentUserInitialized, so a change in initialization
        /// status recomputes them.
        /// </summary>
        protected override void OnInitializationStateChanged()
        {
            this.UpdateDescriptions();
        }

        /// <summary>
        /// Reports a change when the other state is not a templating state, or when its
        /// ProgressState differs. A change in percentage or time left with the same ProgressState
        /// does not count.
        /// </summary>
        protected override bool LogDerivedStateChange(BrUserState other)
        {
            BrUserStateTemplating otherTmp = other as BrUserStateTemplating;

            return (otherTmp == null) || (this.ProgressState != otherTmp.ProgressState);
        }

        public override string ToString()
        {
            String result = "[";
            // Progress is concatenated directly, so its own ToString form appears inside the
            // brackets after the base text.
            result = result + "ProgressState: " + ProgressState.ToString() + ", " + "Progress: " + Progress + "]";
            return base.ToString() + result;
        }

        #endregion
    }

    #region Derived type for Machine in an unknown state - indicates nothing (waiting for response from vSentry)

    /// <summary>
    /// Always temporary. It uses the SystemConfiguring tray type and fixed waiting texts, and reads
    /// no qualifier data.
    /// </summary>
    public class BrUserStateUnknown : BrUserState
    {

        public override bool Temporary { get { return true; } }

        public override string DetailString { get { return ValneMex.Properties.Resources.WaitingForvSentry; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.WaitingForvSentry; } }
        public override string HelpTopic { get { return "MessageStateUnknown"; } }

        public BrUserStateUnknown(UserState state)
            : base(state, TrayStateType.SystemConfiguring)
        {
        }


        /// <summary>
        /// Sets the type directly for the parameterless case; like most types here it passes false
        /// as the last SetType argument.
        /// </summary>
        public BrUserStateUnknown()
        {
            SetType(UserStateType.UserStateUnknown, TrayStateType.SystemConfiguring, false);
        }
    }

    #endregion

    #region Derived type for Machine in a Running state - defined, with no cloud creation error

    /// <summary>
    /// Carries the running system image and the time the running state started, both read from the
    /// running qualifier.
    /// </summary>
    public class BrUserStateRunning : BrUserState
    {
        public BrSystemImage CurrentlyRunningSysImg { get; private set; }
        public DateTime StartDateTime { get; private set; }

        public override bool Temporary { get { return false; } }

        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_Running; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_Running; } }
        public override string HelpTopic { get { return "MessageStateRunning"; } }

        public String RunningSinceString { get { return Bralara.Helpers.DateTimeUserString(StartDateTime); } }

        /// <summary>
        /// Returns empty when there is no image or when its CreationTime equals Helpers.kUnixEpoch,
        /// so an epoch creation time is shown as no time rather than as a formatted epoch date.
        /// </summary>
        public String InitializedAtString
        {
            get {
                if (CurrentlyRunningSysImg == null) return "";

                if (CurrentlyRunningSysImg.CreationTime == Bralara.Helpers.kUnixEpoch) return "";

                return Bralara.Helpers.DateTimeUserString(CurrentlyRunningSysImg.CreationTime);
            }
        }


        /// <summary>
        /// If the qualifier cannot be read, CurrentlyRunningSysImg stays null and StartDateTime
        /// stays default(DateTime); InitializedAtString then returns empty.
        /// </summary>
        public BrUserStateRunning(UserState state)
            : base(state, TrayStateType.Running)
        {
            UserStateRunningQualifier runningState;
            if (GetStruct<UserStateRunningQualifier>(state.qualifier.running, out runningState))
            {
                CurrentlyRunningSysImg = new BrSystemImage(runningState.currentlyRunningTemplateInfo);
                StartDateTime = Helpers.ParseUnixTime(runningState.startDateTime);
            }
        }

        /// <summary>
        /// Running is the only type in this file that passes true as the last SetType argument.
        /// Both protection modes are set to ProtectedMode, and the start time is taken from the
        /// local clock.
        /// </summary>
        public BrUserStateRunning()
        {
            SetType(UserStateType.UserStateRunning, TrayStateType.Running, true);

            DocsProtected = ProtectionMode.ProtectedMode;
            BrowsingProtected = ProtectionMode.ProtectedMode;
            StartDateTime = DateTime.Now;
        }


        /// <summary>
        /// Extends the parameterless setup with the last template outcome, a NotInitializing init
        /// state, and UsableTemplate or NoTemplate chosen by usableTemplate.
        /// </summary>
        public BrUserStateRunning(Boolean prevTemplateFailed,
                                  Boolean prevTemplateCancelled,
                                  Boolean usableTemplate)
        {
            SetType(UserStateType.UserStateRunning, TrayStateType.Running, true);

            DocsProtected = ProtectionMode.ProtectedMode;
            BrowsingProtected = ProtectionMode.ProtectedMode;

            StartDateTime = DateTime.Now;

            LastUserTemplateStatus = new BrTemplateCreationStatus(prevTemplateFailed, prevTemplateCancelled);
            InitState = InitializationState.NotInitializing;
            CurrentUserTemplateState = usableTemplate ? UserTemplateState.UsableTemplate : UserTemplateState.NoTemplate;
        }

        public override string ToString()
        {
            String result = "[";
            result = result + "CurrentlyRunningSysImg: " + CurrentlyRunningSysImg;
            // The start time is written with the log format helper rather than the user-facing
            // format used by RunningSinceString.
            result = result + ", " + "StartDateTime: " + Helpers.DateTimeLogString(StartDateTime);

            return base.ToString() + result + "]";
        }
    }

    #endregion


    #region Derived type for Machine when Suspended - Suspended

    /// <summary>
    /// Uses the Running tray type but reads no qualifier, so it carries no data beyond the base
    /// state.
    /// </summary>
    public class BrUserStateRunningSuspended : BrUserState
    {
        public override bool Temporary { get { return false; } }

        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_RunningSuspended; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_RunningSuspended; } }
        public override string HelpTopic { get { return "MessageStateRunningSuspended"; } }


        public BrUserStateRunningSuspended(UserState state)
            : base(state, TrayStateType.Running)
        {
        }

        public BrUserStateRunningSuspended()
        {
            SetType(UserStateType.UserStateRunningSuspended, TrayStateType.Running, false);
        }

    }

    #endregion


    #region Derived type for Machine when in a Disabled state - disabled

    /// <summary>
    /// Although disabled, this state uses the Running tray type rather than ActionRequired. Its
    /// start time comes from the disabled qualifier.
    /// </summary>
    public class BrUserStateDisabled : BrUserState
    {
        public DateTime StartDateTime { get; private set; }


        public override bool Temporary { get { return false; } }

        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_Disabled; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_Disabled; } }
        public override string HelpTopic { get { return "MessageStateDisabled"; } }


        public BrUserStateDisabled(UserState state)
            : base(state, TrayStateType.Running)
        {
            UserStateDisabledQualifier disabledState;
            // When GetStruct fails, StartDateTime remains default(DateTime).
            if (GetStruct<UserStateDisabledQualifier>(state.qualifier.disabled, out disabledState))
            {
                StartDateTime = Helpers.ParseUnixTime(disabledState.startDateTime);
            }
        }


        public BrUserStateDisabled()
        {
            SetType(UserStateType.UserStateDisabled, TrayStateType.Running, false);
            StartDateTime = DateTime.Now;
        }

        public override String ToString()
        {
            String result = "[";
            result = result + "StartDateTime: " + Helpers.DateTimeLogString(StartDateTime);
            return base.ToString() + result + "]";
        }
    }

    #endregion


    #region Derived type for Machine when in a Stopped state - stopped

    /// <summary>
    /// Uses the ActionRequired tray type. The UserState constructor reads no qualifier, so
    /// StartDateTime stays default(DateTime) there, and ToString logs that value; only the
    /// parameterless constructor sets it to the current time.
    /// </summary>
    public class BrUserStateStopped : BrUserState
    {

        public DateTime StartDateTime { get; private set; }

        public override bool Temporary { get { return false; } }

        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_Stopped; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_Stopped; } }
        public override string HelpTopic { get { return "MessageStateStopped"; } }

        public BrUserStateStopped(UserState state)
            : base(state, TrayStateType.ActionRequired)
        {
        }

        public BrUserStateStopped()
        {
            SetType(UserStateType.UserStateStopped, TrayStateType.ActionRequired, false);
            StartDateTime = DateTime.Now;
        }

        public override String ToString()
        {
            String result = "[";
            result = result + "StartDateTime: " + Helpers.DateTimeLogString(StartDateTime);
            return base.ToString() + result + "]";
        }
    }

    #endregion

    #region Derived type for Machine with no template - no template

    /// <summary>
    /// Keeps the start time and the outcome of the last template creation attempt, and works out
    /// from that attempt's error whether a reboot is needed.
    /// </summary>
    public class BrUserStateNoTemplate : BrUserState
    {
        public DateTime StartDateTime { get; private set; }
        public BrTemplateCreationStatus Status { get; private set; }

        public override bool Temporary { get { return false; } }

        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_NoTemplate; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_NoTemplate; } }
        public override string HelpTopic { get { return "MessageStateNoTemplate"; } }

        public BrUserStateNoTemplate(UserState state)
            : base(state, TrayStateType.ActionRequired)
        {
            UserStateNoTemplateQualifier noTemplateState;
            if (GetStruct<UserStateNoTemplateQualifier>(state.qualifier.noTemplate, out noTemplateState))
            {
                StartDateTime = Helpers.ParseUnixTime(noTemplateState.startDateTime);
                Status = new BrTemplateCreationStatus(noTemplateState.lastTemplateCreateState);
                // Both the permanent and the transient blocked flags of the last error are passed,
                // so either set of flags can call for a reboot.
                NeedsReboot = BlockedFlags.NeedsRebootFor(noTemplateState.lastTemplateCreateState.error.BlockedPermanentFlags,
                                                          noTemplateState.lastTemplateCreateState.error.BlockedTransientFlags);
            }
        }

        public BrUserStateNoTemplate()
        {
            SetType(UserStateType.UserStateNoTemplate, TrayStateType.ActionRequired, false);
            StartDateTime = DateTime.Now;
        }
        
        public override String ToString()
        {
            String result = "[";
            result = result + "StartDateTime: " + Helpers.DateTimeLogString(StartDateTime);
            result = result + ", " + "Status: " + Status;
            return base.ToString() + result + "]";
        }

    }

    #endregion


    #region Derived type for Machine when Blocked Permanently - blockedPermanent

    /// <summary>
    /// The flag value is turned into an ordered list of reasons. Only the first reason sets the
    /// detail text, short text and help topic; the rest appear only in logging and in change
    /// comparison.
    /// </summary>
    public class BrUserStateBlockedPermanent : BrUserStateBlocked
    {
        public List<BlockedPermanentFlags> Reasons { get; private set; }

        /// <summary>
        /// When the ordered list is null or empty, the generic blocked labels and the
        /// MessageStateBlocked topic are used. For an ordered list [A, B], all three strings come
        /// from A.
        /// </summary>
        protected void UpdateReasons(int reasons)
        {
            Reasons = BlockedFlags.GetOrderedBlockedPermanentReasons(reasons);

            if (Reasons != null && Reasons.Count > 0)
            {
                mDetailString = BlockedFlags.GetBlockedPermanentDetailString(Reasons[0]);
                mShortString = BlockedFlags.GetBlockedPermanentShortString(Reasons[0]);
                mHelpTopic = BlockedFlags.GetBlockedPermanentHelpTopic(Reasons[0]);
            }
            else
            {
                mDetailString = ValneMex.Properties.Resources.DetailLabel_BlockedGeneric;
                mShortString = ValneMex.Properties.Resources.ShortLabel_BlockedGeneric;
                mHelpTopic = "MessageStateBlocked";
            }
        }

        /// <summary>
        /// Compares reason lists in order with SequenceEqual. [X, Y] against [X] counts as a
        /// change, two null lists count as no change, and exactly one null list counts as a change.
        /// </summary>
        protected override bool LogDerivedStateChange(BrUserState other)
        {
            BrUserStateBlockedPermanent otherCast = other as BrUserStateBlockedPermanent;
            if (otherCast == null)
            {
                return true;
            }
            else
            {
                if (Reasons != null && otherCast.Reasons != null)
                {
                    return !this.Reasons.SequenceEqual(otherCast.Reasons);
                }
                else
                {
                    if (Reasons == null && otherCast.Reasons == null)
                        return false; //Both null
                    else
                        return true; //Which means one of them is null
                }
            }
        }
    

        public BrUserStateBlockedPermanent(UserState state)
            : base(state)
        {
            UserStateBlockedPermanentQualifier blockedPermState;
            if (GetStruct<UserStateBlockedPermanentQualifier>(state.qualifier.blockedPermanent, out blockedPermState))
            {
                StartDateTime = Helpers.ParseUnixTime(blockedPermState.startDateTime);
                UpdateReasons((int)blockedPermState.reason);
                // Only the permanent reason is passed; the transient side is given as None, so
                // transient flags never affect NeedsReboot here.
                NeedsReboot = BlockedFlags.NeedsRebootFor((Int32)blockedPermState.reason, (Int32)BlockedTransientFlags.BlockedTransientFlagNone);
            }
        }

        /// <summary>
        /// Builds the state from a single flag value without a UserState. Only the type and the
        /// reason-driven strings are set here.
        /// </summary>
        public BrUserStateBlockedPermanent(BlockedPermanentFlags reason)
        {
            SetType(UserStateType.UserStateBlockedPermanent, TrayStateType.ActionRequired, false);
            UpdateReasons((int)reason);
        }

        public override String ToString()
        {
            System.Text.StringBuilder reasonsString = new System.Text.StringBuilder();
            // A null Reasons list logs as an empty list. Each flag is followed by ", ", including
            // the last one.
            foreach (BlockedPermanentFlags flag in Reasons ?? new List<BlockedPermanentFlags>())
            {
                reasonsString.AppendFormat("{0}, ", flag);
            }

            return base.ToString() + "[Reasons: " + reasonsString.ToString() + "]";
        }
    }

    #endregion


    #region Derived type for Machine when in a Blocked state - blocked (temporary)

    /// <summary>
    /// Same structure as the permanent blocked state, using the transient flag set and its own
    /// label lookups.
    /// </summary>
    public class BrUserStateBlockedTransient : BrUserStateBlocked
    {
        public List<BlockedTransientFlags> Reasons { get; private set; }

        protected void UpdateReasons(int reasons)
        {
            Reasons = BlockedFlags.GetOrderedBlockedTransientReasons(reasons);

            if (Reasons != null && Reasons.Count > 0)
            {
                mDetailString = BlockedFlags.GetBlockedTransientDetailString(Reasons[0]);
                mShortString = BlockedFlags.GetBlockedTransientShortString(Reasons[0]);
                mHelpTopic = BlockedFlags.GetBlockedTransientHelpTopic(Reasons[0]);
            }
            else
            {
                mDetailString = ValneMex.Properties.Resources.DetailLabel_BlockedGeneric;
                mShortString = ValneMex.Properties.Resources.ShortLabel_BlockedGeneric;
                mHelpTopic = "MessageStateBlocked";
            }
        }

        protected override bool LogDerivedStateChange(BrUserState other)
        {
            BrUserStateBlockedTransient otherCast = other as BrUserStateBlockedTransient;
            if (otherCast == null)
            {
                return true;
            }
            else
            {
                if (Reasons != null && otherCast.Reasons != null)
                {
                    return !this.Reasons.SequenceEqual(otherCast.Reasons);
                }
                else
                {
                    if (Reasons == null && otherCast.Reasons == null)
                        return false; //Both null
                    else
                        return true; //Which means one of them is null
                }
            }
        }



        public BrUserStateBlockedTransient(UserState state)
            : base(state)
        {
            UserStateBlockedTransientQualifier blockedTranState;
            if (GetStruct<UserStateBlockedTransientQualifier>(state.qualifier.blockedTransient, out blockedTranState))
            {
                StartDateTime = Helpers.ParseUnixTime(blockedTranState.startDateTime);
                UpdateReasons((int)blockedTranState.reason);
                // Mirrors the permanent case: the permanent side is passed as None, so only
                // transient reasons affect NeedsReboot.
                NeedsReboot = BlockedFlags.NeedsRebootFor((Int32)BlockedPermanentFlags.BlockedPermanentFlagNone, (Int32)blockedTranState.reason);
                // The block counts as expected only when the reason value equals MachineIdChanged
                // exactly. A combined flag value that includes MachineIdChanged with other bits
                // gives false.
                IsExpected = (blockedTranState.reason == BlockedTransientFlags.MachineIdChanged) ? true : false;
            }
        }

        public BrUserStateBlockedTransient(BlockedTransientFlags reason)
        {
            SetType(UserStateType.UserStateBlockedTransient, TrayStateType.ActionRequired, false);
            UpdateReasons((int)reason);
        }

        public override String ToString()
        {
            System.Text.StringBuilder reasonsString = new System.Text.StringBuilder();
            foreach (BlockedTransientFlags flag in Reasons ?? new List<BlockedTransientFlags>())
            {
                reasonsString.AppendFormat("{0}, ", flag);
            }

            return base.ToString() + "[Reasons: " + reasonsString.ToString() + "]";
        }

    }

    #endregion
    
    #region Derived types for Machine Checking Prerequisites

    /// <summary>
    /// The checking types differ only in their labels and in which qualifier field supplies the
    /// progress value. When GetStruct fails, Progress is left as the base class set it.
    /// </summary>
    public class BrUserStateCheckingRequirement : BrUserStateChecking
    {
        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_CheckingRequirement; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_CheckingRequirement; } }
        public override string HelpTopic { get { return "MessageStateCheckingRequirement"; } }

        public BrUserStateCheckingRequirement(UserState state)
            : base(state)
        {
            UserStateCheckingRequirementQualifier checkingReqState;
            if (GetStruct<UserStateCheckingRequirementQualifier>(state.qualifier.checkingRequirement, out checkingReqState))
            {
                Progress = new BrStateProgress(checkingReqState.progress);
            }
        }

        public BrUserStateCheckingRequirement()
        {
            SetType(UserStateType.UserStateCheckingRequirement, TrayStateType.SystemConfiguring, false);
        }
    }

    #endregion

    #region Derived types for Machine Checking to see if template exists

    /// <summary>
    /// Shares its detail text, short text and help topic with BrUserStateCheckingMachineStatus. The
    /// two are told apart only by their state type and qualifier field.
    /// </summary>
    public class BrUserStateCheckingTemplate : BrUserStateChecking
    {
        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_CheckingStatus; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_CheckingStatus; } }
        public override string HelpTopic { get { return "MessageStateCheckingStatus"; } }

        public BrUserStateCheckingTemplate(UserState state)
            : base(state)
        {
            UserStateCheckingTemplateQualifier checkingTmplState;
            if (GetStruct<UserStateCheckingTemplateQualifier>(state.qualifier.checkingTemplate, out checkingTmplState))
            {
                Progress = new BrStateProgress(checkingTmplState.progress);
            }
        }

        public BrUserStateCheckingTemplate()
        {
            SetType(UserStateType.UserStateCheckingTemplate, TrayStateType.SystemConfiguring, false);
        }
    }

    #endregion

    #region Derived types for Machine Checking Machine Status

    public class BrUserStateCheckingMachineStatus : BrUserStateChecking
    {
        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_CheckingStatus; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_CheckingStatus; } }
        public override string HelpTopic { get { return "MessageStateCheckingStatus"; } }

        public BrUserStateCheckingMachineStatus(UserState state)
            : base(state)
        {
            UserStateCheckingMachineStatusQualifier checkingMachine;
            if (GetStruct<UserStateCheckingMachineStatusQualifier>(state.qualifier.checkingMachineStatus, out checkingMachine))
            {
                Progress = new BrStateProgress(checkingMachine.progress);
            }
        }

        public BrUserStateCheckingMachineStatus()
        {
            SetType(UserStateType.UserStateCheckingMachineStatus, TrayStateType.SystemConfiguring, false);
        }
    }

    #endregion

    #region Derived type for Machine Pending AutoUpdates

    /// <summary>
    /// Follows the checking pattern, taking its progress from the pendingAutoUpdates qualifier and
    /// using the SystemConfiguring tray type.
    /// </summary>
    public class BrUserStatePendingAutoUpdates : BrUserStateChecking
    {
        public override string DetailString { get { return ValneMex.Properties.Resources.DetailLabel_PendingAutoUpdates; } }
        public override string ShortString { get { return ValneMex.Properties.Resources.ShortLabel_PendingAutoUpdates; } }
        public override string HelpTopic { get { return "MessageStatePendingAutoUpdates"; } }

        public BrUserStatePendingAutoUpdates(UserState state)
            : base(state)
        {
            UserStatePendingAutoUpdatesQualifier checkingMachine;
            if (GetStruct<UserStatePendingAutoUpdatesQualifier>(state.qualifier.pendingAutoUpdates, out checkingMachine))
            {
                Progress = new BrStateProgress(checkingMachine.progress);
            }
        }

        public BrUserStatePendingAutoUpdates()
        {
            SetType(UserStateType.UserStatePendingAutoUpdates, TrayStateType.SystemConfiguring, false);
        }
    }

    #endregion


    #region Derived type for Machine when in Running state with new template being created in the foreground that blocks boot

    /// <summary>
    /// A templating state that also keeps the overall template creation status. Its display strings
    /// switch between the paused progress text and fixed foreground labels.
    /// </summary>
    public class BrUserStateForegroundTemplating : BrUserStateTemplating
    {
        public BrTemplateCreationStatus Status { get; private set; }


        /// <summary>
        /// The base call comes first, so ProgressDescription is fresh before it is copied. When
        /// paused, the progress text becomes both the detail and short string; otherwise fixed
        /// initializing labels are used.
        /// </summary>
        protected override void UpdateDescriptions()
        {
            base.UpdateDescriptions();

            if (this.IsPaused)
            {
                mDetailString = ProgressDescription;
                mShortString = ProgressDescription;
                mHelpTopic = "MessageStateFgTemplatingPaused";
            }
            else
            {
                mDetailString = ValneMex.Properties.Resources.DetailLabel_TemplatingForeground;
                mShortString = ValneMex.Properties.Resources.InitLabel_Initializing;
                mHelpTopic = "MessageStateFgTemplating";
            }
        }


        /// <summary>
        /// The status, the progress and the descriptions are all filled only when the qualifier is
        /// read. If GetStruct fails, the display strings stay empty and ProgressDescription keeps
        /// the please-wait text.
        /// </summary>
        public BrUserStateForegroundTemplating(UserState state)
            : base(state, TrayStateType.SystemConfiguring)
        {
            UserStateForegroundTemplatingQualifier tmplState;
            if (GetStruct<UserStateForegroundTemplatingQualifier>(state.qualifier.foregroundTemplating, out tmplState))
            {
                Status = new BrTemplateCreationStatus(tmplState.state);

                // The overall state, the current user's SID and the covering template pointer are
                // passed together, so SetUserProgress can prefer the user's own request over the
                // overall flags.
                SetUserProgress(tmplState.state, tmplState.currentUserData.userSid, tmplState.currentUserData.coveringTemplateState);

                UpdateDescriptions();
            }
        }

        /// <summary>
        /// Sets the progress state and figures directly without SetUserProgress. Status is
        /// therefore never set and logs as null.
        /// </summary>
        public BrUserStateForegroundTemplating(TemplateProgressState progressState,
                                               Int32 percent,
                                               Int32 secsLeft)
        {
            SetType(UserStateType.UserStateForegroundTemplating, TrayStateType.SystemConfiguring, false);

            this.ProgressState = progressState;
            Progress = new BrStateProgress(percent, secsLeft);

            this.UpdateDescriptions();
        }

        public override string ToString()
        {
            String result = "[";
            result = result + "Status: " + Status;
            return base.ToString() + result + "]";
        }
    }
    #endregion

}
