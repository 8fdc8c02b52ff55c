/*
 * Receives COM event calls as the events-interface implementation and forwards each to its
 * matching delegate when that delegate is set. The provider fills one delegate per sink, so a sink
 * passes on one event kind and ignores the rest.
 */
namespace ManageabilityLib {
    using System.Runtime.InteropServices;

    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class IBrDevicePerUserNotificationEvents_SinkHelper : IBrDevicePerUserNotificationEvents {
        public IBrDevicePerUserNotificationEvents_StateChangedEventHandler m_StateChangedDelegate;
        public IBrDevicePerUserNotificationEvents_DoActionsEventHandler m_DoActionsDelegate;
        public IBrDevicePerUserNotificationEvents_ReconnectedEventHandler m_ReconnectedDelegate;
        public IBrDevicePerUserNotificationEvents_DisconnectedEventHandler m_DisconnectedDelegate;
        /// <summary>
        /// Cookie returned by Advise; the provider passes it to Unadvise when the handler is
        /// removed.
        /// </summary>
        public int m_dwCookie;

        public void StateChanged(UserStateType state) {
            if (m_StateChangedDelegate != null) {
                m_StateChangedDelegate(state);
            }
        }

        public void DoActions(ManagementAgentActionType action) {
            if (m_DoActionsDelegate != null) {
                m_DoActionsDelegate(action);
            }
        }

        public void Reconnected() {
            if (m_ReconnectedDelegate != null) {
                m_ReconnectedDelegate();
            }
        }

        public void Disconnected() {
            if (m_DisconnectedDelegate != null) {
                m_DisconnectedDelegate();
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly, such as the provider, creates sinks; all fields
        /// start empty until Advise and the handler assignment fill them.
        /// </summary>
        internal IBrDevicePerUserNotificationEvents_SinkHelper() {
            m_dwCookie = 0;
            m_StateChangedDelegate = null;
            m_DoActionsDelegate = null;
            m_ReconnectedDelegate = null;
            m_DisconnectedDelegate = null;
        }
    }
}
