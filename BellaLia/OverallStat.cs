/*
 * Tallies a set of VM details in a single pass: one counter per basic state, and, for VMs that
 * show a thumbnail, one counter per kind of active application. It then formats a summary line
 * that lists only the nonzero state counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BellaLia
{
    /// <summary>
    /// The counters are public fields, so callers read them directly after construction.
    /// </summary>
    public class OverallStat
    {
        public int mVmsTotal = 0;

        /// <summary>
        /// Sum of the three kind counters, set after the loop. Thumbnail VMs with other app types
        /// count toward none of them, so this can be lower than the total.
        /// </summary>
        public int mVmsKindInUse = 0;
        public int mVmsKindBrowser = 0;
        public int mVmsKindDocument = 0;
        public int mVmsKindPreview = 0;
        public int mVmsUnknown = 0;

        public int mVmsInit = 0;
        public int mVmsRunning = 0;
        public int mVmsCPUThrottling = 0;
        public int mVmsLowPriority = 0;
        public int mVmsPaused = 0;
        public int mVmsSuspended = 0;
        public int mVmsAborted = 0;
        public int mVmsDestroyed = 0;

        /// <summary>
        /// Each detail raises the total and exactly one state counter, with unmatched states going
        /// to mVmsUnknown. Kind counts come only from VMs whose ShowThumbnail is true.
        /// </summary>
        public OverallStat(IEnumerable<VmDetail> vmDetails)
        {
            foreach (VmDetail detail in vmDetails)
            {
                ++mVmsTotal;

                switch (detail.BasicState)
                {
                    case ManageabilityLib.VMBasicState.VMBasicStateInit:
                        ++mVmsInit;
                        break;
                    case ManageabilityLib.VMBasicState.VMBasicStateRunning:
                        ++mVmsRunning;
                        break;
                    case ManageabilityLib.VMBasicState.VMBasicStateRunningCPUThrottling:
                        ++mVmsCPUThrottling;
                        break;
                    case ManageabilityLib.VMBasicState.VMBasicStateRunningLowPriority:
                        ++mVmsLowPriority;
                        break;
                    case ManageabilityLib.VMBasicState.VMBasicStatePaused:
                        ++mVmsPaused;
                        break;
                    case ManageabilityLib.VMBasicState.VMBasicStateSuspended:
                        ++mVmsSuspended;
                        break;
                    case ManageabilityLib.VMBasicState.VMBasicStateAborted:
                        ++mVmsAborted;
                        break;
                    case ManageabilityLib.VMBasicState.VMBasicStateDestroyed:
                        ++mVmsDestroyed;
                        break;
                    default:
                        ++mVmsUnknown;
                        break;
                }
                if (detail.ShowThumbnail)
                {
                    switch (detail.ActiveType)
                    {
                        case ManageabilityLib.AppType.AppTypeBrowserIE:
                        case ManageabilityLib.AppType.AppTypeBrowserFirefox:
                        case ManageabilityLib.AppType.AppTypeBrowserChrome:
                        case ManageabilityLib.AppType.AppTypeBLP:
                            ++mVmsKindBrowser;
                            break;
                        case ManageabilityLib.AppType.AppTypeUntrustedDoc:
                            ++mVmsKindDocument;
                            break;
                        case ManageabilityLib.AppType.AppTypeUntrustedPreview:
                            ++mVmsKindPreview;
                            break;
                        default:
                            break;
                    }
                }
            }

            mVmsKindInUse = mVmsKindBrowser + mVmsKindDocument + mVmsKindPreview;
        }

        /// <summary>
        /// Zero and negative counts are skipped, so absent states do not clutter the summary.
        /// </summary>
        static void AddNonZeroValue(ref List<String> details, String key, int value)
        {
            if (value > 0)
                details.Add(String.Format("{0}: {1}", key, value.ToString()));
        }

        /// <summary>
        /// Always starts with the total, followed in fixed order by the nonzero state counts in
        /// parentheses. For example, 3 VMs with 2 running and 1 paused give "&lt;total label&gt;: 3
        /// (&lt;running&gt;: 2, &lt;paused&gt;: 1)". An empty input gives the total 0 with no
        /// parentheses.
        /// </summary>
        public string VmStateSummary()
        {
            string state = String.Format("{0}: {1}", Properties.Resources.TotalMicroVMs, mVmsTotal);
            List<string> details = new List<string>();

            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateRunningText, mVmsRunning);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStatePausedText, mVmsPaused);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateSuspendedText, mVmsSuspended);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateAbortedText, mVmsAborted);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateDestroyedText, mVmsDestroyed);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateInitText, mVmsInit);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateUnknownText, mVmsUnknown);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateCPUThrottling, mVmsCPUThrottling);
            AddNonZeroValue(ref details, Properties.InvariantResources.VmBasicStateLowPriority, mVmsLowPriority);
            if (details.Count > 0)
            {
                state += " (";
                state += String.Join(", ", details.ToArray());
                state += ")";
            }
            return state;
        }
    }
}
