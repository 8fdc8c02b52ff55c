/*
 * Three 32-bit integer options passed to native code with 4-byte packing; field order fixes the
 * native layout.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Guid("283C0A30-EE4B-4276-8BF9-A3606CEDE598")]
    public struct ApplicationStatsOptions {
        public int captureScreenImage;
        public int includeStandBy;
        public int includeVMRuntimeStats;
    }
}
