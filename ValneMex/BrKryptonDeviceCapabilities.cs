/*
 * Builds a read-only list of system-info entries for a device: extra entries that are fetched once
 * and cached, followed by entries derived from the given capabilities.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ValneMex
{
    public class BrKryptonDeviceCapabilities
    {
        public ReadOnlyCollection<SystemInfoEntry> SystemInfoList { get; private set; }

        /// <summary>
        /// Static, so every instance shares it; it is filled on the first construction and reused
        /// after that without fetching again.
        /// </summary>
        private static List<SystemInfoEntry> mExtraInfo = null;

        public BrKryptonDeviceCapabilities(ManageabilityLib.KryptonDeviceCapabilities caps, SystemInfo.VersionFormat format)
        {
            var sysinfo = new SystemInfo(Bralara.Log.DefaultLog(), format);

            if (mExtraInfo == null)
            {
                mExtraInfo = sysinfo.FetchExtraInfo();
            }

            var infos = new List<SystemInfoEntry>();
            // Extra entries come first and capability entries follow, in that order.
            infos.AddRange(mExtraInfo);
            infos.AddRange(sysinfo.GetSystemInfoEntries(caps));
            SystemInfoList = new ReadOnlyCollection<SystemInfoEntry>(infos);
        }
    }
}
