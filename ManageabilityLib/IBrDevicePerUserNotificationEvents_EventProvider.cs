/*
 * Turns COM connection-point callbacks into .NET event subscriptions for four events. Each add_
 * call creates its own sink helper, advises it on the container's connection point and keeps it in
 * a list. Each remove_ call finds the matching sink, unadvises it, and drops the connection point
 * once the list empties. The connection point is looked up lazily on the first subscription and
 * again after every full unsubscribe. All subscription changes lock this object, so adds and
 * removes from different threads cannot interleave.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    internal sealed partial class IBrDevicePerUserNotificationEvents_EventProvider : IBrDevicePerUserNotificationEvents_Event, IDisposable {
        /// <summary>
        /// Set only by the constructor; Init queries it for the connection point each time the list
        /// restarts from empty.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Holds one sink per subscribed handler; null before the first add and after the last
        /// remove, in step with m_ConnectionPoint.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Null means no live subscription; the add_ methods use that to decide whether Init must
        /// run first.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Asks the container for the connection point of the events interface, identified by that
        /// interface's GUID; a failing HRESULT from FindConnectionPoint surfaces as an exception.
        /// </summary>
        private void Init() {
            Guid eventsInterfaceId = typeof(IBrDevicePerUserNotificationEvents).GUID;
            this.m_ConnectionPointContainer.FindConnectionPoint(ref eventsInterfaceId, out this.m_ConnectionPoint);
            // A fresh list each time, so sinks from an earlier, fully removed round are never
            // reused.
            this.m_aEventSinkHelpers = new ArrayList();
        }

        public void add_StateChanged(IBrDevicePerUserNotificationEvents_StateChangedEventHandler handler) {
            // Locks on this instance; the finally block releases the lock even if Init or Advise
            // throws.
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                // A separate sink per handler ties each cookie to exactly one delegate, so one
                // handler can be unadvised without touching the others.
                IBrDevicePerUserNotificationEvents_SinkHelper sink = new IBrDevicePerUserNotificationEvents_SinkHelper();
                // Advise runs before the delegate is stored, so a callback arriving in between
                // hits the sink's null check and is dropped. If Advise throws, the sink is never
                // added to the list.
                this.m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
                sink.m_StateChangedDelegate = handler;
                this.m_aEventSinkHelpers.Add(sink);
            } finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Removes at most one subscription: the first sink, in add order, whose StateChanged
        /// delegate equals the handler. Unknown handlers and calls with no subscriptions do
        /// nothing. Example: with two sinks, count is 2, so removing one keeps the connection
        /// point; removing the other then sees count 1 and releases it.
        /// </summary>
        public void remove_StateChanged(IBrDevicePerUserNotificationEvents_StateChangedEventHandler handler) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    // Count is taken before removal, so count <= 1 below means this sink was the
                    // last one in the list.
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper sink = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        // Sinks registered for other events have a null delegate here and are
                        // skipped.
                        if (sink.m_StateChangedDelegate != null && sink.m_StateChangedDelegate.Equals(handler)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            // Unadvise uses the cookie that Advise stored in the sink, ending
                            // callbacks to that sink.
                            this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                            if (count <= 1) {
                                // Releasing the connection point and nulling both fields returns
                                // the provider to its starting state, so the next add_ call runs
                                // Init again.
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
        }

        /// <summary>
        /// Same pattern as add_StateChanged, storing the handler in the DoActions slot of a new
        /// sink.
        /// </summary>
        public void add_DoActions(IBrDevicePerUserNotificationEvents_DoActionsEventHandler handler) {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                IBrDevicePerUserNotificationEvents_SinkHelper sink = new IBrDevicePerUserNotificationEvents_SinkHelper();
                this.m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
                sink.m_DoActionsDelegate = handler;
                this.m_aEventSinkHelpers.Add(sink);
            } finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Matches only sinks with a DoActions delegate; otherwise the same as remove_StateChanged.
        /// </summary>
        public void remove_DoActions(IBrDevicePerUserNotificationEvents_DoActionsEventHandler handler) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper sink = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        if (sink.m_DoActionsDelegate != null && sink.m_DoActionsDelegate.Equals(handler)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                            if (count <= 1) {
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
        }

        /// <summary>
        /// Same pattern as add_StateChanged for the argument-less Reconnected event.
        /// </summary>
        public void add_Reconnected(IBrDevicePerUserNotificationEvents_ReconnectedEventHandler handler) {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                IBrDevicePerUserNotificationEvents_SinkHelper sink = new IBrDevicePerUserNotificationEvents_SinkHelper();
                this.m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
                sink.m_ReconnectedDelegate = handler;
                this.m_aEventSinkHelpers.Add(sink);
            } finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Matches only sinks with a Reconnected delegate; the last removal releases the connection
        /// point as in the other remove_ methods.
        /// </summary>
        public void remove_Reconnected(IBrDevicePerUserNotificationEvents_ReconnectedEventHandler handler) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper sink = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        if (sink.m_ReconnectedDelegate != null && sink.m_ReconnectedDelegate.Equals(handler)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                            if (count <= 1) {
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
        }

        /// <summary>
        /// Same pattern as add_StateChanged for the argument-less Disconnected event.
        /// </summary>
        public void add_Disconnected(IBrDevicePerUserNotificationEvents_DisconnectedEventHandler handler) {
            Monitor.Enter(this);
            try {
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                IBrDevicePerUserNotificationEvents_SinkHelper sink = new IBrDevicePerUserNotificationEvents_SinkHelper();
                this.m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
                sink.m_DisconnectedDelegate = handler;
                this.m_aEventSinkHelpers.Add(sink);
            } finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Matches only sinks with a Disconnected delegate; otherwise the same as
        /// remove_StateChanged.
        /// </summary>
        public void remove_Disconnected(IBrDevicePerUserNotificationEvents_DisconnectedEventHandler handler) {
            Monitor.Enter(this);
            try {
                if (this.m_aEventSinkHelpers != null) {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < count; i += 1) {
                        IBrDevicePerUserNotificationEvents_SinkHelper sink = (IBrDevicePerUserNotificationEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        if (sink.m_DisconnectedDelegate != null && sink.m_DisconnectedDelegate.Equals(handler)) {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                            if (count <= 1) {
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
        }

        /// <summary>
        /// Stores the container only, so no COM call happens until the first add_. The cast throws
        /// InvalidCastException if the object does not implement IConnectionPointContainer.
        /// </summary>
        public IBrDevicePerUserNotificationEvents_EventProvider(Object container) {
            this.m_ConnectionPointContainer = (IConnectionPointContainer)container;
        }

        /// <summary>
        /// Calls Release, then GC.SuppressFinalize keeps any finalizer from running for this object
        /// afterward.
        /// </summary>
        public void Dispose() {
            this.Release();
            GC.SuppressFinalize(this);
        }
    }
}
