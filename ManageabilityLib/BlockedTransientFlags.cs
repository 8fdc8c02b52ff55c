/*
 * Temporary blocking reasons, each a distinct single bit, so one status value can carry several at
 * once and be tested with bitwise AND.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;

    [Guid("81573C45-038F-4FFA-A03F-E5A97074B610")]
    public enum BlockedTransientFlags {
        /// <summary>
        /// Zero means no flag is set; test a reason with (value &amp; flag) != 0 rather than
        /// equality, since other bits may also be set.
        /// </summary>
        BlockedTransientFlagNone = 0x00000000,
        InternalError = 0x00000001,
        NotEnoughDisk = 0x00000002,
        Unlicensed = 0x00000004,
        WindowsUpdateRebootPending = 0x00000010,
        WindowsUpdateInProgress = 0x00000020,
        VSSServiceDisabled = 0x00000040,
        ActiveinAnotherSession = 0x00000080,
        NotEnoughFreeMemory = 0x00000100,
        MicroVMLoadError = 0x00000400,
        vSentryRebootPending = 0x00000800,
        VBAMissing = 0x00001000,
        WindowsUpdatesMissing = 0x00004000,
        WindowsLangPackMissing = 0x00008000,
        ShadowCopyProviderDisabled = 0x00010000,
        UnsupportedUserLanguage = 0x00020000,
        GladinetAlreadyInstalled = 0x00040000,
        OfficeUiLangPackMissing = 0x00080000,
        OfficeNotActivated = 0x00100000,
        WindowsOsIncompatible = 0x00200000,
        AXInstallError = 0x00400000,
        AXBlockingUxen = 0x00800000,
        AXSuspendBitLocker = 0x01000000,
        AXTestBootFail = 0x02000000,
        AXFastBootBug = 0x04000000,
        AXBcdBootFail = 0x08000000,
        /// <summary>
        /// The highest bit used is 0x10000000, so every combination still fits in a positive 32-bit
        /// int.
        /// </summary>
        MachineIdChanged = 0x10000000,
    }
}
