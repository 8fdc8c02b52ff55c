/*
 * Native statistics record with embedded VM statistics and two lists, each given as a raw pointer
 * with its count just before it.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("E81C9331-D343-4F8E-9BC2-480562C94A5E")]
    [ComConversionLoss]
    public struct ApplicationStats {
        public MicroVMStatistics vmsStats;
        public int appInfoListLength;
        [ComConversionLoss]
            public IntPtr appInfoList;
        public int vmInfoListLength;
        [ComConversionLoss]
            public IntPtr vmInfoList;
    }
}
