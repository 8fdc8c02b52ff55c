// Stand-in for the vSentry device service (a Windows service with a hypervisor behind it), which can't be
// had here. libBrDeviceServiceComm.so loads this assembly on the first GetCurrentUserService and calls
// StandInService.Register, which hands it the service object; the programs then reach it through their own
// DllImport, unchanged. The service's state is one plain-text file of "key=value" lines,
// $BRDEVICESERVICE_STATE_FILE, else BrDeviceServiceState.txt beside this assembly, so that every process
// sees the same service. No micro-VMs run here, and the service is unlicensed: it refuses every licence key.
// Members that nothing in the project calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ManageabilityLib;

namespace BrDeviceServiceStandIn
{
    public static class StandInService
    {
        [DllImport("BrDeviceServiceComm.dll")]
        private static extern int SetCurrentUserService([MarshalAs(UnmanagedType.Interface)] IBrDeviceServicePerUser service);

        public static void Register()
        {
            SetCurrentUserService(new DeviceServicePerUser());
        }
    }

    public class DeviceServicePerUser : BrDeviceServicePerUser
    {
        // Values of the configuration names the programs read, where the file holds none.
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            { "IsOEMProduct", "0" }, { "LogLevel", "2" }, { "CloudUploadEnabled", "0" }, { "LAVA.Enabled", "0" },
            { "Reporting.Enabled", "0" }, { "Browser.Chrome", "0" }, { "Browser.ChromeRedirect", "0" },
            { "Browser.ChromeShouldExtractIcon", "0" }, { "UserInteraction.ShowFeatures", "1" }, { "UserInteraction.ShowLAVA", "0" },
            { "UserInteraction.ShowRestartButton", "1" }, { "UserInteraction.ShowStartTimer", "0" },
            { "UserInteraction.ShowStatusMonitor", "1" }, { "UserInteraction.ShowOnIntranet", "0" },
            { "UserInteraction.LastActivateReminderTime", "0" }, { "UserInteraction.ActivateDontRemindAgain", "0" },
            { "UserInteraction.ActivateReminderInterval", "1440" }, { "UserInteraction.DisabledReminderInterval", "60" },
            { "UserInteraction.AllowSecureBrowserInStartMenu", "0" }, { "UIBackend.UseEvents", "1" },
            { "vSentry.DesktopConsoleShowChangeSettingsPage", "1" }, { "vSentry.HardDisabled", "0" },
            { "vSentry.ExplicitlyDisabled", "0" }, { "vSentry.AllowDisableFromConsole", "2" }, { "StatusMonitor.DebugMode", "0" },
            { "StatusMonitor.AlwaysOnTop", "0" }, { "StatusMonitor.AllowLAVATrace", "0" }, { "Containment.Enabled", "0" },
            { "Containment.OnIntranet", "0" }, { "Containment.EnableIntranetDetection", "0" }, { "LCM.UserCanCreateTemplate", "1" },
            { "Log.SuppressStatusMonitor", "0" }, { "BMS.ServerUrl", "" }, { "BMS.UpdateInterval", "60" },
            { "AllowConsole", "1" }, { "AllowStatusMonitor", "1" }, { "AllowSystemTrayIcon", "1" }, { "EffectiveUILevel", "5" },
        };

        public event IBrDevicePerUserNotificationEvents_StateChangedEventHandler StateChanged;
        public event IBrDevicePerUserNotificationEvents_DoActionsEventHandler DoActions;
        public event IBrDevicePerUserNotificationEvents_ReconnectedEventHandler Reconnected;
        public event IBrDevicePerUserNotificationEvents_DisconnectedEventHandler Disconnected;

        #region State file

        private static string StatePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("BRDEVICESERVICE_STATE_FILE")
                    ?? Path.Combine(Path.GetDirectoryName(typeof(DeviceServicePerUser).Assembly.Location), "BrDeviceServiceState.txt");
            }
        }

        // Reads the state's lines, lets the change act on them and writes them back if it changed them.
        private T WithState<T>(Func<List<KeyValuePair<string, string>>, T> change)
        {
            UserStateType before, after;
            T result;
            using (FileStream file = OpenState())
            {
                var lines = new List<KeyValuePair<string, string>>();
                string text = new StreamReader(file).ReadToEnd();
                foreach (string line in text.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        lines.Add(new KeyValuePair<string, string>(line.Substring(0, eq), line.Substring(eq + 1).TrimEnd('\r')));
                    }
                }
                before = StateOf(lines);
                result = change(lines);
                after = StateOf(lines);
                string changed = string.Concat(lines.Select(l => l.Key + "=" + l.Value + "\n"));
                if (changed != text)
                {
                    if (after != before)
                    {
                        Set(lines, "since", ((DateTimeOffset)DateTime.UtcNow).ToUnixTimeSeconds().ToString());
                        changed = string.Concat(lines.Select(l => l.Key + "=" + l.Value + "\n"));
                    }
                    file.SetLength(0);
                    byte[] bytes = Encoding.UTF8.GetBytes(changed);
                    file.Write(bytes, 0, bytes.Length);
                }
            }
            if (after != before)
            {
                StateChanged?.Invoke(after);
            }
            return result;
        }

        private static FileStream OpenState()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(StatePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(25);
                }
            }
        }

        private static string Get(List<KeyValuePair<string, string>> lines, string key, string otherwise)
        {
            foreach (var l in lines)
            {
                if (l.Key == key) return l.Value;
            }
            return otherwise;
        }

        private static void Set(List<KeyValuePair<string, string>> lines, string key, string value)
        {
            lines.RemoveAll(l => l.Key == key);
            lines.Add(new KeyValuePair<string, string>(key, value));
        }

        private static UserStateType StateOf(List<KeyValuePair<string, string>> lines)
        {
            return (UserStateType)Enum.Parse(typeof(UserStateType), Get(lines, "state", "UserStateRunning"));
        }

        private string Property(string name)
        {
            string otherwise;
            Defaults.TryGetValue(name, out otherwise);
            return WithState(lines => Get(lines, "property." + name, otherwise ?? ""));
        }

        private void SetProperty(string name, string value)
        {
            WithState(lines => { Set(lines, "property." + name, value); return true; });
        }

        private static int ToInt(string value)
        {
            int i;
            return value == "true" ? 1 : int.TryParse(value, out i) ? i : 0;
        }

        // Moves to the new state when the current one is among those given (any, when none are given).
        private void MoveTo(UserStateType state, params UserStateType[] from)
        {
            WithState(lines =>
            {
                if (from.Length == 0 || from.Contains(StateOf(lines)))
                {
                    Set(lines, "state", state.ToString());
                }
                return true;
            });
        }

        #endregion

        #region State

        public void GetStatus(out UserState UserState)
        {
            var lines = WithState(l => l);
            UserStateType type = StateOf(lines);
            long since = long.Parse(Get(lines, "since", "0"));
            bool running = type == UserStateType.UserStateRunning || type == UserStateType.UserStateRunningSuspended ||
                           type == UserStateType.UserStateBackgroundTemplating;
            ProtectionMode mode = running ? ProtectionMode.ProtectedMode
                : (type == UserStateType.UserStateBlockedPermanent || type == UserStateType.UserStateBlockedTransient) ? ProtectionMode.BlockedMode
                : ProtectionMode.UnProtectedModeDisabled;

            UserState = new UserState { state = type };
            UserState.ProtectedState.ieBrowsing = mode;
            UserState.ProtectedState.documents = mode;
            UserState.ProtectedState.vSentryEnabled = type != UserStateType.UserStateDisabled ? 1 : 0;
            UserState.ProtectedState.vSentryRunning = running || type == UserStateType.UserStateForegroundTemplating ? 1 : 0;

            // The qualifiers with string fields (running, templating) can't be marshalled under Mono: none is given.
            int blocked = ToInt(Get(lines, "blocked", "0"));
            switch (type)
            {
                case UserStateType.UserStateDisabled:
                    UserState.qualifier.disabled = Native(new UserStateDisabledQualifier { startDateTime = since });
                    break;
                case UserStateType.UserStateStopped:
                    UserState.qualifier.stopped = Native(new UserStateStoppedQualifier { startDateTime = since });
                    break;
                case UserStateType.UserStateBlockedPermanent:
                    UserState.qualifier.blockedPermanent = Native(new UserStateBlockedPermanentQualifier { startDateTime = since, reason = (BlockedPermanentFlags)blocked });
                    break;
                case UserStateType.UserStateBlockedTransient:
                    UserState.qualifier.blockedTransient = Native(new UserStateBlockedTransientQualifier { startDateTime = since, reason = (BlockedTransientFlags)blocked });
                    break;
                case UserStateType.UserStateNoTemplate:
                    UserState.qualifier.noTemplate = Native(new UserStateNoTemplateQualifier { startDateTime = since });
                    break;
                case UserStateType.UserStateCheckingRequirement:
                    UserState.qualifier.checkingRequirement = Native(new UserStateCheckingRequirementQualifier());
                    break;
                case UserStateType.UserStateCheckingTemplate:
                    UserState.qualifier.checkingTemplate = Native(new UserStateCheckingTemplateQualifier());
                    break;
                case UserStateType.UserStateCheckingMachineStatus:
                    UserState.qualifier.checkingMachineStatus = Native(new UserStateCheckingMachineStatusQualifier());
                    break;
                case UserStateType.UserStatePendingAutoUpdates:
                    UserState.qualifier.pendingAutoUpdates = Native(new UserStatePendingAutoUpdatesQualifier());
                    break;
            }
        }

        // Native memory for a qualifier; FreeUserState releases it.
        private static IntPtr Native<T>(T value)
        {
            IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(T)));
            Marshal.StructureToPtr(value, p, false);
            return p;
        }

        public void Enable()
        {
            MoveTo(UserStateType.UserStateRunning, UserStateType.UserStateDisabled);
        }

        public void EnableAndStart()
        {
            MoveTo(UserStateType.UserStateRunning, UserStateType.UserStateDisabled, UserStateType.UserStateStopped);
        }

        public void Activate()
        {
            MoveTo(UserStateType.UserStateRunning, UserStateType.UserStateDisabled, UserStateType.UserStateStopped);
        }

        public void Disable(string reason)
        {
            WithState(lines =>
            {
                Set(lines, "state", UserStateType.UserStateDisabled.ToString());
                Set(lines, "disable-reason", reason ?? "");
                return true;
            });
        }

        public void Start()
        {
            MoveTo(UserStateType.UserStateRunning, UserStateType.UserStateStopped);
        }

        public void Stop()
        {
            MoveTo(UserStateType.UserStateStopped, UserStateType.UserStateRunning, UserStateType.UserStateRunningSuspended);
        }

        public void Restart()
        {
            MoveTo(UserStateType.UserStateRunning, UserStateType.UserStateRunning, UserStateType.UserStateRunningSuspended, UserStateType.UserStateStopped);
        }

        public void RequestReinitMachine(int force, string reason, uint categories)
        {
            MoveTo(UserStateType.UserStateBackgroundTemplating, UserStateType.UserStateRunning, UserStateType.UserStateRunningSuspended);
            MoveTo(UserStateType.UserStateForegroundTemplating, UserStateType.UserStateNoTemplate);
        }

        public void CancelAllTemplateRequests(string reason)
        {
            MoveTo(UserStateType.UserStateRunning, UserStateType.UserStateBackgroundTemplating);
            MoveTo(UserStateType.UserStateNoTemplate, UserStateType.UserStateForegroundTemplating);
        }

        public void GetOverallUserTemplateCreateState(string userSid, out OverallTemplateCreateData templateCreateData)
        {
            var lines = WithState(l => l);
            UserStateType type = StateOf(lines);
            templateCreateData = new OverallTemplateCreateData
            {
                state = type == UserStateType.UserStateForegroundTemplating || type == UserStateType.UserStateBackgroundTemplating
                    ? OverallTemplateCreateStateFlags.OverallTemplateCreateStateInProgress
                    : type == UserStateType.UserStateNoTemplate ? OverallTemplateCreateStateFlags.OverallTemplateCreateStateNone
                    : OverallTemplateCreateStateFlags.OverallTemplateCreateStateCompleted,
                latestCreationTime = long.Parse(Get(lines, "since", "0")),
            };
        }

        public void IsUsableTemplateAvailable(out int usableTemplateAvailable)
        {
            UserStateType type = WithState(StateOf);
            usableTemplateAvailable = type == UserStateType.UserStateNoTemplate || type == UserStateType.UserStateForegroundTemplating ? 0 : 1;
        }

        public void GetCurrentActions(out ManagementAgentActionsList actionsList)
        {
            var actions = WithState(lines => lines.Where(l => l.Key == "action").Select(l => l.Value).ToList());
            actionsList = new ManagementAgentActionsList { length = actions.Count };
            if (actions.Count == 0)
            {
                return;
            }
            // Each action's type leads its element; its qualifier stays zero (it holds a string Mono can't marshal).
            int size = Marshal.SizeOf(typeof(ManagementAgentAction));
            actionsList.actions = Marshal.AllocCoTaskMem(size * actions.Count);
            for (int i = 0; i < size * actions.Count; i++)
            {
                Marshal.WriteByte(actionsList.actions, i, 0);
            }
            for (int i = 0; i < actions.Count; i++)
            {
                Marshal.WriteInt32(actionsList.actions, size * i, (int)Enum.Parse(typeof(ManagementAgentActionType), actions[i]));
            }
        }

        public void SetActionResult(ManagementAgentActionResult result)
        {
            WithState(lines =>
            {
                int i = lines.FindIndex(l => l.Key == "action" && l.Value == result.action.ToString());
                if (i >= 0) lines.RemoveAt(i);
                return true;
            });
        }

        public void GetApplicationStats(ApplicationStatsOptions options, out ApplicationStats stats)
        {
            stats = new ApplicationStats();
        }

        public void RescanMachineSpec()
        {
            WithState(lines => { Set(lines, "machine-scan", ((DateTimeOffset)DateTime.UtcNow).ToUnixTimeSeconds().ToString()); return true; });
        }

        public void CreateLavaTrace(int vmId)
        {
            throw new COMException("No micro-VM " + vmId + " runs here", unchecked((int)0x80070057));
        }

        public void SetLogLevelConfig(int level)
        {
            SetProperty("LogLevel", level.ToString());
        }

        #endregion

        #region Machine and user

        public void GetUserSid(out string userSid)
        {
            // A Unix account's SID as Samba maps it: S-1-22-1-<uid>.
            string uid = File.Exists("/proc/self/status")
                ? File.ReadAllLines("/proc/self/status").First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]
                : "0";
            userSid = "S-1-22-1-" + uid;
        }

        public void GetCurrentUserDirectory(out UserDirectoryRecordCOM user_dir)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string localLow = Path.Combine(home, "AppData", "LocalLow");
            user_dir = new UserDirectoryRecordCOM
            {
                user_name = Environment.UserName,
                domain_name = Environment.UserDomainName,
                local_appdata = local,
                locallow_appdata = localLow,
                local_br_appdata = Path.Combine(local, "Bralara", "vSentry"),
                locallow_br_appdata = Path.Combine(localLow, "Bralara", "vSentry"),
            };
        }

        public void FindDeviceCapabilities(KryptonDeviceCapabilitiesType type, out KryptonDeviceCapabilities device_capabilities)
        {
            string cpu = File.Exists("/proc/cpuinfo") ? File.ReadAllText("/proc/cpuinfo") : "";
            var flags = new HashSet<string>(cpu.Split('\n').Where(l => l.StartsWith("flags")).SelectMany(l => l.Substring(l.IndexOf(':') + 1).Split(' ')));
            long memoryKb = 0;
            if (File.Exists("/proc/meminfo"))
            {
                long.TryParse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], out memoryKb);
            }
            long freeDisk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))).AvailableFreeSpace;

            var caps = new List<object>
            {
                new DeviceCapability("CPUID_VT", flags.Contains("vmx") || flags.Contains("svm")),
                new DeviceCapability("BIOS_VT", flags.Contains("vmx") || flags.Contains("svm")),
                new DeviceCapability("PAE", flags.Contains("pae")),
                new DeviceCapability("BIOS_PAE", flags.Contains("pae")),
                new DeviceCapability("BIOS_NX", flags.Contains("nx")),
                new DeviceCapability("EPT", flags.Contains("ept") || flags.Contains("npt")),
                new DeviceCapability("AMD", cpu.Contains("AuthenticAMD")),
                new DeviceCapability("MEM_MB", (int)(memoryKb / 1024)),
                new DeviceCapability("DISKFREE_MB", (int)(freeDisk / (1024 * 1024))),
                new DeviceCapability("VSS_SERVICE", false),
                new DeviceCapability("OFFICE_VERSION_SHORT", ""),
                new DeviceCapability("OFFICE_VERSION_FULL", ""),
                new DeviceCapability("OFFICE_VERSION_UNSUPPORTED", false),
            };
            // None of the Windows applications the console lists is installed here.
            foreach (string app in new[] { "Adobe Acrobat", "Adobe Reader", "Microsoft Internet Explorer", "Flash", "Silverlight", "Java",
                                           "Windows Media Player", "Quicktime", "Google Chrome", "Mozilla Firefox ESR", "Mozilla Firefox",
                                           "Skype", "Lotus Notes", "Microsoft Office Lync" })
            {
                caps.Add(new DeviceCapability(app, ""));
            }
            device_capabilities = new KryptonDeviceCapabilities { caps = caps.ToArray() };
        }

        public void ReadScrambledFile(string filename, out byte[] contents)
        {
            contents = File.ReadAllBytes(filename);
        }

        #endregion

        #region Licence

        public void GetLicenseInformation(out LicenseInformation result)
        {
            result = new LicenseInformation { baseFeaturesLicensed = 0, developerKeyLicensed = 0, mainLicenseKey = null };
        }

        public void GetLicenseFingerprint(out string fingerprint)
        {
            string machineId = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists).Select(File.ReadAllText).FirstOrDefault() ?? "";
            using (var sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(machineId.Trim() + "/" + Environment.MachineName));
                string hex = BitConverter.ToString(hash, 0, 10).Replace("-", "");
                fingerprint = string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        public void AddLicenseKey(string key)
        {
            throw new COMException("The licence key was refused", unchecked((int)0x80070005));
        }

        #endregion

        #region Properties

        public void GetPropertyString(string name, out string value) { value = Property(name); }

        public void GetPropertyBoolean(string name, out int value) { value = ToInt(Property(name)) != 0 ? 1 : 0; }

        public void GetPropertyInteger(string name, out int value) { value = ToInt(Property(name)); }

        public void GetPropertyStringList(string name, out string[] value)
        {
            string list = Property(name);
            value = list == "" ? new string[0] : list.Split('|');
        }

        public void SetPropertyString(string name, string value) { SetProperty(name, value ?? ""); }

        public void SetPropertyBoolean(string name, int value) { SetProperty(name, value != 0 ? "1" : "0"); }

        public void SetPropertyInteger(string name, int value) { SetProperty(name, value.ToString()); }

        public void SetPropertyStringList(string name, string[] value) { SetProperty(name, string.Join("|", value ?? new string[0])); }

        public void PropertyIsConfiguredByPolicy(string name, out int is_policy)
        {
            is_policy = WithState(lines => lines.Any(l => l.Key == "policy" && l.Value == name)) ? 1 : 0;
        }

        public void GetBRMProperty(string name, out string value)
        {
            value = WithState(lines => Get(lines, "brm." + name, ""));
        }

        public void GetAllowStatusMonitor(out int value) { value = ToInt(Property("AllowStatusMonitor")); }

        public void GetAllowConsole(out int value) { value = ToInt(Property("AllowConsole")); }

        public void GetAllowSystemTrayIcon(out int value) { value = ToInt(Property("AllowSystemTrayIcon")); }

        public void GetEffectiveUILevel(out int value) { value = ToInt(Property("EffectiveUILevel")); }

        #endregion

        #region Not called by the programs

        public void RequestReinitUser(string reason, uint categories) { throw new NotSupportedException(); }
        public void GetOverallTemplateCreateState(out OverallTemplateCreateData templateCreateData) { throw new NotSupportedException(); }
        public void GetOverallAndUserTemplateCreateState(out OverallTemplateCreateData templateCreateData, out TemplateDataForUsers usersData) { throw new NotSupportedException(); }
        public void GiveOverallTemplateProgress(out TemplateCreateStateList templateRequests) { throw new NotSupportedException(); }
        public void IsvSentryEnabled(out int enabled) { throw new NotSupportedException(); }
        public void CancelDownload(string guid) { throw new NotSupportedException(); }
        public void FindMultipleDeviceCapabilities(int types, out KryptonDeviceCapabilities device_capabilities) { throw new NotSupportedException(); }
        public void ExecCommandInUCVM(string vm_name, string executable, bool hidden_process, bool asSystemUser) { throw new NotSupportedException(); }
        public void GetReadDeniedRecordList(ACCESS_DENIED_LIST_FILTER filterType, string filter, int num_records, out FileAccessDeniedRecordList record_list) { throw new NotSupportedException(); }
        public void SetVMPoolState(VMPOOL_STATE state) { throw new NotSupportedException(); }
        public void RequestDeveloperTool(int vmId, int requestid) { throw new NotSupportedException(); }
        public void HardEnable() { throw new NotSupportedException(); }
        public void HardDisable() { throw new NotSupportedException(); }
        public void AddOverridePausedTemplateRequestCategories(uint categories) { throw new NotSupportedException(); }
        public void RemoveOverridePausedTemplateRequestCategories(uint categories) { throw new NotSupportedException(); }
        public void ResumePausedTemplateCreateRequests() { throw new NotSupportedException(); }
        public void ReopenVMLogForAll() { throw new NotSupportedException(); }
        public void UninstallOldVersionsNow() { throw new NotSupportedException(); }
        public void GetAppInstallPath(string app, string guest_app, out string app_install_path) { throw new NotSupportedException(); }
        public void GetAppPackPath(string app, string guest_app, out string app_pack_path) { throw new NotSupportedException(); }
        public void AddToPropertyStringList(string name, string value, int ignore_duplicates) { throw new NotSupportedException(); }
        public void RemoveFromPropertyStringList(string name, string value) { throw new NotSupportedException(); }

        #endregion
    }

    // One machine capability, as FindDeviceCapabilities hands them out.
    internal class DeviceCapability : IKryptonDeviceCapability
    {
        private readonly string mName;
        private readonly object mValue;

        public DeviceCapability(string name, object value)
        {
            mName = name;
            mValue = value;
        }

        public void GetName(out string name) { name = mName; }
        public void GetValue(out object value) { value = mValue; }
        public void GetBoolValue(out int value) { value = Convert.ToBoolean(mValue) ? 1 : 0; }
        public void GetIntValue(out int value) { value = Convert.ToInt32(mValue); }
        public void GetStringValue(out string value) { value = Convert.ToString(mValue); }
    }
}
