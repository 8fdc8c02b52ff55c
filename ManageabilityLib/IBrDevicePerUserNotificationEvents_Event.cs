namespace ManageabilityLib {
    using System.Runtime.InteropServices;

    /// <summary>
    /// The runtime sends adding and removing of these events to
    /// IBrDevicePerUserNotificationEvents_EventProvider, which advises the COM connection point.
    /// </summary>
    [ComEventInterface(typeof(IBrDevicePerUserNotificationEvents), typeof(IBrDevicePerUserNotificationEvents_EventProvider))]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComVisible(false)]
    public interface IBrDevicePerUserNotificationEvents_Event {
        event IBrDevicePerUserNotificationEvents_StateChangedEventHandler StateChanged;
        event IBrDevicePerUserNotificationEvents_DoActionsEventHandler DoActions;
        event IBrDevicePerUserNotificationEvents_ReconnectedEventHandler Reconnected;
        event IBrDevicePerUserNotificationEvents_DisconnectedEventHandler Disconnected;
    }
}
