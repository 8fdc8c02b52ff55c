/*
 * COM class imported by its CLSID; constructing it creates the native object, and both methods
 * forward straight to it to obtain a per-user service, either for the caller's user or for a given
 * session.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("680696D5-034D-4574-BBA2-D966554C460B")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport()]
    public class BrDeviceServiceClass : IBrDeviceServiceProvider, BrDeviceService {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void GetCurrentUserService([MarshalAs(UnmanagedType.Interface)] out BrDeviceServicePerUser perUserService);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void GetUserServiceForSession([In] uint session_id, [MarshalAs(UnmanagedType.Interface)] out BrDeviceServicePerUser perUserService);
    }
}
