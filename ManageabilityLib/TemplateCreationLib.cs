/*
 * Declares the managed layouts of COM data about template creation and per-user state, plus the
 * enums their fields use. Every struct is sequential, so field order and the Pack value set the
 * byte layout the native side expects. Reordering, adding or retyping a field moves the offsets of
 * every later field. A UserState pairs a UserStateType with a StateQualifier whose pointer fields
 * are named after those states. TemplateCreateState gathers the spec, request state, progress, two
 * stage records and error codes for one template. Pointer fields are raw IntPtr values, so callers
 * must read what they address through Marshal.
 */
namespace ManageabilityLib
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Pairs a count with a raw pointer. The element type of the block at states is not declared
    /// here, and the marshaler neither copies nor frees that block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8), Guid("166DFA18-FDFB-4908-9755-E30C89BD335E"), ComConversionLoss]
    public struct TemplateCreateStateList
    {
        public int length;
        [ComConversionLoss]
        public IntPtr states;
    }

    /// <summary>
    /// startDateTime fills offsets 0 to 7, so currentlyRunningTemplateInfo starts no earlier than
    /// offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8), Guid("F86DD6FC-843F-43BE-9597-246FA97B3AA6")]
    public struct UserStateRunningQualifier
    {
        public long startDateTime;
        public LoadedTemplateInfo currentlyRunningTemplateInfo;
    }

    /// <summary>
    /// Holds twelve pointer fields, each named after a UserStateType case. Under Pack=8 the struct
    /// is 96 bytes in a 64-bit process and 48 bytes in a 32-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8), Guid("2310E7DC-D10B-449F-8D31-A79CF825DF70"), ComConversionLoss]
    public struct StateQualifier
    {
        [ComConversionLoss]
        public IntPtr running;
        [ComConversionLoss]
        public IntPtr foregroundTemplating;
        [ComConversionLoss]
        public IntPtr disabled;
        [ComConversionLoss]
        public IntPtr stopped;
        [ComConversionLoss]
        public IntPtr blockedPermanent;
        [ComConversionLoss]
        public IntPtr blockedTransient;
        [ComConversionLoss]
        public IntPtr checkingRequirement;
        [ComConversionLoss]
        public IntPtr checkingTemplate;
        [ComConversionLoss]
        public IntPtr noTemplate;
        [ComConversionLoss]
        public IntPtr backgroundTemplating;
        [ComConversionLoss]
        public IntPtr checkingMachineStatus;
        [ComConversionLoss]
        public IntPtr pendingAutoUpdates;
    }

    /// <summary>
    /// Has the same single-field shape as the other checking and pending qualifiers. Each carries
    /// its own Guid, so COM sees them as distinct types even though their layouts match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=4), Guid("076D6B6E-261C-456D-BDBA-D1AB7CF07848")]
    public struct UserStateCheckingTemplateQualifier
    {
        public StateProgress progress;
    }

    [StructLayout(LayoutKind.Sequential, Pack=4), Guid("C15EFE1D-7FA5-4BDA-9B7D-230CD1F030F6")]
    public struct UserStatePendingAutoUpdatesQualifier
    {
        public StateProgress progress;
    }

    [Guid("451F649D-3218-48D0-BB5C-50C650520F15"), StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct UserStateForegroundTemplatingQualifier
    {
        public OverallTemplateCreateData state;
        public TemplateDataForUser currentUserData;
    }

    /// <summary>
    /// startDateTime is a plain 64-bit value. Marshaling does no DateTime conversion, and this
    /// struct defines no unit or epoch for it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8), Guid("DA0308FD-64A0-4B21-9056-07549DA85405")]
    public struct UserStateNoTemplateQualifier
    {
        public long startDateTime;
        public OverallTemplateCreateData lastTemplateCreateState;
    }

    [StructLayout(LayoutKind.Sequential, Pack=8), Guid("68C22927-2944-49D6-8E8B-322C9F11D37E")]
    public struct UserStateStoppedQualifier
    {
        public long startDateTime;
    }

    [Guid("64B1A8CB-C237-4F9D-8AC4-19E87D123826"), StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct UserStateBlockedTransientQualifier
    {
        public long startDateTime;
        public BlockedTransientFlags reason;
    }

    /// <summary>
    /// Three 32-bit ints under Pack=4 make a 12-byte block at offsets 0, 4 and 8. The flag fields
    /// here are plain int, unlike the typed reason fields of the blocked qualifiers.
    /// </summary>
    [Guid("76055E9D-3B85-4FE6-97AD-CE91FA40393B"), StructLayout(LayoutKind.Sequential, Pack=4)]
    public struct TemplateCreationExtendedError
    {
        public int CreationErrorCode;
        public int BlockedPermanentFlags;
        public int BlockedTransientFlags;
    }

    [Guid("1FF05316-23B9-48EB-938A-86D3B67C0CE7"), StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct UserStateBackgroundTemplatingQualifier
    {
        public OverallTemplateCreateData backupTemplateCreate;
        public LoadedTemplateInfo currentlyRunningTemplateInfo;
        public TemplateDataForUser currentUserData;
    }

    [Guid("9687BFE9-ACAB-4903-80E6-F5264B79CE4E"), StructLayout(LayoutKind.Sequential, Pack=4)]
    public struct UserStateCheckingRequirementQualifier
    {
        public StateProgress progress;
    }

    [StructLayout(LayoutKind.Sequential, Pack=8), Guid("4403EF72-066C-46FD-BBFA-D8959A272FE5")]
    public struct UserStateBlockedPermanentQualifier
    {
        public long startDateTime;
        public BlockedPermanentFlags reason;
    }

    /// <summary>
    /// state picks which case applies. The qualifier is embedded inline rather than referenced, so
    /// its twelve pointers sit directly after ProtectedState in the layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8), Guid("8F80EF15-52F2-448C-88B9-548FD747E3B6")]
    public struct UserState
    {
        public ManageabilityLib.UserStateType state;
        public ManageabilityLib.ProtectedState ProtectedState;
        public ManageabilityLib.StateQualifier qualifier;
    }

    [Guid("6D97E2E7-8DDE-44C8-834E-BBE67406FCB1"), StructLayout(LayoutKind.Sequential, Pack=4)]
    public struct UserStateCheckingMachineStatusQualifier
    {
        public StateProgress progress;
    }

    [Guid("FE24172D-67AC-44C3-B808-AAB39A4EC14B"), StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct UserStateDisabledQualifier
    {
        public long startDateTime;
    }

    /// <summary>
    /// All is the sum of every other nonzero member: 1+16+32+64+256+512 = 881. Values 2, 4, 8 and
    /// 128 are unassigned. The enum has no Flags attribute, so ToString prints a combination that
    /// is not a defined member, such as 17, as a number.
    /// </summary>
    public enum TemplateCreateCategory
    {
        TemplateCreateCategoryNone = 0,
        TemplateCreateCategoryManual = 1,
        TemplateCreateCategoryNewInstall = 16,
        TemplateCreateCategoryUpgrade = 32,
        TemplateCreateCategoryNoTemplate = 64,
        TemplateCreateCategoryTemplateUpdate = 256,
        TemplateCreateCategoryTemplateDamaged = 512,
        TemplateCreateCategoryAll = 881
    }

    /// <summary>
    /// An int-sized enum followed by an int gives an 8-byte block under Pack=4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=4)]
    public struct TemplateCreateProgress
    {
        public TemplateCreateProgressState progressState;
        public int secondsRemaining;
    }

    /// <summary>
    /// The values run in one sequence: 1 to 29 are stage 1 and 30 to 50 are stage 2. The stage can
    /// therefore be read from a value's range, and numeric order follows the listed order.
    /// </summary>
    public enum TemplateCreateProgressState
    {
        NotStarted = 0,
        Stage1NotStarted = 1,
        Stage1Starting = 2,
        Stage1CheckingDeviceCapability = 3,
        Stage1CreatingDirectories = 4,
        Stage1CopyingHardwareConfig = 5,
        Stage1CopyingDistributionImage = 6,
        Stage1ConfiguringGuestSupportablity = 7,
        Stage1PreparingManifestEntries = 8,
        Stage1PreparingOfflineRegistry = 9,
        Stage1ReplicateLicenceData = 10,
        Stage1WaitForInstallations = 11,
        Stage1ImportCOMRegistryKeys = 12,
        Stage1AtomicDataSnapshot = 13,
        Stage1CommittingOfflineRegistry = 14,
        Stage1Snapshoting = 15,
        Stage1PreparingApplicationCopy = 16,
        Stage1CopyingData = 17,
        Stage1CreateTemplateVM = 18,
        Stage1ConfigureTemplateVMHardware = 19,
        Stage1SecondBootStart = 20,
        Stage1SecondBootCopyingAtomicTemplateData = 21,
        Stage1SecondBootCopyingGuestTools = 22,
        Stage1SecondBootPoweringOn = 23,
        Stage1SecondBootStartingIPC = 24,
        Stage1SecondBootConfiguringGuest = 25,
        Stage1SecondBootShuttingDown = 26,
        Stage1SealingData = 27,
        Stage1ExtractingUserRegistry = 28,
        Stage1Finished = 29,
        Stage2NotStarted = 30,
        Stage2Starting = 31,
        Stage2PatchUserRegistry = 32,
        Stage2CreateTemplateVM = 33,
        Stage2ConfigureTemplateVMHardware = 34,
        Stage2LastBootPoweringOn = 35,
        Stage2LastBootStartingIPC = 36,
        Stage2LastBootConfiguringGuest = 37,
        Stage2LastBootMemoryOptimizePrep = 38,
        Stage2LastBootMemoryOptimizeDoc = 39,
        Stage2LastBootMemoryOptimizeMidwayFlush = 40,
        Stage2LastBootMemoryOptimizeExternalApps = 41,
        Stage2LastBootMemoryOptimizeBrowser = 42,
        Stage2LastBootMemoryOptimizeEndLastBootExternal = 43,
        Stage2LastBootMemoryOptimizeEndLastBoot = 44,
        Stage2LastBootAdjustResolution = 45,
        Stage2LastBootSettleGuest = 46,
        Stage2LastBootCreatingSnapshot = 47,
        Stage2LastBootBootShuttingDown = 48,
        Stage2TemplateSeal = 49,
        Stage2Finished = 50,
        /// <summary>
        /// Shares the value 50 with Stage2Finished, so Enum.GetName or ToString for 50 may return
        /// either name. Compare numbers rather than names.
        /// </summary>
        TemplateCreateProgressStateLast = 50
    }

    /// <summary>
    /// A zero-initialized field of this type reads as TemplateInValid.
    /// </summary>
    public enum TemplateCreateRequestState
    {
        TemplateInValid = 0,
        TemplateQueued = 1,
        TemplateInProgress = 2,
        TemplateErrored = 3,
        TemplateCanceled = 4,
        TemplateCompleted = 5,
        TemplateBlocked = 6,
        TemplateCanceling = 7,
        TemplatePausedQueued = 8,
        TemplatePausedInProgress = 9
    }

    /// <summary>
    /// categories is a plain uint, so any TemplateCreateCategory value must be cast to store it.
    /// reason is marshaled as a BSTR, and a null string becomes a null pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct TemplateCreateState
    {
        public MachineSpec spec;
        public TemplateCreateRequestState state;
        public TemplateCreateProgress progress;
        public TemplateStageData stage1;
        public TemplateStageData stage2;
        public TemplateCreationExtendedError error;
        public uint categories;
        [MarshalAs(UnmanagedType.BStr)]
        public string reason;
        public int generation;
    }

    /// <summary>
    /// The three strings marshal as BSTRs, while the two state fields stay raw pointers that the
    /// marshaler does not follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8), ComConversionLoss]
    public struct TemplateDataForUser
    {
        public int ignoredUser;
        [MarshalAs(UnmanagedType.BStr)]
        public string userSid;
        [MarshalAs(UnmanagedType.BStr)]
        public string coveringTemplate;
        [MarshalAs(UnmanagedType.BStr)]
        public string usableTemplate;
        [ComConversionLoss]
        public IntPtr coveringTemplateState;
        [ComConversionLoss]
        public IntPtr usableTemplateState;
    }

    /// <summary>
    /// count and usersData form a counted pointer whose element type is not declared here, so the
    /// layout itself does not check that count matches the block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8), ComConversionLoss]
    public struct TemplateDataForUsers
    {
        public int count;
        [ComConversionLoss]
        public IntPtr usersData;
    }

    /// <summary>
    /// generation is unsigned here while TemplateCreateState.generation is signed, so copying one
    /// into the other needs a cast.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct TemplateStageData
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string name;
        public uint generation;
        public long creationTime;
    }

    /// <summary>
    /// Six BSTR pointers make the record 48 bytes in a 64-bit process and 24 bytes in a 32-bit one,
    /// with no padding under Pack=8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)]
    public struct UserDirectoryRecordCOM
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string user_name;
        [MarshalAs(UnmanagedType.BStr)]
        public string domain_name;
        [MarshalAs(UnmanagedType.BStr)]
        public string local_appdata;
        [MarshalAs(UnmanagedType.BStr)]
        public string locallow_appdata;
        [MarshalAs(UnmanagedType.BStr)]
        public string local_br_appdata;
        [MarshalAs(UnmanagedType.BStr)]
        public string locallow_br_appdata;
    }

    /// <summary>
    /// A zeroed UserState reads as UserStateUnknown. The Guid fixes the enum's COM identity, so
    /// changing it breaks matching with the other side.
    /// </summary>
    [Guid("5825EE81-9E50-4271-9A23-CD76BFE59E0E")]
    public enum UserStateType
    {
        UserStateUnknown = 0,
        UserStateRunning = 1,
        UserStateForegroundTemplating = 2,
        UserStateDisabled = 3,
        UserStateStopped = 4,
        UserStateBlockedPermanent = 5,
        UserStateBlockedTransient = 6,
        UserStateCheckingRequirement = 7,
        UserStateCheckingTemplate = 8,
        UserStateNoTemplate = 9,
        UserStateBackgroundTemplating = 10,
        UserStateCheckingMachineStatus = 11,
        UserStateRunningSuspended = 12,
        UserStatePendingAutoUpdates = 13,
        UserStateDeviceServiceNotInstalled = 14,
        UserStateDeviceServiceInstalledNotRunning = 15,
        UserStateNotRegistered = 16,
        UserStateOperatingSystemUpgraded = 17,
        UserStateUpdatePowerCycling = 18
    }

    /// <summary>
    /// Zero maps to VMBasicStateUnknown, so an unset field reads as unknown.
    /// </summary>
    public enum VMBasicState
    {
        VMBasicStateUnknown = 0,
        VMBasicStateInit = 1,
        VMBasicStateRunning = 2,
        VMBasicStateRunningLowPriority = 3,
        VMBasicStateRunningCPUThrottling = 4,
        VMBasicStatePaused = 5,
        VMBasicStateSuspended = 6,
        VMBasicStateAborted = 7,
        VMBasicStateDestroyed = 8
    }

    /// <summary>
    /// Zero maps to VMDetailStateUnknown, so an unset field reads as unknown.
    /// </summary>
    public enum VMDetailState
    {
        VMDetailStateUnknown = 0,
        VMDetailStateInit = 1,
        VMDetailStateStandby = 2,
        VMDetailStateStandbyPaused = 3,
        VMDetailStateActive = 4,
        VMDetailStateInactiveVisible = 5,
        VMDetailStateInactiveInvisible = 6,
        VMDetailStatePaused = 7,
        VMDetailStatePreSuspended = 8,
        VMDetailStateSuspended = 9,
        VMDetailStatePrePause = 10,
        VMDetailStatePreSwapin = 11,
        VMDetailStatePreDelete = 12,
        VMDetailStateDeleted = 13,
        VMDetailStateDeletedPaused = 14,
        VMDetailStateDeletedSuspended = 15,
        VMDetailStatePreDestroyed = 16,
        VMDetailStateDestroyed = 17,
        VMDetailStateRecoveryFailed = 18,
        VMDetailStateStartFailed = 19,
        VMDetailStateTerminatedFailed = 20
    }

    /// <summary>
    /// Zero maps to VMPOOL_STATE_RUNNING, so an unset or zeroed field of this type reads as running
    /// rather than as an unknown state.
    /// </summary>
    public enum VMPOOL_STATE
    {
        VMPOOL_STATE_RUNNING = 0,
        VMPOOL_STATE_EXIT = 1,
        VMPOOL_STATE_MEMORY_SAVE = 2,
        VMPOOL_STATE_SUSPENDED = 3
    }

    /// <summary>
    /// Zero maps to FILTER_FILE, so a default value selects the file filter.
    /// </summary>
    public enum _tagACCESS_DENIED_LIST_FILTER
    {
        FILTER_FILE = 0,
        FILTER_EXE = 1,
        FILTER_RECENT_LIST = 2
    }
}
