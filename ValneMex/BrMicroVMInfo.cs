/*
 * Holds a snapshot of one micro-VM copied from ManageabilityLib.MicroVMInfo: identity, template
 * names, state, network containment, runtime stats marshalled into a managed list, and activation
 * times converted from milliseconds to TimeSpan. ToString formats a subset of these for logging.
 */
using System;

namespace ValneMex
{
    public class BrMicroVMInfo
    {
        public Int64 ActiveAppId { get; private set; }
        public BrMicroVMInfoRuntimeStats RuntimeStats { get; private set; }
        public String Stage1TemplateName { get; private set; }
        public String Stage2TemplateName { get; private set; }
        public ManageabilityLib.VMBasicState BasicState { get; private set; }
        public ManageabilityLib.VMDetailState DetailState { get; private set; }
        /// <summary>
        /// True exactly when the first-activation elapsed time is 0 ms; it is derived here, not
        /// reported directly.
        /// </summary>
        public bool IsIdle { get; private set; }
        public TimeSpan FirstActivationTimeSpan { get; private set; }
        public TimeSpan LastActivationTimeSpan { get; private set; }
        public Int64 Id { get; private set; }
        public String Name { get; private set; }
        public ManageabilityLib.BralaraNetworkContainmentType NetworkStatus { get; private set; }

        public BrMicroVMInfo(ManageabilityLib.MicroVMInfo info)
        {
            ActiveAppId = info.activeAppId;
            // Runtime stats are read from unmanaged memory right here, during construction, so the
            // pointer inside info must still be valid at this point.
            RuntimeStats = new BrMicroVMInfoRuntimeStats(info.runtimeStats);
            Stage1TemplateName = info.stage1TemplateName;
            Stage2TemplateName = info.stage2TemplateName;
            BasicState = info.VMBasicState;
            DetailState = info.VMDetailState;
            IsIdle = (info.vmFirstActivationElapsedMs == 0);
            // E.g. 1500 ms becomes a TimeSpan of 1.5 seconds.
            FirstActivationTimeSpan = TimeSpan.FromMilliseconds(info.vmFirstActivationElapsedMs);
            LastActivationTimeSpan = TimeSpan.FromMilliseconds(info.vmLastActivationElapsedMs);
            Id = info.vmId;
            Name = info.vmName;
            NetworkStatus = info.vmNetworkStatus;
        }

        public override String ToString()
        {
            String str = "[";
            str += "ActiveAppId: " + ActiveAppId;
            str += ", BasicState: " + BasicState;
            str += ", DetailState: " + DetailState;
            // Only the first activation is printed, as total milliseconds; template names, the
            // idle flag and the stats are left out.
            str += ", FirstActivationSpan: " + FirstActivationTimeSpan.TotalMilliseconds;
            str += ", Id: " + Id;
            str += ", Name: " + Name;
            str += ", NetworkStatus: " + NetworkStatus;
            return base.ToString() + str + "]";
        }
    } // class BrMicroVMInfo
}
