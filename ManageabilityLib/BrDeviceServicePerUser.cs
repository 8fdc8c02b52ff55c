namespace ManageabilityLib {
    using System.Runtime.InteropServices;

    /// <summary>
    /// This has the same IID as IBrDeviceServicePerUser, and it also exposes the four notification
    /// events.
    /// </summary>
    [Guid("519397AC-BF12-48E3-A90C-1D0B427402A5")]
    [CoClass(typeof(BrDeviceServicePerUserClass))]
    [ComImport()]
    public interface BrDeviceServicePerUser : IBrDeviceServicePerUser, IBrDevicePerUserNotificationEvents_Event {
    }
}
