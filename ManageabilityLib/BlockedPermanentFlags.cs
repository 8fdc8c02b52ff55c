/*
 * Reasons that rule out the device permanently, each a single bit so several can be combined with
 * bitwise OR; zero means none.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;

    [Guid("E64780C2-D999-4350-A3E7-F3ED90698E89")]
    public enum BlockedPermanentFlags {
        /// <summary>
        /// Without a Flags attribute, ToString on a combined value prints the number instead of the
        /// names.
        /// </summary>
        BlockedPermanentFlagNone = 0x00000000,
        VTxNotCapable = 0x00000001,
        VTxDisabled = 0x00000002,
        EPTDisabled = 0x00000004,
        NotEnoughMemory = 0x00000008,
        PAENotSupported = 0x00000010,
        PAEDisabled = 0x00000020,
        HyperVEnabled = 0x00000040,
        NoKB3033929 = 0x00000100,
        UnsupportedAMDCPU = 0x00000200,
        AXNotSupported = 0x00000400,
        AXMissingEFI = 0x00000800,
        AXMissingWin10 = 0x00001000,
        AXMissingSupportedCpu = 0x00002000,
        AXMissingSecureBootSignature = 0x00004000,
        AXMissingVMCSShadow = 0x00008000,
    }
}
