/*
 * Builds a tray-facing user state for background templating, either from a native UserState whose
 * qualifier is unpacked or from progress values given directly. Both constructors end by calling
 * UpdateDescriptions, which picks the detail text, short text and help topic from the paused,
 * in-progress and cancelling flags. When everything is protected and no work is under way, the
 * tray type is switched to Running.
 */
using System;
using System.Text;

using Bralara;
using ManageabilityLib;

namespace ValneMex
{
    public class BrUserStateBackgroundTemplating : BrUserStateTemplating
    {
        public BrTemplateCreationStatus Status { get; private set; }
        public BrSystemImage CurrentlyRunningSysImg { get; private set; }
        public DateTime StartDateTime { get; private set; }
        public string RunningSinceString { get { return Helpers.DateTimeUserString(StartDateTime); } }

        /// <summary>
        /// The base runs first, and then all three strings are replaced. Pausing takes priority: if
        /// the current user paused, or another user paused while the current user is not yet
        /// initialized, the progress description is shown. Otherwise, in-progress or cancelling
        /// gives the templating labels, and any other case falls back to the running labels.
        /// </summary>
        protected override void UpdateDescriptions()
        {
            base.UpdateDescriptions();

            if (CurrentUserPaused || (OtherUserPaused && !CurrentUserInitialized))
            {
                mDetailString = ProgressDescription;
                mShortString = ProgressDescription;
                mHelpTopic = "MessageStateBgTemplatingPaused";
            }
            else if (CurrentUserInProgress || CurrentUserCancelling)
            {
                mDetailString = ValneMex.Properties.Resources.DetailLabel_TemplatingBackground;
                mShortString = ValneMex.Properties.Resources.InitLabel_Initializing;
                mHelpTopic = "MessageStateBgTemplating";
            }
            else
            {
                mDetailString = ValneMex.Properties.Resources.DetailLabel_Running;
                mShortString = ValneMex.Properties.Resources.ShortLabel_Running;
                mHelpTopic = "MessageStateRunning";
            }
        }

        public BrUserStateBackgroundTemplating(UserState state)
            : base(state, TrayStateType.SystemConfiguring)
        {
            UserStateBackgroundTemplatingQualifier qualifier;

            // If the qualifier cannot be read, the properties keep their default values and
            // UpdateDescriptions is not called here.
            if (GetStruct(state.qualifier.backgroundTemplating, out qualifier))
            {
                Status = new BrTemplateCreationStatus(qualifier.backupTemplateCreate);
                CurrentlyRunningSysImg = new BrSystemImage(qualifier.currentlyRunningTemplateInfo);
                SetUserProgress(qualifier.backupTemplateCreate, qualifier.currentUserData.userSid, qualifier.currentUserData.coveringTemplateState);
                // latestCreationTime is read as Unix time; RunningSinceString formats the result
                // for display.
                StartDateTime = Helpers.ParseUnixTime(qualifier.backupTemplateCreate.latestCreationTime);

                UpdateDescriptions();

                // Make sure it is not talking about templating if nothing is happening.
                if (AllProtected && !CurrentUserInProgress && !CurrentUserCancelling)
                {
                    // Only the tray type changes; the description strings chosen just above are
                    // kept.
                    TrayUIState = TrayStateType.Running;
                }
            }
        }

        /// <summary>
        /// Builds a state without native data, with both protection modes set to protected, a
        /// usable template, and the start time set to the local time now.
        /// </summary>
        public BrUserStateBackgroundTemplating(BrUserStateTemplating.TemplateProgressState progressState, int percent, int secsLeft)
        {
            SetType(ManageabilityLib.UserStateType.UserStateBackgroundTemplating, TrayStateType.SystemConfiguring, true);

            ProgressState = progressState;
            Progress = new BrStateProgress(percent, secsLeft);
            CurrentUserTemplateState = UserTemplateState.UsableTemplate;
            DocsProtected = ProtectionMode.ProtectedMode;
            BrowsingProtected = ProtectionMode.ProtectedMode;
            StartDateTime = DateTime.Now;
            UpdateDescriptions();
        }

        /// <summary>
        /// The result is the base string followed by a bracketed part, for example base text +
        /// "[Status: x, CurrentlyRunningSysImg: y, StartDateTime: z]".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("[");
            sb.Append("Status: " + Status);
            sb.Append(", CurrentlyRunningSysImg: " + CurrentlyRunningSysImg);
            sb.Append(", StartDateTime: " + Helpers.DateTimeLogString(StartDateTime));
            return base.ToString() + sb.ToString() + "]";
        }

    }
}
