/*
 * Mirrors a native record describing one running application for COM marshaling, so field order
 * and 8-byte packing must match the native side.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("22EC19C2-7939-4859-9301-23EE8BF79A8A")]
    public struct AppInfo {
        public AppType AppType;
        public long appId;
        [MarshalAs(UnmanagedType.BStr)]
            public string appDisplayName;
        public long proxyId;
        public long vmId;
        public ProxyState ProxyState;
        [MarshalAs(UnmanagedType.BStr)]
            public string appExeFullPath;
        [MarshalAs(UnmanagedType.BStr)]
            public string appExePrettyName;
        /// <summary>
        /// Marshaled as an IUnknown COM pointer, so callers must cast it to whatever interface they
        /// expect.
        /// </summary>
        [MarshalAs(UnmanagedType.IUnknown)]
            public object thumbnailImage;
    }
}
