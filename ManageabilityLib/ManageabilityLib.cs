/*
 * Declares the managed COM interop view of a native device service: three imported interfaces plus
 * the structs and enums that their calls exchange. A caller holding an IBrDeviceServiceProvider
 * asks it for a per-user service object, either for the current user or for a session id, and then
 * drives everything else through IBrDeviceServicePerUser. Results come back through out
 * parameters, often as the sequential structs declared below. Because no method sets PreserveSig,
 * the runtime turns any failing HRESULT from the native side into a managed exception instead of a
 * return code. Field order, field types and Pack values have to keep matching the native
 * definitions, since the marshaler copies by position.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
#pragma warning disable 1591

namespace ManageabilityLib
{
    /// <summary>
    /// Casting a COM object to this interface makes the runtime call QueryInterface with this Guid,
    /// and the cast throws InvalidCastException if the object refuses it. With InterfaceIsIUnknown,
    /// the methods are bound by their position in the vtable after the three IUnknown slots.
    /// Reordering, inserting or removing a declaration therefore shifts every later call onto the
    /// wrong native method.
    /// </summary>
    [Guid("519397AC-BF12-48E3-A90C-1D0B427402A5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IBrDeviceServicePerUser
    {
        /// <summary>
        /// InternalCall with MethodCodeType.Runtime means the body comes from the runtime's COM
        /// call wrapper, so these declarations never hold managed code. The BStr out string is
        /// allocated natively and converted to a managed string by the marshaler.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetUserSid([MarshalAs(UnmanagedType.BStr)] out string userSid);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetStatus(out UserState UserState);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetApplicationStats([In] ApplicationStatsOptions options, out ApplicationStats stats);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetCurrentActions(out ManagementAgentActionsList actionsList);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetActionResult([In] ManagementAgentActionResult result);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetLicenseInformation(out LicenseInformation result);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetLicenseFingerprint([MarshalAs(UnmanagedType.BStr)] out string fingerprint);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddLicenseKey([In, MarshalAs(UnmanagedType.BStr)] string key);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Stop();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Start();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Restart();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RequestReinitMachine([In] int force, [In, MarshalAs(UnmanagedType.BStr)] string reason, [In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RequestReinitUser([In, MarshalAs(UnmanagedType.BStr)] string reason, [In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetOverallTemplateCreateState(out OverallTemplateCreateData templateCreateData);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetOverallUserTemplateCreateState([In, MarshalAs(UnmanagedType.BStr)] string userSid, out OverallTemplateCreateData templateCreateData);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetOverallAndUserTemplateCreateState(out OverallTemplateCreateData templateCreateData, out TemplateDataForUsers usersData);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GiveOverallTemplateProgress(out TemplateCreateStateList templateRequests);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void CancelAllTemplateRequests([In, MarshalAs(UnmanagedType.BStr)] string reason);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void IsUsableTemplateAvailable(out int usableTemplateAvailable);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Enable();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void EnableAndStart();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Activate();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Disable([In, MarshalAs(UnmanagedType.BStr)] string reason);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void IsvSentryEnabled(out int enabled);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void CancelDownload([In, MarshalAs(UnmanagedType.BStr)] string guid);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void FindDeviceCapabilities([In] KryptonDeviceCapabilitiesType type, out KryptonDeviceCapabilities device_capabilities);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void FindMultipleDeviceCapabilities([In] int types, out KryptonDeviceCapabilities device_capabilities);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ExecCommandInUCVM([In, MarshalAs(UnmanagedType.BStr)] string vm_name, [In, MarshalAs(UnmanagedType.BStr)] string executable, [In] bool hidden_process, [In] bool asSystemUser);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetReadDeniedRecordList([ComAliasName("ManageabilityLib.ACCESS_DENIED_LIST_FILTER"), In] ACCESS_DENIED_LIST_FILTER filterType, [In, MarshalAs(UnmanagedType.BStr)] string filter, [In] int num_records, out FileAccessDeniedRecordList record_list);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetVMPoolState(VMPOOL_STATE state);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RequestDeveloperTool(int vmId, int requestid);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void HardEnable();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void HardDisable();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddOverridePausedTemplateRequestCategories([In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RemoveOverridePausedTemplateRequestCategories([In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ResumePausedTemplateCreateRequests();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetCurrentUserDirectory(out UserDirectoryRecordCOM user_dir);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReopenVMLogForAll();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RescanMachineSpec();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void CreateLavaTrace(int vmId);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void UninstallOldVersionsNow();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetLogLevelConfig(int level);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetAppInstallPath([In, MarshalAs(UnmanagedType.BStr)] string app, [In, MarshalAs(UnmanagedType.BStr)] string guest_app, [MarshalAs(UnmanagedType.BStr)] out string app_install_path);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetAppPackPath([In, MarshalAs(UnmanagedType.BStr)] string app, [In, MarshalAs(UnmanagedType.BStr)] string guest_app, [MarshalAs(UnmanagedType.BStr)] out string app_pack_path);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetPropertyString([In, MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.BStr)] out string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetPropertyBoolean([In, MarshalAs(UnmanagedType.BStr)] string name, out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetPropertyInteger([In, MarshalAs(UnmanagedType.BStr)] string name, out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, out string[] value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetAllowStatusMonitor(out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetAllowConsole(out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetAllowSystemTrayIcon(out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetEffectiveUILevel(out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetPropertyString([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.BStr)] string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetPropertyBoolean([In, MarshalAs(UnmanagedType.BStr)] string name, [In] int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetPropertyInteger([In, MarshalAs(UnmanagedType.BStr)] string name, [In] int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, [In] string[] value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddToPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.BStr)] string value, [In] int ignore_duplicates);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RemoveFromPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.BStr)] string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void PropertyIsConfiguredByPolicy([In, MarshalAs(UnmanagedType.BStr)] string name, out int is_policy);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetBRMProperty([In, MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.BStr)] out string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ReadScrambledFile([In, MarshalAs(UnmanagedType.BStr)] string filename, out byte[] contents);
    }

    /// <summary>
    /// This interface hands out per-user service objects. The out parameter is marshaled as an
    /// interface pointer and wrapped in a runtime callable wrapper typed as BrDeviceServicePerUser.
    /// </summary>
    [Guid("FA9D0260-8A68-4963-89B5-D35CC363B1E4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IBrDeviceServiceProvider
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetCurrentUserService([MarshalAs(UnmanagedType.Interface)] out BrDeviceServicePerUser perUserService);
        /// <summary>
        /// session_id is an unsigned value passed straight through.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetUserServiceForSession([In] uint session_id, [MarshalAs(UnmanagedType.Interface)] out BrDeviceServicePerUser perUserService);
    }

    /// <summary>
    /// With no InterfaceType attribute the runtime assumes a dual interface, so these methods sit
    /// in the vtable after the seven IUnknown and IDispatch slots, and their order still fixes
    /// which native method each call reaches.
    /// </summary>
    [Guid("06BA30AB-9375-47ED-ADEE-799D6DFF9174"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [ComImport]
    public interface IKryptonDeviceCapability
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetName([MarshalAs(UnmanagedType.BStr)] out string name);
        /// <summary>
        /// UnmanagedType.Struct on an object marks a VARIANT, so the marshaler turns whatever the
        /// native value holds into the matching boxed managed object. The typed getters that follow
        /// return an int, an int used as a Boolean, or a BSTR instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetValue([MarshalAs(UnmanagedType.Struct)] out object value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetBoolValue(out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetIntValue(out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetStringValue([MarshalAs(UnmanagedType.BStr)] out string value);
    }

	/// <summary>
	/// Wraps the array filled by FindDeviceCapabilities and FindMultipleDeviceCapabilities. The
	/// Guid identifies the record for type-library purposes and does not affect layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 8), Guid("759BF160-62B0-4E2F-8AD1-314ED53E4186")]
	public struct KryptonDeviceCapabilities
	{
		/// <summary>
		/// Managed arrays inside a marshaled struct convert by default as SAFEARRAY; with object
		/// elements, each entry comes across as a VARIANT.
		/// </summary>
		public object[] caps;
	}

	/// <summary>
	/// Each named value except None is a distinct power of two, so several can be ORed into one
	/// int. There is no [Flags] attribute, so ToString on a combined value prints the number, for
	/// example 34, rather than the member names.
	/// </summary>
	public enum KryptonDeviceCapabilitiesType
	{
		KryptonDeviceCapabilitiesTypeNone = 0,
		KryptonDeviceCapabilitiesTypeInit = 1,
		KryptonDeviceCapabilitiesTypeOffice = 2,
		KryptonDeviceCapabilitiesTypeCPUCap = 4,
		KryptonDeviceCapabilitiesTypePermanent = 8,
		KryptonDeviceCapabilitiesTypeUxen = 16,
		KryptonDeviceCapabilitiesTypeBRM = 32,
		KryptonDeviceCapabilitiesTypeAll = 64,
	}

    /// <summary>
    /// Seven fields copied in order under 8-byte packing. On a 64-bit process the BSTR pointer
    /// lands at offset 8 after the two ints, the four ints that follow fill offsets 16 to 28, and
    /// the struct is 32 bytes. The int fields are native-style values, with the flag-like ones
    /// meaning true when nonzero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct LicenseInformation
    {
        public int baseFeaturesLicensed;
        public int developerKeyLicensed;
        [MarshalAs(UnmanagedType.BStr)]
        public string mainLicenseKey;
        public int mainLicenseSku;
        public int perpetual;
        public int expired;
        public int daysLeft;
    }

    /// <summary>
    /// Embeds MachineSpec inline as its first member, so that struct's single BSTR pointer comes
    /// first in memory, followed by the four BSTR strings and the numeric fields in declared order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct LoadedTemplateInfo
    {
        public MachineSpec templateSpec;
        [MarshalAs(UnmanagedType.BStr)]
        public string stage2Uuid;
        [MarshalAs(UnmanagedType.BStr)]
        public string stage1Name;
        [MarshalAs(UnmanagedType.BStr)]
        public string stage2Name;
        [MarshalAs(UnmanagedType.BStr)]
        public string locationPath;
        public long systemMemory;
        public long cpuCount;
        public int touchEnabled;
        public uint generationCount;
        public long creationTime;
    }

    /// <summary>
    /// A one-field wrapper so the string travels as its own record type inside LoadedTemplateInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MachineSpec
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string jsonRepresentation;
    }

    /// <summary>
    /// A ManagementAgentAction is the element type behind ManagementAgentActionsList.actions. The
    /// qualifier field is copied whole, with all its members, whichever action value it holds.
    /// </summary>
    [Guid("0FF97B7B-4A4C-46E1-968B-F7C18E5E7079"), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct ManagementAgentAction
    {
        public ManagementAgentActionType action;
        public ManagementAgentActionQualifier qualifier;
    }

    /// <summary>
    /// The three qualifier structs are laid out one after another with no overlap, so all of them
    /// take up space in every action.
    /// </summary>
    [Guid("6566BACC-9169-4F1A-995E-8F1AF9A61B4D"), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct ManagementAgentActionQualifier
    {
        public MgmtActionLicenseExpiringQualifier licenseExpiring;
        public MgmtActionLicenseExpiredQualifier  licenseExpired;
        public MgmtActionTmplCreateBlockedQualifier tmplCreateBlocked;
    }

    /// <summary>
    /// Passed [In] to SetActionResult. With Pack = 4 and two 4-byte fields, the struct is 8 bytes
    /// with no padding.
    /// </summary>
    [Guid("7FE7490F-BC6F-4190-AD06-2FE1E2AD3479"), StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ManagementAgentActionResult
    {
        public ManagementAgentActionType action;
        public uint delayInSeconds;
    }

    /// <summary>
    /// The numbered values are not contiguous, and several come in pairs where the Cancel form is
    /// one higher: 3/4, 5/6, 11/12 and 15/16. A cast from any other int still succeeds and yields
    /// an unnamed value.
    /// </summary>
    [Guid("0CFA5685-DA8E-433D-B264-FFDE9CBEB368")]
    public enum ManagementAgentActionType
    {
        MgmtActionUnknown = 0,
        MgmtActionLicenseExpired = 3,
        MgmtActionCancelLicenseExpired = 4,
        MgmtActionLicenseExpiring = 5,
        MgmtActionCancelLicenseExpiring = 6,
        MgmtActionInitFailed = 11,
        MgmtActionCancelInitFailed = 12,
        MgmtActionTmplCreateBlocked = 15,
        MgmtActionCancelTmplCreateBlocked = 16,
        MgmtActionDisabled = 17,
        MgmtActionNeedDowngrade = 18,
    }

    /// <summary>
    /// Holds only a count and an unmanaged pointer, because the native array could not be
    /// represented as a managed array; ComConversionLoss records that loss.
    /// </summary>
    [Guid("226EE840-8406-4863-83BE-B6AD83F5C8CA"), ComConversionLoss(), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct ManagementAgentActionsList
    {
        public int length;
        [ComConversionLoss()]
        public IntPtr actions;
    }

    [Guid("DDCF119A-86B4-4CAE-9398-9172A227CD72"), StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MgmtActionLicenseExpiredQualifier
    {
        public int immediateDisable;
    }

    /// <summary>
    /// Under 8-byte packing the BSTR pointer on a 64-bit process starts at offset 8, leaving 4
    /// bytes of padding after daysLeft.
    /// </summary>
    [Guid("47649AB2-F2FE-4986-B8BA-21C17FAE2DE4"), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MgmtActionLicenseExpiringQualifier
    {
        public int daysLeft;
        [MarshalAs(UnmanagedType.BStr)]
        public string displayString;
    }

    [Guid("59742192-E6D6-46E4-AC29-F2B50CCD5AE7"), StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MgmtActionTmplCreateBlockedQualifier
    {
        public TemplateCreationExtendedError blockedExtendedError;
    }

    /// <summary>
    /// Embeds MicroVMInfoRuntimeStats and MicroVMProxyList by value, so this struct holds their
    /// counts and raw pointers but not the arrays those pointers refer to.
    /// </summary>
    [Guid("F9402464-8A3D-4596-9D2F-517E8AC5D1C5"), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MicroVMInfo
    {
        public long vmId;
        [MarshalAs(UnmanagedType.BStr)]
        public string vmName;
        /// <summary>
        /// A field may share its name with its type in C#, and code here names the field exactly as
        /// it stands.
        /// </summary>
        public VMBasicState VMBasicState;
        public VMDetailState VMDetailState;
        public long activeAppId;
        public long vmFirstActivationElapsedMs;
        public long vmLastActivationElapsedMs;
        public BralaraNetworkContainmentType vmNetworkStatus;
        [MarshalAs(UnmanagedType.BStr)]
        public string stage2TemplateName;
        [MarshalAs(UnmanagedType.BStr)]
        public string stage1TemplateName;
        /// <summary>
        /// Holds count entries of MicroVMInfoRuntimeStat, which are read from the stats pointer the
        /// same way as ManagementAgentActionsList.
        /// </summary>
        public MicroVMInfoRuntimeStats runtimeStats;
        public MicroVMProxyList proxyList;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MicroVMInfoRuntimeStat
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string name;
        /// <summary>
        /// UnmanagedType.Struct on an object field marks a VARIANT, so a stat's value can arrive as
        /// any boxed type, and readers must check its type before casting.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public object value;
    }

    /// <summary>
    /// A count plus a raw pointer, for the same reason as ManagementAgentActionsList; elements are
    /// read manually using the element size as the stride.
    /// </summary>
    [ComConversionLoss(), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MicroVMInfoRuntimeStats
    {
        public int count;
        [ComConversionLoss()]
        public IntPtr stats;
    }

    /// <summary>
    /// Same count-and-pointer shape as MicroVMInfoRuntimeStats. The element type of proxies is not
    /// fixed by this declaration.
    /// </summary>
    [ComConversionLoss(), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MicroVMProxyList
    {
        public int count;
        [ComConversionLoss()]
        public IntPtr proxies;
    }

    [Guid("AEE3A2EB-7736-4CC1-B849-5E6024D7FF8F"), StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct MicroVMStatistics
    {
        public long vmsCreated;
        public long documentsOpened;
        public long pagesOpened;
    }

    /// <summary>
    /// The struct filled by the three template-state getters. state is a bit set, and progress is
    /// the 4-byte-packed pair of ints defined next.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct OverallTemplateCreateData
    {
        public OverallTemplateCreateStateFlags state;
        public OverallTemplateCreateProgress progress;
        public long latestCreationTime;
        public TemplateCreationExtendedError error;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct OverallTemplateCreateProgress
    {
        public int secondsRemaining;
        public int percentage;
    }

    /// <summary>
    /// The values other than None are distinct bits, so one state can carry several at once, for
    /// example 0x80 | 0x40 = 0xC0. To test membership, AND with the bit and compare with zero
    /// rather than using equality: state &amp; 0x40 is nonzero for 0xC0, while state == 0x40 is
    /// false.
    /// </summary>
    public enum OverallTemplateCreateStateFlags
    {
        OverallTemplateCreateStateNone = 0,
        OverallTemplateCreateStatePending = 1,
        OverallTemplateCreateStateInProgress = 2,
        OverallTemplateCreateStateErrored = 4,
        OverallTemplateCreateStateCanceling = 8,
        OverallTemplateCreateStateCanceled = 0x10,
        OverallTemplateCreateStateCompleted = 0x20,
        OverallTemplateCreateStateBlocked = 0x40,
        OverallTemplateCreateStatePausedInProgress = 0x80,
        OverallTemplateCreateStatePausedPending = 0x100,
    }

    /// <summary>
    /// A zeroed ProtectedState holds 0 in both ProtectionMode fields, and 0 is not a named member
    /// of that enum.
    /// </summary>
    [Guid("C9549ECF-385A-481F-9EE6-4BA2721D31DF"), StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ProtectedState
    {
        public ManageabilityLib.ProtectionMode ieBrowsing;
        public ManageabilityLib.ProtectionMode documents;
        public int vSentryEnabled;
        public int vSentryRunning;
    }

    /// <summary>
    /// The values 1, 2, 5 and 6 are explicit and leave gaps, so default(ProtectionMode) is 0 and
    /// matches no member.
    /// </summary>
    [Guid("8D6DDA53-3FE3-4BF4-81C7-4804C8FFC809")]
    public enum ProtectionMode
    {
        ProtectedMode = 1,
        UnProtectedModeDisabled = 2,
        BlockedMode = 5,
        DetectOnlyMode = 6,
    }

    /// <summary>
    /// Numbered 0 through 10 in sequence, so each value is a single state and cannot be combined as
    /// bits.
    /// </summary>
    public enum ProxyState
    {
        PROXY_STATE_UNINIT = 0,
        PROXY_STATE_ACTIVE = 1,
        PROXY_STATE_PROTECTED = 2,
        PROXY_STATE_AUDIO = 3,
        PROXY_STATE_CLIPBOARD = 4,
        PROXY_STATE_BACKGROUND = 5,
        PROXY_STATE_VISIBLE = 6,
        PROXY_STATE_HIDDEN = 7,
        PROXY_STATE_BITMAP = 8,
        PROXY_STATE_ERROR = 9,
        PROXY_STATE_UNKNOWN = 10,
    }
    
    /// <summary>
    /// With Pack = 4, the ushort at offset 0 is followed by 2 padding bytes so the uint starts at
    /// offset 4, making the struct 8 bytes. progress can hold 0 to 65535.
    /// </summary>
    [Guid("8E719AE8-7734-4743-B98C-2242CC6A29AB"), StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct StateProgress
    {
        public ushort progress;
        public uint secondsRemaining;
    }



}
