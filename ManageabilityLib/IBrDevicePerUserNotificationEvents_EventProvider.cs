namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    internal sealed partial class IBrDevicePerUserNotificationEvents_EventProvider : IBrDevicePerUserNotificationEvents_Event, IDisposable {
        private IConnectionPointContainer m_ConnectionPointContainer;
        private ArrayList m_aEventSinkHelpers;
        private IConnectionPoint m_ConnectionPoint;

        private void Init() {
            IConnectionPoint tmp = null;
            Guid tmp2 = new Guid(new byte[] { 0x97, 0xc2, 0x35, 0xac, 0x70, 0x0a, 0xb6, 0x4b, 0xbb, 0x02, 0x70, 0x6e, 0xbf, 0x91, 0x71, 0xe8 });
            this.m_ConnectionPointContainer.FindConnectionPoint(ref tmp2, out tmp);
            this.m_ConnectionPoint = (IConnectionPoint)tmp;
            this.m_aEventSinkHelpers = new ArrayList();
            return;
        }

        public void add_StateChanged(IBrDevicePerUserNotificationEvents_StateChangedEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                IBrDevicePerUserNotificationEvents_SinkHelper a = new IBrDevicePerUserNotificationEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(a, out dwCookie);
                a.m_dwCookie = dwCookie;
                a.m_StateChangedDelegate = b;
                this.m_aEventSinkHelpers.Add(a);
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public void remove_StateChanged(IBrDevicePerUserNotificationEvents_StateChangedEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    int a = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < a; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper c = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        if (c.m_StateChangedDelegate != null && c.m_StateChangedDelegate.Equals(b)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(c.m_dwCookie);
                            if (a <= 1) {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public void add_DoActions(IBrDevicePerUserNotificationEvents_DoActionsEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                IBrDevicePerUserNotificationEvents_SinkHelper a = new IBrDevicePerUserNotificationEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(a, out dwCookie);
                a.m_dwCookie = dwCookie;
                a.m_DoActionsDelegate = b;
                this.m_aEventSinkHelpers.Add(a);
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public void remove_DoActions(IBrDevicePerUserNotificationEvents_DoActionsEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    int a = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < a; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper c = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        if (c.m_DoActionsDelegate != null && c.m_DoActionsDelegate.Equals(b)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(c.m_dwCookie);
                            if (a <= 1) {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public void add_Reconnected(IBrDevicePerUserNotificationEvents_ReconnectedEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                IBrDevicePerUserNotificationEvents_SinkHelper a = new IBrDevicePerUserNotificationEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(a, out dwCookie);
                a.m_dwCookie = dwCookie;
                a.m_ReconnectedDelegate = b;
                this.m_aEventSinkHelpers.Add(a);
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public void remove_Reconnected(IBrDevicePerUserNotificationEvents_ReconnectedEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    int a = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < a; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper c = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        if (c.m_ReconnectedDelegate != null && c.m_ReconnectedDelegate.Equals(b)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(c.m_dwCookie);
                            if (a <= 1) {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public void add_Disconnected(IBrDevicePerUserNotificationEvents_DisconnectedEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                IBrDevicePerUserNotificationEvents_SinkHelper a = new IBrDevicePerUserNotificationEvents_SinkHelper();
                int dwCookie = 0;
                this.m_ConnectionPoint.Advise(a, out dwCookie);
                a.m_dwCookie = dwCookie;
                a.m_DisconnectedDelegate = b;
                this.m_aEventSinkHelpers.Add(a);
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public void remove_Disconnected(IBrDevicePerUserNotificationEvents_DisconnectedEventHandler b) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    int a = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < a; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper c = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        if (c.m_DisconnectedDelegate != null && c.m_DisconnectedDelegate.Equals(b)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(c.m_dwCookie);
                            if (a <= 1) {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                    }
                }
            } finally {
                Monitor.Exit(this);
            }
            return;
        }

        public IBrDevicePerUserNotificationEvents_EventProvider(Object container) {
            this.m_ConnectionPointContainer = (IConnectionPointContainer)container;
        }

        public void Dispose() {
            this.Release();
            GC.SuppressFinalize(this);
        }
    }
}
