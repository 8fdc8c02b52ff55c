namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;

    // The event accessors of the interface, handed to the add_/remove_ bodies, and the release of the sinks.
    internal sealed partial class IBrDevicePerUserNotificationEvents_EventProvider {
        /// <summary>
        /// The explicit event accessors only forward to the add_ and remove_ methods, so all
        /// locking and sink bookkeeping happens there.
        /// </summary>
        event IBrDevicePerUserNotificationEvents_StateChangedEventHandler IBrDevicePerUserNotificationEvents_Event.StateChanged {
            add { this.add_StateChanged(value); }
            remove { this.remove_StateChanged(value); }
        }

        event IBrDevicePerUserNotificationEvents_DoActionsEventHandler IBrDevicePerUserNotificationEvents_Event.DoActions {
            add { this.add_DoActions(value); }
            remove { this.remove_DoActions(value); }
        }

        event IBrDevicePerUserNotificationEvents_ReconnectedEventHandler IBrDevicePerUserNotificationEvents_Event.Reconnected {
            add { this.add_Reconnected(value); }
            remove { this.remove_Reconnected(value); }
        }

        event IBrDevicePerUserNotificationEvents_DisconnectedEventHandler IBrDevicePerUserNotificationEvents_Event.Disconnected {
            add { this.add_Disconnected(value); }
            remove { this.remove_Disconnected(value); }
        }

        /// <summary>
        /// This covers a provider that is never disposed. Release checks for a null connection
        /// point, so it does nothing if Dispose already ran.
        /// </summary>
        ~IBrDevicePerUserNotificationEvents_EventProvider() {
            this.Release();
        }

        /// <summary>
        /// Release unadvises every listed sink, then releases the connection point. It nulls both
        /// fields so that a later add_ runs Init again.
        /// </summary>
        private void Release() {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint != null) {
                    // Any exception thrown while unadvising is discarded. Control still reaches
                    // the finally block, so the lock is always released.
                    foreach (IBrDevicePerUserNotificationEvents_SinkHelper sink in this.m_aEventSinkHelpers) {
                        this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            } catch (Exception) {
            } finally {
                Monitor.Exit(this);
            }
        }
    }
}
