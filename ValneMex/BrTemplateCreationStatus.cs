/*
 * Builds a template-creation status from a creation-data record. The base class gets the start
 * time, the error code and failed and cancelled flags derived from the state bits. The blocked
 * masks are split into ordered reason lists through BlockedFlags. When any blocked reason is
 * present, both error strings are replaced by the short label of the first one, permanent before
 * transient. A second constructor produces a placeholder with no reasons.
 */
using Bralara;
using ManageabilityLib;
using System.Collections.Generic;

namespace ValneMex
{
    public class BrTemplateCreationStatus : BrTemplateActionStatus
    {
        public OverallTemplateCreateStateFlags State { get; private set; }
        public List<BlockedPermanentFlags> BlockedPermanentReasons { get; private set; }
        public List<BlockedTransientFlags> BlockedTransientReasons { get; private set; }

        public BrTemplateCreationStatus(OverallTemplateCreateData status)
            : base(Helpers.ParseUnixTime(status.latestCreationTime),
                    (int)status.error.CreationErrorCode,
                    HasFailed(status.state),
                    HasCancelled(status.state))
        {
            State = status.state;
            // Both lists are in ascending flag value, so index 0 in GetBlockedString is the
            // lowest-valued set reason.
            BlockedPermanentReasons = BlockedFlags.GetOrderedBlockedPermanentReasons(status.error.BlockedPermanentFlags);
            BlockedTransientReasons = BlockedFlags.GetOrderedBlockedTransientReasons(status.error.BlockedTransientFlags);
        }

        /// <summary>
        /// Placeholder that stamps the current local time and error code 2. Its lists are empty
        /// because a mask of 0 yields no reasons, so GetBlockedString returns null and the base
        /// error strings apply.
        /// </summary>
        public BrTemplateCreationStatus(bool failed, bool cancelled)
            : base(System.DateTime.Now,
                    2,
                    failed,
                    cancelled)
        {
            // Dummy data
            State = OverallTemplateCreateStateFlags.OverallTemplateCreateStateNone;
            BlockedPermanentReasons = BlockedFlags.GetOrderedBlockedPermanentReasons(0);
            BlockedTransientReasons = BlockedFlags.GetOrderedBlockedTransientReasons(0);
        }

        public override string ErrorString
        {
            get { return GetBlockedString() ?? base.ErrorString; }
        }

        /// <summary>
        /// Returns the same user-facing short label as ErrorString when a reason exists; only
        /// statuses with no blocked reason get the base developer text.
        /// </summary>
        public override string ErrorStringDev
        {
            get { return GetBlockedString() ?? base.ErrorStringDev; }
        }

        /// <summary>
        /// Runs on each property read rather than being cached, so an unmapped reason logs a
        /// warning from BlockedFlags on every read. Example: with permanent reasons [A] and
        /// transient reasons [B], the result is A's short label. With both lists empty it is null,
        /// and the callers fall back to the base text.
        /// </summary>
        private string GetBlockedString()
        {
            // Show permanent string first, if any
            if (this.BlockedPermanentReasons.Count > 0)
            {
                return BlockedFlags.GetBlockedPermanentShortString(this.BlockedPermanentReasons[0]);
            }

            // Show failed transient string
            if (this.BlockedTransientReasons.Count > 0)
            {
                return BlockedFlags.GetBlockedTransientShortString(this.BlockedTransientReasons[0]);
            }

            // Don't override
            return null;
        }

        /// <summary>
        /// A state of 0 returns false before any bit test. Otherwise the Errored bit or the Blocked
        /// bit counts as failed, so a blocked creation reports Failed.
        /// </summary>
        private static bool HasFailed(OverallTemplateCreateStateFlags state)
        {
            if (state == 0)
            {
                // Not started
                return false;
            }

            return ((state & OverallTemplateCreateStateFlags.OverallTemplateCreateStateErrored) == OverallTemplateCreateStateFlags.OverallTemplateCreateStateErrored) || ((state & OverallTemplateCreateStateFlags.OverallTemplateCreateStateBlocked) == OverallTemplateCreateStateFlags.OverallTemplateCreateStateBlocked);
        }

        /// <summary>
        /// True only when the Canceled bit is set. The base constructor can still mark the status
        /// cancelled from error code 23.
        /// </summary>
        private static bool HasCancelled(OverallTemplateCreateStateFlags state)
        {
            if (state == 0)
            {
                // Not started
                return false;
            }

            return ((state & OverallTemplateCreateStateFlags.OverallTemplateCreateStateCanceled) == OverallTemplateCreateStateFlags.OverallTemplateCreateStateCanceled);
        }

        /// <summary>
        /// Each flag is followed by a comma and a space, so the text keeps a trailing separator
        /// before the closing bracket, as in [State: X, BlockedPermanent: A, ]. The base part comes
        /// first, with its own brackets.
        /// </summary>
        public override string ToString()
        {
            string str = "[";

            str += "State: " + State + ", ";

            if (this.BlockedPermanentReasons.Count > 0)
            {
                str += "BlockedPermanent: ";
                foreach (var flag in this.BlockedPermanentReasons)
                {
                    str += flag + ", ";
                }
            }

            if (this.BlockedTransientReasons.Count > 0)
            {
                str += "BlockedTransient: ";
                foreach (var flag in this.BlockedTransientReasons)
                {
                    str += flag + ", ";
                }
            }

            return base.ToString() + str + "]";
        }
    }
}
