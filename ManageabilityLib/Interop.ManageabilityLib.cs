/*
 * Declares the managed view of a COM server: a creatable class whose per-user service methods
 * forward straight to the native object, plus the enum, structs, event interface and delegates
 * those methods and events exchange. A caller creates BrDeviceServicePerUserClass and calls
 * methods that take inputs by value and return every result through out parameters, with strings
 * travelling as BSTRs. Notifications flow the other way: subscribing to an event connects a
 * runtime sink to the server's connection point for IBrDevicePerUserNotificationEvents, and the
 * server's calls, made by DispId, reach the matching delegates. GUIDs, DispIds, enum values and
 * struct layouts must match the native type library exactly, because nothing in this code checks
 * them.
 */
namespace ManageabilityLib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ComImport with this Guid makes `new` create the native object for that CLSID.
    /// ClassInterfaceType.None means there is no class interface, so calls go through the
    /// implemented interfaces. The ComSourceInterfaces string is a NUL-separated list ended by a
    /// double NUL, and here it names one source interface.
    /// </summary>
    [Guid("8BA86CF4-A50A-4651-B328-1C058072E708"), TypeLibType(TypeLibTypeFlags.FCanCreate), ComSourceInterfaces("ManageabilityLib.IBrDevicePerUserNotificationEvents\0\0"), ClassInterface(ClassInterfaceType.None), ComImport]
    public class BrDeviceServicePerUserClass : IBrDeviceServicePerUser, BrDeviceServicePerUser, IBrDevicePerUserNotificationEvents_Event
    {
        /// <summary>
        /// InternalCall with MethodCodeType.Runtime means none of these methods has a managed body;
        /// the runtime routes each call to the COM object. No method uses PreserveSig, so a failing
        /// HRESULT surfaces as an exception, and in that case the out value should not be used.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetUserSid([Out, MarshalAs(UnmanagedType.BStr)] out string userSid);
        /// <summary>
        /// The parameter shares the name of its type, UserState, so inside the signature that name
        /// refers to the parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetStatus([Out] out UserState UserState);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetApplicationStats([In] ApplicationStatsOptions options, [Out] out ApplicationStats stats);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetCurrentActions([Out] out ManagementAgentActionsList actionsList);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetActionResult([In] ManagementAgentActionResult result);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetLicenseInformation([Out] out LicenseInformation result);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetLicenseFingerprint([Out, MarshalAs(UnmanagedType.BStr)] out string fingerprint);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AddLicenseKey([In, MarshalAs(UnmanagedType.BStr)] string key);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Stop();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Start();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Restart();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RequestReinitMachine([In] int force, [In, MarshalAs(UnmanagedType.BStr)] string reason, [In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RequestReinitUser([In, MarshalAs(UnmanagedType.BStr)] string reason, [In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetOverallTemplateCreateState([Out] out OverallTemplateCreateData templateCreateData);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetOverallUserTemplateCreateState([In, MarshalAs(UnmanagedType.BStr)] string userSid, [Out] out OverallTemplateCreateData templateCreateData);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetOverallAndUserTemplateCreateState([Out] out OverallTemplateCreateData templateCreateData, [Out] out TemplateDataForUsers usersData);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GiveOverallTemplateProgress([Out] out TemplateCreateStateList templateRequests);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void CancelAllTemplateRequests([In, MarshalAs(UnmanagedType.BStr)] string reason);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void IsUsableTemplateAvailable([Out] out int usableTemplateAvailable);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Enable();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void EnableAndStart();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Activate();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void Disable([In, MarshalAs(UnmanagedType.BStr)] string reason);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void IsvSentryEnabled([Out] out int enabled);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void CancelDownload([In, MarshalAs(UnmanagedType.BStr)] string guid);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void FindDeviceCapabilities([In] KryptonDeviceCapabilitiesType type, [Out] out KryptonDeviceCapabilities device_capabilities);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void FindMultipleDeviceCapabilities([In] int types, [Out] out KryptonDeviceCapabilities device_capabilities);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void ExecCommandInUCVM([In, MarshalAs(UnmanagedType.BStr)] string vm_name, [In, MarshalAs(UnmanagedType.BStr)] string executable, [In] bool hidden_process, [In] bool asSystemUser);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetReadDeniedRecordList([In, ComAliasName("ManageabilityLib.ACCESS_DENIED_LIST_FILTER")] ACCESS_DENIED_LIST_FILTER filterType, [In, MarshalAs(UnmanagedType.BStr)] string filter, [In] int num_records, [Out] out FileAccessDeniedRecordList record_list);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetVMPoolState(VMPOOL_STATE state);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RequestDeveloperTool(int vmId, int requestid);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void HardEnable();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void HardDisable();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AddOverridePausedTemplateRequestCategories([In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RemoveOverridePausedTemplateRequestCategories([In] uint categories);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void ResumePausedTemplateCreateRequests();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetCurrentUserDirectory([Out] out UserDirectoryRecordCOM user_dir);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void ReopenVMLogForAll();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RescanMachineSpec();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void CreateLavaTrace(int vmId);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void UninstallOldVersionsNow();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetLogLevelConfig(int level);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetAppInstallPath([In, MarshalAs(UnmanagedType.BStr)] string app, [In, MarshalAs(UnmanagedType.BStr)] string guest_app, [Out, MarshalAs(UnmanagedType.BStr)] out string app_install_path);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetAppPackPath([In, MarshalAs(UnmanagedType.BStr)] string app, [In, MarshalAs(UnmanagedType.BStr)] string guest_app, [Out, MarshalAs(UnmanagedType.BStr)] out string app_pack_path);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetPropertyString([In, MarshalAs(UnmanagedType.BStr)] string name, [Out, MarshalAs(UnmanagedType.BStr)] out string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetPropertyBoolean([In, MarshalAs(UnmanagedType.BStr)] string name, [Out] out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetPropertyInteger([In, MarshalAs(UnmanagedType.BStr)] string name, [Out] out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, [Out] out string[] value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetAllowStatusMonitor([Out] out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetAllowConsole([Out] out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetAllowSystemTrayIcon([Out] out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetEffectiveUILevel([Out] out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetPropertyString([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.BStr)] string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetPropertyBoolean([In, MarshalAs(UnmanagedType.BStr)] string name, [In] int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetPropertyInteger([In, MarshalAs(UnmanagedType.BStr)] string name, [In] int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void SetPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, [In] string[] value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void AddToPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.BStr)] string value, [In] int ignore_duplicates);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void RemoveFromPropertyStringList([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.BStr)] string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void PropertyIsConfiguredByPolicy([In, MarshalAs(UnmanagedType.BStr)] string name, [Out] out int is_policy);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void GetBRMProperty([In, MarshalAs(UnmanagedType.BStr)] string name, [Out, MarshalAs(UnmanagedType.BStr)] out string value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        public virtual extern void ReadScrambledFile([In, MarshalAs(UnmanagedType.BStr)] string filename, [Out] out byte[] contents);
        public virtual extern event IBrDevicePerUserNotificationEvents_StateChangedEventHandler StateChanged;
        /// <summary>
        /// Each event's add and remove accessors are runtime-provided. Adding the first handler
        /// connects to the server's connection point, and the server's calls are forwarded to the
        /// delegates.
        /// </summary>
        public virtual extern event IBrDevicePerUserNotificationEvents_DoActionsEventHandler DoActions;
        public virtual extern event IBrDevicePerUserNotificationEvents_ReconnectedEventHandler Reconnected;
        public virtual extern event IBrDevicePerUserNotificationEvents_DisconnectedEventHandler Disconnected;
    }

    [Guid("5680D62B-F54C-4E57-B500-0925CDCBC8C5")]
    public enum BralaraNetworkContainmentType
    {
        BrCTMT_VM_NOT_RUNNING = 0,
        BrCTMT_NETWORK_DENIED = 1,
        BrCTMT_LOW_VALUE = 2,
        BrCTMT_HIGH_VALUE = 3,
        BrCTMT_INTRANET = 4,
        BrCTMT_NETWORK_UNLIMITED = 5
    }

    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct FileAccessDeniedRecord
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string exe_path;
        [MarshalAs(UnmanagedType.BStr)]
        public string file_path;
        public int denied_count;
    }

    [StructLayout(LayoutKind.Sequential, Pack=8)]
    [ComConversionLoss]
    public struct FileAccessDeniedRecordList
    {
        public int reclength;
        /// <summary>
        /// reclength is a 32-bit int that travels next to the pointer.
        /// </summary>
        [ComConversionLoss]
        public System.IntPtr records;
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("AC35C297-0A70-4BB6-BB02-706EBF9171E8"), TypeLibType(TypeLibTypeFlags.FDispatchable), ComImport]
    public interface IBrDevicePerUserNotificationEvents
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StateChanged([In] UserStateType state);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)]
        void DoActions([In] ManagementAgentActionType action);
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Reconnected();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        void Disconnected();
    }

    [ComVisible(false)]
    public delegate void IBrDevicePerUserNotificationEvents_DisconnectedEventHandler();

    [ComVisible(false)]
    public delegate void IBrDevicePerUserNotificationEvents_DoActionsEventHandler([In] ManagementAgentActionType action);

    [ComVisible(false)]
    public delegate void IBrDevicePerUserNotificationEvents_ReconnectedEventHandler();

    [ComVisible(false)]
    public delegate void IBrDevicePerUserNotificationEvents_StateChangedEventHandler([In] UserStateType state);
}
