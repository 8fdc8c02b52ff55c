/*
 * Builds the rows of a system requirements report as SystemInfoEntry objects. FetchExtraInfo asks
 * WMI for the operating system caption and processor names. GetSystemInfoEntries looks up entries
 * of a KryptonDeviceCapabilities list by name and turns flags, memory and disk sizes, and
 * application versions into rows with supported markers. Both paths share the VersionFormat chosen
 * at construction, which decides how versions and unsupported applications are shown. A missing
 * capability never stops the report: each lookup falls back to false, 0 or an empty string.
 */
using Bralara;
using ManageabilityLib;
using System;
using System.Collections.Generic;
using System.Management;

namespace ValneMex {
    public class SystemInfo {
        private Log mLog;
        private VersionFormat mFormat;

        /// <summary>
        /// The format is fixed for the object's life; every version string and the
        /// unsupported-application markers depend on it.
        /// </summary>
        public SystemInfo(Log log, VersionFormat format) {
            mLog = log;
            mFormat = format;
        }

        /// <summary>
        /// Software rows come first, then hardware, each in its own try block, so a WMI failure in
        /// one still returns the other's rows. Rows added before an exception stay in the list,
        /// because both helpers append to it directly.
        /// </summary>
        public List<SystemInfoEntry> FetchExtraInfo() {
            List<SystemInfoEntry> results = new List<SystemInfoEntry>();
            try {
                GetSoftwareInfo(results);
            } catch (Exception ex) {
                if (mLog != null) {
                    mLog.Error("Unexpected exception fetching software info: " + ex);
                }
            }

            try {
                GetHardwareInfo(results);
            } catch (Exception ex) {
                if (mLog != null) {
                    mLog.Error("Unexpected exception fetching hardware info: " + ex);
                }
            }

            return results;
        }

        #region Local

        /// <summary>
        /// Adds one row per Win32_Processor instance, so a machine with two processor packages
        /// reports two CPU rows. A null Name would throw here, and FetchExtraInfo would catch and
        /// log it.
        /// </summary>
        private void GetHardwareInfo(List<SystemInfoEntry> output) {
            using (ManagementObjectSearcher mosProc = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_Processor"))) {
                foreach (ManagementBaseObject objCpu in mosProc.Get()) {
                    SystemInfoEntry entry = new SystemInfoEntry(Properties.Resources.HardwareCPU, objCpu["Name"].ToString(), false, true);
                    entry.DisplaySupported = null;
                    output.Add(entry);
                }
            }
        }

        private void GetSoftwareInfo(List<SystemInfoEntry> output) {
            using (ManagementObjectSearcher mosOS = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem"))) {
                // The caption is trimmed and, when CSDVersion is present and non-blank, joined to
                // it with a comma. For example, "Windows 7 Enterprise " with "Service Pack 1"
                // gives "Windows 7 Enterprise, Service Pack 1". An instance with no caption adds
                // no row.
                foreach (ManagementBaseObject objOS in mosOS.Get()) {
                    object dispName = objOS["Caption"];
                    object csdVer = objOS["CSDVersion"];
                    if (dispName != null) {
                        string dn = dispName.ToString().Trim();
                        if (csdVer != null) {
                            string csd = csdVer.ToString().Trim();
                            if (csd != "") {
                                dn = string.Format("{0}, {1}", dn, csd);
                            }
                        }

                        SystemInfoEntry entry = new SystemInfoEntry(Properties.Resources.VersionOS, dn, true, true);
                        entry.DisplaySupported = null;
                        output.Add(entry);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Scans in list order for the first capability whose name equals capName exactly, case
        /// included. It throws when none matches, and the generic overload below turns that
        /// exception into a default value.
        /// </summary>
        private static IKryptonDeviceCapability GetCapByName(KryptonDeviceCapabilities caps, string capName) {
            string name;
            foreach (IKryptonDeviceCapability cap in caps.caps) {
                cap.GetName(out name);
                if (name == capName) {
                    return cap;
                }
            }
            throw new Exception("Capability " + capName + " not found");
        }

        /// <summary>
        /// Performs the same scan without throwing; it is used to add optional rows only when the
        /// capability is reported at all, whatever its value.
        /// </summary>
        private static bool HasCapability(KryptonDeviceCapabilities caps, string capName) {
            string name;
            foreach (IKryptonDeviceCapability cap in caps.caps) {
                cap.GetName(out name);
                if (name == capName) {
                    return true;
                }
            }
            return false;
        }

        delegate T Getter<T>(IKryptonDeviceCapability cap);

        /// <summary>
        /// Any exception, whether the name is missing or the getter itself fails, is logged and
        /// replaced by defaultValue. Callers therefore cannot tell an absent capability from one
        /// that holds the default.
        /// </summary>
        private T GetCapByName<T>(KryptonDeviceCapabilities caps, string capName, Getter<T> getter, T defaultValue) {
            try {
                IKryptonDeviceCapability cap = GetCapByName(caps, capName);
                return getter(cap);
            } catch {
                mLog.Error("Unable to get device capability " + capName + " - using default value");
                return defaultValue;
            }
        }

        private bool GetBoolCapByName(KryptonDeviceCapabilities caps, string capName) {
            return GetCapByName(caps, capName, delegate(IKryptonDeviceCapability cap) {
                int boolVal;
                cap.GetBoolValue(out boolVal);
                return (boolVal != 0);
            }, false);
        }

        private int GetIntCapByName(KryptonDeviceCapabilities caps, string capName) {
            return GetCapByName(caps, capName, delegate(IKryptonDeviceCapability cap) {
                int val;
                cap.GetIntValue(out val);
                return val;
            }, 0);
        }

        /// <summary>
        /// A missing capability reads as an empty string, which DisplayVersion turns into null,
        /// meaning not installed.
        /// </summary>
        private string GetStringCapByName(KryptonDeviceCapabilities caps, string capName) {
            return GetCapByName(caps, capName, delegate(IKryptonDeviceCapability cap) {
                string val;
                cap.GetStringValue(out val);
                return val;
            }, "");
        }

        /// <summary>
        /// The row's value is the yes or no text and its IsSupported equals that same boolean; a
        /// missing capability, or any nonzero-false mismatch, shows as no and unsupported.
        /// </summary>
        private SystemInfoEntry MakeSystemInfoEntryFromCap(KryptonDeviceCapabilities caps, string description, string boolCapName, bool software, bool softRequirement) {
            bool val = GetBoolCapByName(caps, boolCapName);

            return new SystemInfoEntry(description, Helpers.BoolToYesNo(val), software, softRequirement) {
                IsSupported = val
            };
        }

        /// <summary>
        /// Rows come out in a fixed order: processor and firmware checks, memory, disk, VSS,
        /// optional Office components, then application versions. Rows for optional applications
        /// are added only when a version is found. The Office, PDF and VersionIE rows are always
        /// added, possibly with a null value.
        /// </summary>
        public List<SystemInfoEntry> GetSystemInfoEntries(KryptonDeviceCapabilities caps) {
            // Make the returned vector
            List<SystemInfoEntry> results = new List<SystemInfoEntry>();
            SystemInfoEntry entry = null;

            results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.HardwareVTInCPU, "CPUID_VT", false, false));

            results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.HardwareVTInBios, "BIOS_VT", false, false));

            // IntPtr.Size is the pointer size of the running process, so these PAE rows appear in
            // any 32-bit process, including one running on a 64-bit system.
            if (IntPtr.Size == 4) {
                // It's a 32 bits OS, PAE and PAEInBios are requirements
                results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.HardwarePAESupported, "PAE", false, false));
                results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.HardwarePAEInBios, "BIOS_PAE", false, false));
            }

            results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.HardwareNXInBios, "BIOS_NX", false, false));

            results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.HardwareEPTInCPU, "EPT", false, false));

            // The AMD row appears only when the AMD capability is true, so whenever it is shown it
            // reads yes and supported.
            if (GetBoolCapByName(caps, "AMD")) {
                results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.HardwareSupportedAMDCPUFamily, "AMD", false, false));
            }

            int mem = GetIntCapByName(caps, "MEM_MB");
            entry = new SystemInfoEntry(Properties.Resources.HardwarePhysicalMemory, mem + " " + Properties.Resources.SizeMegabyte, false, false);
            // 3584 MB is 3.5 GB. For example, 2048 MB is flagged unsupported with 3584, the
            // megabyte text and Required shown as the requirement; a missing MEM_MB reads as 0 and
            // fails too.
            if (mem < 3584) {
                entry.IsSupported = false;
                entry.DisplaySupported = 3584 + " " + Properties.Resources.SizeMegabyte + " " + Properties.Resources.Required;
            }
            results.Add(entry);

            int free = GetIntCapByName(caps, "DISKFREE_MB");
            entry = new SystemInfoEntry(Properties.Resources.HardwareFreeDisk, DisplayMbToGb(free), false, false);
            // 7168 MB is 7 GB. For example, 5000 MB free displays as 4.88 plus the gigabyte text,
            // is flagged unsupported, and shows 7 plus the gigabyte text and Required.
            if (free < 7168) {
                entry.IsSupported = false;
                entry.DisplaySupported = DisplayMbToGb(7168) + " " + Properties.Resources.Required;
            }
            results.Add(entry);

            results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.SoftwareVSSService, "VSS_SERVICE", true, false));

            // These rows depend only on the capability being reported, not on its value; a
            // reported false still adds a row, shown as no.
            if (HasCapability(caps, "VBA_FOR_OFFICE")) {
                results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.SoftwareVBAInstalled, "VBA_FOR_OFFICE", true, true));
            }

            if (HasCapability(caps, "OFFICE_UI_LANG_PACKS_OK")) {
                results.Add(MakeSystemInfoEntryFromCap(caps, Properties.Resources.SoftwareOfficeUiLanguages, "OFFICE_UI_LANG_PACKS_OK", true, true));
            }

            // Short format reads OFFICE_VERSION_SHORT and swaps the shown value for NotSupported
            // when OFFICE_VERSION_UNSUPPORTED is true. Long format reads OFFICE_VERSION_FULL and
            // never checks that flag.
            if (mFormat == VersionFormat.ShortVersion) {
                string officeVer = GetStringCapByName(caps, "OFFICE_VERSION_SHORT");
                entry = new SystemInfoEntry(Properties.Resources.VersionMicrosoftOffice, DisplayVersion(officeVer), true, false);
                if (GetBoolCapByName(caps, "OFFICE_VERSION_UNSUPPORTED")) {
                    entry.DisplayValue = Properties.Resources.NotSupported;
                }
            } else {
                string officeVer = GetStringCapByName(caps, "OFFICE_VERSION_FULL");
                entry = new SystemInfoEntry(Properties.Resources.VersionMicrosoftOffice, DisplayVersion(officeVer), true, false);
            }

            results.Add(entry);

            // The VersionAcrobatPro row is preferred. Only when it has no version is the row
            // relabeled VersionAdobeReader, and that row is added even if the second lookup finds
            // no version either.
            string apName = Properties.Resources.VersionAcrobatPro;
            string apVer = DisplayVersion(GetStringCapByName(caps, "Adobe Acrobat"));
            if (apVer == null) {
                apName = Properties.Resources.VersionAdobeReader;
                apVer = DisplayVersion(GetStringCapByName(caps, "Adobe Reader"));
            }
            entry = new SystemInfoEntry(apName, apVer, true, true);
            results.Add(entry);

            entry = new SystemInfoEntry(Properties.Resources.VersionIE, DisplayVersion(GetStringCapByName(caps, "Microsoft Internet Explorer")), true, false);
            results.Add(entry);

            // Commas are turned into dots before formatting, so 11,2,202 becomes 11.2.202.
            var ver = DisplayVersionFixCommas(GetStringCapByName(caps, "Flash"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionFlash, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Silverlight"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionSilverlight, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Java"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionJava, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Windows Media Player"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionWindowsMedia, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Quicktime"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionQuicktime, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Google Chrome"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionChrome, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Mozilla Firefox ESR"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionFirefoxESR, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Mozilla Firefox"));
            if (ver != null) {
                // The VersionFirefox row is always marked: short format shows NotSupported in
                // place of the version, and long format appends (Unsupported) after the
                // Version-prefixed string.
                if (mFormat == VersionFormat.ShortVersion) {
                    entry = new SystemInfoEntry(Properties.Resources.VersionFirefox, ver, true, true);
                    entry.DisplayValue = Properties.Resources.NotSupported;
                } else {
                    entry = new SystemInfoEntry(Properties.Resources.VersionFirefox, ver + " (Unsupported)", true, true);
                }
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Skype"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionSkype, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Lotus Notes"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionLotusNotes, ver, true, true);
                results.Add(entry);
            }

            ver = DisplayVersion(GetStringCapByName(caps, "Microsoft Office Lync"));
            if (ver != null) {
                entry = new SystemInfoEntry(Properties.Resources.VersionLync, ver, true, true);
                results.Add(entry);
            }

            return results;
        }

        /// <summary>
        /// Returns null for null, empty or 0, which callers treat as not installed. Long format
        /// adds the Version prefix, so 9.0 becomes Version 9.0.
        /// </summary>
        private string DisplayVersion(string input) {
            if (input == null || input == "" || input == "0") {
                return null; // not installed
            }
            if (mFormat == VersionFormat.LongVersion) {
                return "Version " + input;
            }
            return input;
        }

        private string DisplayVersionFixCommas(string input) {
            if (input == null) {
                return null;
            }
            return DisplayVersion(input.Replace(',', '.'));
        }

        /// <summary>
        /// Divides by 1024 and rounds to two decimals using the default to-even midpoint rule, then
        /// formats with the current culture; 7168 gives 7 and 5000 gives 4.88.
        /// </summary>
        private static string DisplayMbToGb(long val) {
            return Math.Round(val / 1024.0, 2) + " " + Properties.Resources.SizeGigabyte;
        }

        /// <summary>
        /// ShortVersion shows bare versions and NotSupported markers, while LongVersion adds the
        /// Version prefix and the appended (Unsupported) marker.
        /// </summary>
        public enum VersionFormat {
            ShortVersion,
            LongVersion
        }
    }
}
