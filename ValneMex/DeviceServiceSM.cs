/*
 * Tracks a per-user device service and turns its COM status, actions and template data into .NET
 * events for UI code. After Fetch or BeginFetch, the fetcher hands the service to ServiceReady,
 * which stores it and signals a background poll thread. That thread wakes on a stop signal, the
 * ready signal, a callback-driven update signal or a 2.5 second timeout, then decides whether to
 * call UpdateActionsAndState. Updates read the service, free native buffers, hold back short-lived
 * transient states, recompute health and raise change events under mLastSeenLock, while start and
 * stop are serialized by locking the instance. Br-prefixed wrappers forward single requests to the
 * service, log failures and return null or false instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using Bralara;
using ManageabilityLib;

namespace ValneMex
{
    /// <summary>
    /// Application-independent device service management class.
    ///
    /// Provides abstract event-based access to the device service state.
    /// Handles fetching the service from COM and polling for updates.
    /// </summary>
    public partial class DeviceServiceSM
    {
        /// <summary>
        /// Given ServiceReady as its callback in the constructor; Fetch and BeginFetch both go
        /// through it.
        /// </summary>
        private DeviceServiceFetcher mServiceFetcher;
        /// <summary>
        /// Null until ServiceReady stores it. Ready and IsReady test this field, so every device
        /// call and every poll iteration skips its work until then.
        /// </summary>
        private BrDeviceServicePerUser mUserDeviceService;
        /// <summary>
        /// Keeps two threads in UpdateTemplateStatus from both fetching the SID when it is still
        /// null.
        /// </summary>
        private object mCurrentSessionUserSidLock = new object();
        /// <summary>
        /// Fetched from the service on the first template update and reused after that; it stays
        /// null if GetUserSid throws, so the next template update tries again.
        /// </summary>
        private string mCurrentSessionUserSid;

        /// <summary>
        /// Manual-reset, so once StopAll sets it, every later wait in the poll loop returns index 0
        /// and the loop ends.
        /// </summary>
        private ManualResetEvent mStopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset: set once by ServiceReady and consumed by one wait, which marks that
        /// iteration as the first run.
        /// </summary>
        private AutoResetEvent mReadyEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by device callbacks when events are enabled; auto-reset, so several callbacks before
        /// the next wait collapse into one refresh.
        /// </summary>
        private AutoResetEvent mUpdateEvent = new AutoResetEvent(false);
        /// <summary>
        /// Milliseconds the poll loop waits for any signal before treating the wake-up as a timer
        /// tick.
        /// </summary>
        private const int kPollInterval = 2500;

        private Log mLog = new Log("DeviceService");
        private PollThread mPolling;
        /// <summary>
        /// Written by StopAll and read by ServiceReady, both under lock(this), so a service
        /// delivered after stopping is never stored.
        /// </summary>
        private bool mStopped;
        /// <summary>
        /// When false, every poll-loop wake-up refreshes actions and state; when true, refreshes
        /// mostly follow callback signals.
        /// </summary>
        private bool mUseEvents;
        private Thread mPollThread;
        /// <summary>
        /// Written by callbacks or update methods and read by the poll thread, where each one
        /// forces a refresh when events are enabled. mRetryNextPoll is cleared once the loop acts
        /// on it, mDisconnected by the Reconnected callback, and mPollUntilStateChangeEvent by the
        /// StateChanged callback.
        /// </summary>
        private volatile bool mPollUntilStateChangeEvent, mRetryNextPoll, mDisconnected;
        /// <summary>
        /// Time a transient-state hold began; MinValue whenever no hold is active.
        /// </summary>
        private DateTime mDelayStartTime = DateTime.MinValue;
        /// <summary>
        /// Non-null while a transient state is being held back from subscribers; the poll loop
        /// keeps refreshing while it is set so the hold can expire.
        /// </summary>
        private BrUserState mDelayedState;
        /// <summary>
        /// Latest action list; together with mLastSeenState it is the input to GetHealth.
        /// </summary>
        private List<BrManagementAgentAction> mLastActions;
        /// <summary>
        /// Last state published without a hold. Only UpdateState replaces it, and null means no
        /// state has been published yet.
        /// </summary>
        private BrUserState mLastSeenState;
        /// <summary>
        /// Guards mLastActions, mLastSeenState, mDelayedState, mDelayStartTime and mLastHealth.
        /// Monitor locks are reentrant, so helpers that lock it again while UpdateState holds it
        /// don't block.
        /// </summary>
        private object mLastSeenLock = new object();
        /// <summary>
        /// Last health reported; UpdateHealth compares new results against it.
        /// </summary>
        private BrHealthStatus mLastHealth;

        // Reduce noise in the logs by only reporting the some situations once.
        // These are read by multiple threads, but as updates are guaranteed by
        // polling the race is harmless.
        private volatile bool mLoggingNoTemplate = true;
        /// <summary>
        /// Set false by HandleUnavailableEx and true by OnDeviceCallSucceeded, so "unavailable" and
        /// "available" are each logged once per transition.
        /// </summary>
        private volatile bool mLoggingNoService = true;

        /// <summary>
        /// Chosen at construction; CheckPolling reads it on every Fetch or BeginFetch to decide
        /// whether to start the poll thread and whether to read the events setting.
        /// </summary>
        public enum PollThread
        {
            Disabled, // Never start polling thread
            Enabled, // Start polling thread. We don't poll but we check the config setting to see if we should use events
            EnabledWithStatusUpdates, // Do manual polling and don't use events
        }

        /// <summary>
        /// No service call happens here; the config read and any poll thread wait until Fetch or
        /// BeginFetch. With the default Disabled mode no poll thread is started, so no refresh runs
        /// and no state, action or health event is raised.
        /// </summary>
        public DeviceServiceSM(PollThread polling = PollThread.Disabled)
        {
            mLog.Initialize();
            mPolling = polling;
            mServiceFetcher = new DeviceServiceFetcher(mLog, ServiceReady);
        }

        /// <summary>
        /// Synchronous variant: sets up polling first, then returns the fetcher's result. A
        /// repeated call reads the events setting again and, in a polling mode, only logs a warning
        /// instead of starting a second thread.
        /// </summary>
        public bool Fetch()
        {
            CheckPolling();
            return mServiceFetcher.FetchUserDeviceService();
        }

        /// <summary>
        /// Same setup as Fetch but returns at once; the service arrives later through ServiceReady.
        /// </summary>
        public void BeginFetch()
        {
            CheckPolling();
            mServiceFetcher.BeginFetchUserDeviceService();
        }

        #region Events

        /// <summary>
        /// Event raised when the list of actions changes. Guaranteed to be raised initially.
        /// </summary>
        public event EventHandler<ActionsChangedArgs> OnActionsChanged;
        public class ActionsChangedArgs : EventArgs
        {
            /// <summary>
            /// The full list built from one GetCurrentActions call; raised after every successful
            /// call, whether or not the list differs from the last one.
            /// </summary>
            public List<BrManagementAgentAction> CurrentActions { get; set; }
        }

        /// <summary>
        /// Event raised when the machine state changes. Guaranteed to be raised initially.
        /// </summary>
        public event EventHandler<StateChangedArgs> OnStateChanged;
        public class StateChangedArgs : EventArgs
        {
            /// <summary>
            /// The state to show. During a hold this is the previously published state carrying the
            /// newest detail string and help topic.
            /// </summary>
            public BrUserState State { get; set; }
            /// <summary>
            /// Never null when raised: the no-hold path runs UpdateHealth first, and a hold
            /// requires an earlier published state, whose path also ran it.
            /// </summary>
            public BrHealthStatus Health { get; set; }
        }

        /// <summary>
        /// Event raised only when the health state changes. Is not guaranteed to be raised initially -- missing a level could result in both.
        /// </summary>
        public event EventHandler<HealthChangedArgs> OnHealthChanged;
        public class HealthChangedArgs : EventArgs
        {
            public BrHealthStatus Status { get; set; }
        }

        /// <summary>
        /// Event raised when the device service is available after being initially unavailable.
        /// </summary>
        public event EventHandler OnServiceReady;

        /// <summary>
        /// Event raised when polling is enabled and a poll is complete.
        /// </summary>
        public event EventHandler OnPoll;

        #endregion

        #region Service Helper Functions

        /// <summary>
        /// Fetcher callback. Checking mStopped and storing the service under the instance lock
        /// makes it exclusive with StopAll: either the service is stored and later passed to
        /// RegisterDeviceActions(false) by StopAll, or StopAll ran first and the service is
        /// dropped. The ready signal is set outside the lock, and only a poll thread consumes it.
        /// </summary>
        private void ServiceReady(BrDeviceServicePerUser service)
        {
            lock (this)
            {
                // Abort if we are stopping.
                if (mStopped)
                {
                    return;
                }

                mUserDeviceService = service;
                RegisterDeviceActions(true);
            }
            // Signal async that we are ready
            mReadyEvent.Set();
        }

        /// <summary>
        /// Reads the UIBackend.UseEvents setting into mUseEvents; any exception while reading falls
        /// back to false, so the poll loop refreshes on every tick.
        /// </summary>
        private void CheckEventsConfig()
        {
            try
            {
                mUseEvents = CppLibs.GetPropertyBoolean("UIBackend.UseEvents");
                mLog.Debug(String.Format("Config says to {0} use events.", mUseEvents ? "" : "not"));
            }
            catch
            {
                mLog.Error(String.Format("Failed to read {0}, disabling events.", "UIBackend.UseEvents"));
                mUseEvents = false;
            }
        }

        /// <summary>
        /// Starts at most one thread per instance; IsBackground keeps it from holding the process
        /// open at exit. Later calls only log a warning.
        /// </summary>
        private void StartPollThread()
        {
            if (mPollThread == null)
            {
                mLog.Debug(String.Format("Starting poll thread."));
                mPollThread = new Thread(PollDeviceServiceThread) {IsBackground = true};
                mPollThread.Start();
            }
            else
            {
                mLog.Warn("Poll thread already started.");
            }
        }
        /// <summary>
        /// With EnabledWithStatusUpdates, mUseEvents is forced false without reading config, so the
        /// poll loop refreshes on every 2.5 s tick. With Enabled, config decides, and ticks refresh
        /// on their own only when the setting is false. With Disabled, config is read but no thread
        /// starts.
        /// </summary>
        private void CheckPolling()
        {
            switch (mPolling)
            {
                case PollThread.Disabled:
                    mLog.Debug("Poll thread is disabled.");
                    CheckEventsConfig();
                    break;
                case PollThread.Enabled:
                    mLog.Debug("Poll thread is enabled, but will not check for status updates.");
                    CheckEventsConfig();
                    StartPollThread();
                    break;
                case PollThread.EnabledWithStatusUpdates:
                    mLog.Debug("Poll thread is enabled and will manually poll for status. Events are disabled.");
                    mUseEvents = false;
                    StartPollThread();
                    break;
                default:
                    mLog.Error("Unhandled PollThread value: " + mPolling);
                    break;
            }
        }

        /// <summary>
        /// Runs until mStopEvent is set. Each iteration waits, decides whether a refresh is needed,
        /// refreshes, announces readiness on the first run, updates connection status and raises
        /// OnPoll. Exceptions are logged per iteration so one failure doesn't end the loop.
        /// </summary>
        private void PollDeviceServiceThread()
        {
            while(true)
            {
                try
                {
                    bool firstRun = false;
                    bool needUpdate = false;

                    // WaitAny returns the lowest index among signaled handles, so stop wins over
                    // ready and ready over update when several are set. A timeout returns
                    // WaitHandle.WaitTimeout, which matches none of the branches below.
                    int index = WaitHandle.WaitAny(new WaitHandle[] { mStopEvent, mReadyEvent, mUpdateEvent }, kPollInterval);

                    if (index == 0) // stop
                    {
                        break;
                    }
                    else if (index == 1) // ready
                    {
                        firstRun = true;
                        needUpdate = true;
                    }
                    else if (index == 2) // state change
                    {
                        needUpdate = true;
                    }
                    // else timer, update if necessary below

                    if (mUserDeviceService == null)
                    {
                        // Wake-ups before the service arrives do nothing, not even OnPoll.
                        continue;
                    }

                    bool wasTemplating;
                    bool delayed;
                    
                    // Both flags are read under one lock acquisition so they describe the same
                    // moment.
                    lock (mLastSeenLock)
                    {
                        wasTemplating = mLastSeenState is BrUserStateTemplating;
                        delayed = mDelayedState != null;
                    }

                    if (wasTemplating)
                    {
                        // Subscribe to UserStateChange events if the template creation subscription
                        // is cancelled which could happen due to SIGSEGV in bcvsvc. This is possible
                        // when a template creation request is canceled and host reboot is required.
                        mPollUntilStateChangeEvent = true;
                    }

                    // Without events, every wake-up refreshes, at least once per 2.5 s. With
                    // events, a plain timer tick refreshes only while a hold is pending,
                    // templating polling is on, an earlier update failed, or the service is
                    // disconnected; ready and update signals have already set needUpdate.
                    if (!mUseEvents)
                    {
                        needUpdate = true;
                    }
                    else if (delayed)
                    {
                        needUpdate = true;
                    }
                    else if (mPollUntilStateChangeEvent)
                    {
                        needUpdate = true;
                    }
                    else if (mRetryNextPoll)
                    {
                        // Cleared before the retry; if the retry fails, the update sets it again.
                        mRetryNextPoll = false;
                        mLog.Debug("A previous state or actions update did not succeed, retrying now.");
                        needUpdate = true;
                    }
                    else if (mDisconnected)
                    {
                        needUpdate = true;
                    }

                    if (needUpdate)
                    {
                        UpdateActionsAndState();
                    }

                    if (firstRun)
                    {
                        // Raised after the first refresh, so when that refresh succeeded,
                        // OnServiceReady handlers have already seen the initial actions, health
                        // and state events.
                        NotifyServiceReady();
                    }

                    // Runs on every iteration with a service, whether or not a refresh happened.
                    UpdateConnectionStatus();

                    NotifyOnPoll();
                }
                catch (Exception e)
                {
                    mLog.Error("Unexpected exception in PollDeviceServiceThread: " + e);
                }
            }
        }

        #endregion

        #region Device Callbacks

        /// <summary>
        /// Device callback. With events disabled it is ignored, because the loop then refreshes on
        /// every tick anyway. This is the only place that clears mPollUntilStateChangeEvent.
        /// </summary>
        private void UserDeviceService_StateChanged(UserStateType state)
        {
            mLog.Debug(String.Format("UserDeviceService_StateChanged {0}", state));

            if (mUseEvents)
            {
                mLog.Debug("Events enabled, updating actions and state");
                mPollUntilStateChangeEvent = false;
                mUpdateEvent.Set();
            }
        }

        /// <summary>
        /// The action type is only logged; the refresh re-reads the whole action list.
        /// </summary>
        private void UserDeviceService_DoActions(ManagementAgentActionType action)
        {
            mLog.Debug(String.Format("UserDeviceService_DoActions {0}", action));

            if (mUseEvents)
            {
                mLog.Debug("Events enabled, updating actions and state");
                mUpdateEvent.Set();
            }
        }

        /// <summary>
        /// mDisconnected is cleared even with events off, although the loop reads it only when
        /// events are on.
        /// </summary>
        private void UserDeviceService_Reconnected()
        {
            mLog.Debug("UserDeviceService_Reconnected");

            mDisconnected = false;

            if (mUseEvents)
            {
                mUpdateEvent.Set();
            }
        }

        /// <summary>
        /// Marks the connection as lost so that, with events on, every tick keeps refreshing until
        /// Reconnected clears the flag.
        /// </summary>
        private void UserDeviceService_Disconnected()
        {
            mLog.Debug("UserDeviceService_Disconnected");

            mDisconnected = true;

            if (mUseEvents)
            {
                mLog.Debug("Events enabled, updating actions and state");
                mUpdateEvent.Set();
            }
        }

        #endregion

        #region Fetch Status

        /// <summary>
        /// Native release functions for buffers the service fills; each Get call below releases its
        /// result in a finally block, so release runs on success and on failure.
        /// </summary>
        [DllImport("BrDeviceServiceComm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int FreeUserState(ref UserState s);

        [DllImport("BrDeviceServiceComm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int FreeApplicationStats(ref ApplicationStats s);

        [DllImport("BrDeviceServiceComm.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int FreeManagementActionsList(ref ManagementAgentActionsList s);

        /// <summary>
        /// Actions go first so the health computed in UpdateState sees the fresh action list;
        /// UpdateActions also computes health, but against the older state.
        /// </summary>
        private void UpdateActionsAndState()
        {
            UpdateActions();
            UpdateState();
        }

        /// <summary>
        /// Fetches the current actions, copies them out of native memory, stores them, recomputes
        /// health and raises OnActionsChanged. On an unavailable-service error it returns quietly;
        /// on other errors it logs and schedules a retry, keeping the previous list and raising
        /// nothing.
        /// </summary>
        private void UpdateActions()
        {
            if (!Ready())
            {
                return;
            }            

            List<BrManagementAgentAction> actions = new List<BrManagementAgentAction>();

            ManagementAgentActionsList nativeActions = new ManagementAgentActionsList();

            try
            {
                using (new SlowCallLogger(mLog, "GetCurrentActions"))
                {
                    mUserDeviceService.GetCurrentActions(out nativeActions);
                }
                OnDeviceCallSucceeded();

                // A null pointer yields an empty list, which is still stored and announced.
                if (nativeActions.actions != IntPtr.Zero)
                {
                    // Elements sit back to back, so element i starts at base + i × size; with a
                    // 24-byte element, index 2 is read at base + 48.
                    int size = Marshal.SizeOf(typeof(ManagementAgentAction));

                    for (int i = 0; i < nativeActions.length; ++i)
                    {
                        ManagementAgentAction action = (ManagementAgentAction)Marshal.PtrToStructure(new IntPtr(nativeActions.actions.ToInt64() + size * i),
                                                                                                        typeof(ManagementAgentAction));
                        actions.Add(new BrManagementAgentAction(action));
                    }
                }
            }
            catch (Exception e)
            {
                if (!HandleUnavailableEx(e))
                {
                    mLog.Error("userDeviceService.GetCurrentActions threw an exception: " + e);
                    mRetryNextPoll = true;
                }
                return;
            }
            finally
            {
                FreeNativeManagementActionsList(nativeActions);
            }

            lock (mLastSeenLock)
            {
                mLastActions = actions;
            }

            // Health is recomputed, possibly raising OnHealthChanged, before OnActionsChanged is
            // raised.
            UpdateHealth();

            NotifyCurrentActions(actions);
        }
        
        /// <summary>
        /// Fetches the state, adds template data, then either publishes it or holds it back as
        /// transient. The decision and the OnStateChanged call both run under mLastSeenLock, so
        /// handlers execute while it is held and other threads that touch the shared fields wait
        /// for them.
        /// </summary>
        private void UpdateState()
        {
            if (!Ready())
            {
                return;
            }

            BrUserState brState = null;
            UserState nativeState = new UserState();
            
            try
            {
                using (new SlowCallLogger(mLog, "GetStatus"))
                {
                    mUserDeviceService.GetStatus(out nativeState);
                }
                // Converted before the finally block releases the native state.
                brState = BrUserState.MarshalState(nativeState);
                OnDeviceCallSucceeded();
            }
            catch (Exception e)
            {
                if (!HandleUnavailableEx(e))
                {
                    mLog.Error("userDeviceService.UpdateState threw an exception: " + e);
                    mRetryNextPoll = true;
                }
                return;
            }
            finally
            {
                FreeNativeUserState(nativeState);
            }
            mLog.Verbose("GetStatus succeeded");

            lock (mLastSeenLock)
            {
                // An unrecognized native state converts to null; nothing is published and the hold
                // bookkeeping stays as it was.
                if (brState == null)
                {
                    mLog.Debug("Unknown state");
                    return;
                }

                // Runs before the hold decision so a published state carries template data; its
                // COM calls are made while mLastSeenLock is held.
                UpdateTemplateStatus(brState);

                // Delay transient states to avoid noisy UI transitions.
                DelayStatus delay = DelayState(brState);
                // mLastSeenState is non-null inside this branch because DelayState returns NoDelay
                // whenever it is null.
                if (delay != DelayStatus.NoDelay)
                {
                    if (delay == DelayStatus.StartDelay)
                    {
                        // ContinueDelay keeps the original start time, so the limit counts from
                        // the first sighting of the transient state, not from each poll.
                        mDelayStartTime = DateTime.UtcNow;
                    }

                    mDelayedState = brState;
                    mLog.Verbose("UpdateState (delayed): " + brState);

                    // Update the strings on the last state (which will be the one we notify with) so we
                    // notify with the current status strings, not the delayed ones.
                    mLastSeenState.CurrentDetailString = brState.DetailString;
                    mLastSeenState.CurrentHelpTopic = brState.HelpTopic;
                    // The published object is the last state, changed in place; mLastSeenState is
                    // not replaced and health is not recomputed during a hold.
                    brState = mLastSeenState;
                }
                else
                {
                    // Expected state, clear any delay
                    mDelayedState = null;
                    mDelayStartTime = DateTime.MinValue;

                    // LogStateChange only picks the log level; both branches publish.
                    if (mLastSeenState == null || mLastSeenState.LogStateChange(brState))
                    {
                        mLog.Debug("UpdateState (new): " + brState);
                    }
                    else
                    {
                        mLog.Verbose("UpdateState (normal): " + brState);
                    }

                    // keep track of the last seen state on its own so it can be delayed
                    mLastSeenState = brState;
                    
                    UpdateHealth();
                }

                // Notify in either case. If we were delaying previously we need to notify regardless of whether anything changed
                NotifyStateChanged(brState, mLastHealth);
            }
        }

        /// <summary>
        /// Adds template progress to a freshly fetched state: fetches and caches the user SID, asks
        /// for the overall template state for that SID and whether a usable template exists, then
        /// stores both on brState. A not-found error marks the state not initialized and is logged
        /// once until a later call here succeeds; other errors are logged and retried, except in
        /// the early states listed below.
        /// </summary>
        private void UpdateTemplateStatus(BrUserState brState)
        {
            if (brState == null || !Ready())
            {
                return;
            }

            OverallTemplateCreateData templateData = new OverallTemplateCreateData();
            
            try
            {
                lock (mCurrentSessionUserSidLock)
                {
                    if (mCurrentSessionUserSid == null)
                    {
                        mUserDeviceService.GetUserSid(out mCurrentSessionUserSid);
                    }
                }

                using (new SlowCallLogger(mLog, "GetOverallUserTemplateCreateState"))
                {
                    mUserDeviceService.GetOverallUserTemplateCreateState(mCurrentSessionUserSid, out templateData);
                }

                int isTemplateAvailable = 0;
                using (new SlowCallLogger(mLog, "IsUsableTemplateAvailable"))
                {
                    mUserDeviceService.IsUsableTemplateAvailable(out isTemplateAvailable);
                }

                brState.SetInitializationState(templateData, Helpers.BoolIntToBool(isTemplateAvailable));
                OnDeviceCallSucceeded();

                // Once we have the state we need we resume normal logging.
                mLoggingNoTemplate = true;
            }
            catch (Exception e)
            {
                COMException ce = e as COMException;
                if (ce != null && ce.ErrorCode == Constants.Win.ERROR_NOT_FOUND)
                {
                    if (mLoggingNoTemplate)
                    {
                        mLog.Info("Device service reports no previous templates available (future reports supressed until call succeeds)");
                        mLoggingNoTemplate = false;
                    }
                    // The state still gets an initialization value, so health and UI treat it as
                    // having no template instead of as unknown.
                    brState.SetNotInitializedState();
                }
                else if (!HandleUnavailableEx(e))
                {
                    // Attempts to get the template status before booting into the VM will result in
                    // a fairly meaningless error -2147024887. This error will continue until we receive an
                    // event indicating that we are in the VM. Since we are expecting to hit this error
                    // while not in the VM and can ignore it safely, we remove the logging in those states
                    // to avoid alarming the end user.
                    if (brState is BrUserStateStopped ||
                        brState is BrUserStatePendingAutoUpdates ||
                        brState is BrUserStateCheckingRequirement ||
                        brState is BrUserStateCheckingMachineStatus ||
                        brState is BrUserStateCheckingTemplate)
                    {
                        // No retry is scheduled for these states; the next regular refresh tries
                        // again.
                        mLog.Debug("Ignoring exception in UpdateTemplateStatus: " + e);
                    }
                    else
                    {
                        mLog.Error("UpdateTemplateStatus threw an exception: " + e);
                        mRetryNextPoll = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the server connection status and last policy pull status from configuration and
        /// stores them on the last published state. It raises no event itself.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            if (!Ready())
            {
                return;
            }

            // We assume these have succeeded if the server URL is
            // not configured as they will never have done anything.
            ConfigUpdateStatus lastPolicyStatus = ConfigUpdateStatus.ConfigUpdateSuccess;
            BMSConnectivityStatus bmsStatus = BMSConnectivityStatus.BMSConnectSuccess;

            // Both BMS properties are read only when the server URL property is non-empty;
            // otherwise both statuses stay at their success values.
            if (CppLibs.GetPropertyString("BMS.ServerUrl") != "")
            {
                bmsStatus = (BMSConnectivityStatus)CppLibs.GetBRMPropertyInteger("BMS.ConnectionStatus");
                lastPolicyStatus = (ConfigUpdateStatus)CppLibs.GetBRMPropertyInteger("BMS.LastPolicyPullAttemptStatus");
            }

            lock (mLastSeenLock)
            {
                if (mLastSeenState != null) // We may race with the device service being disabled
                {
                    mLastSeenState.SetBMSConnectivity(lastPolicyStatus, bmsStatus);
                }
            }
        }

        /// <summary>
        /// DelayState's answer: NoDelay publishes, StartDelay begins a hold with a new start time,
        /// ContinueDelay keeps holding and keeps the start time.
        /// </summary>
        private enum DelayStatus
        {
            NoDelay,
            StartDelay,
            ContinueDelay,
        };

        /// <summary>
        /// Decides whether to hold back a new state. Temporary states are held while fewer than 3
        /// whole seconds have passed and stopped states while fewer than 8, counted from the first
        /// sighting of the same DeviceState. Example: the published state A is not temporary and a
        /// temporary state B arrives at t=0, giving StartDelay. A poll at 2.5 s reads 2 and
        /// continues; a poll at 5.0 s reads 5, returns NoDelay, and B is published.
        /// </summary>
        private DelayStatus DelayState(BrUserState newState)
        {
            lock (mLastSeenLock)
            {
                if (mLastSeenState == null)
                {
                    // With nothing published yet, the first state is shown at once, even a
                    // temporary one.
                    return DelayStatus.NoDelay;
                }

                if (newState.Temporary)
                {
                    if (mDelayedState == null)
                    {
                        // Don't start a delay if we are going from temporary to temporary (we will delay a further transition).
                        return (newState.DeviceState != mLastSeenState.DeviceState || !mLastSeenState.Temporary) ? DelayStatus.StartDelay : DelayStatus.NoDelay;
                    }

                    // Continue the delay if we are still transitioning to the same state, otherwise note a new transition to start the delay
                    if (newState.DeviceState == mDelayedState.DeviceState)
                    {
                        // Truncated to whole seconds, so 2.9 s counts as 2 and the hold continues;
                        // it ends once 3 full seconds have passed.
                        int delaySeconds = (int)DateTime.UtcNow.Subtract(mDelayStartTime).TotalSeconds;

                        if (3 > delaySeconds)
                        {
                            return DelayStatus.ContinueDelay;
                        }
                        return DelayStatus.NoDelay;
                    }

                    // A different transient target during a hold restarts the clock with the new
                    // state.
                    return DelayStatus.StartDelay;
                }
                else if (newState is BrUserStateStopped)
                {
                    // Delay stopped states (into a transient state) as well so the user doesn't see widget starting the VM. Note this means
                    // that we will go from a non-transient to transient state without notifying at stopped.
                    if (mDelayedState == null)
                    {
                        // Don't start a delay if we are going from previous to stopped (we will delay a further transition).
                        return (newState.DeviceState != mLastSeenState.DeviceState) ? DelayStatus.StartDelay : DelayStatus.NoDelay;
                    }

                    // Continue the delay if we are still transitioning to the same state, otherwise note a new transition to start the delay
                    if (newState.DeviceState == mDelayedState.DeviceState)
                    {
                        // Same truncation with an 8-second limit. With polls every 2.5 s after the
                        // start, the readings are 2, 5, 7 and 10, so the stopped state is
                        // published on the fourth poll.
                        int delaySeconds = (int)DateTime.UtcNow.Subtract(mDelayStartTime).TotalSeconds;

                        if (8 > delaySeconds)
                        {
                            return DelayStatus.ContinueDelay;
                        }
                        return DelayStatus.NoDelay;
                    }

                    return DelayStatus.StartDelay;
                }

                // Any other state ends an active hold at once, because UpdateState clears
                // mDelayedState and the start time on NoDelay.
                return DelayStatus.NoDelay;
            }
        }

        #endregion
        
        #region Service Helper Functions

        /// <summary>
        /// Private guard used before each device call; unlike IsReady it logs an error when the
        /// service is missing.
        /// </summary>
        private bool Ready()
        {
            if (mUserDeviceService == null)
            {
                mLog.Error("Service has not been fetched.");
                return false;
            }
            return true;
        }

        public bool IsReady()
        {
            return mUserDeviceService != null;
        }

        /// <summary>
        /// Returns true only for the COM unavailable code, which callers treat as expected: no
        /// error log and no retry. The debug line is written only for the first such error after a
        /// success.
        /// </summary>
        private bool HandleUnavailableEx(Exception ex)
        {
            COMException ce = ex as COMException;
            if (ce != null && ce.ErrorCode == Constants.Win.MK_E_UNAVAILABLE)
            {
                if (mLoggingNoService)
                {
                    mLog.Debug("Device service unavailable");
                }
                mLoggingNoService = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pairs with HandleUnavailableEx: availability is logged only when the previous outcome
        /// was an unavailable error.
        /// </summary>
        private void OnDeviceCallSucceeded()
        {
            // As devices service calls can happen from multiple threads, we need
            // to reset this here to ensure that regular logging continues despite
            // race conditions (rather than possibly seeing succeeded, failed, succeeded).
            if (!mLoggingNoService)
            {
                mLog.Debug("Device service available");
            }
            mLoggingNoService = true;
        }

        /// <summary>
        /// Each Notify method copies the delegate to a local first, so a handler removed on another
        /// thread between the null check and the call can't produce a null invocation. Handlers run
        /// synchronously on the thread that ran the update, which in this class is the poll thread.
        /// </summary>
        private void NotifyCurrentActions(List<BrManagementAgentAction> actions)
        {
            EventHandler<DeviceServiceSM.ActionsChangedArgs> curUpdateEvent = OnActionsChanged;
            if (curUpdateEvent != null)
            {
                var args = new DeviceServiceSM.ActionsChangedArgs { CurrentActions = actions };
                curUpdateEvent(this, args);
            }
        }

        private void NotifyStateChanged(BrUserState state, BrHealthStatus health)
        {
            EventHandler<DeviceServiceSM.StateChangedArgs> curUpdateEvent = OnStateChanged;
            if (curUpdateEvent != null)
            {
                var args = new DeviceServiceSM.StateChangedArgs { State = state, Health = health };
                curUpdateEvent(this, args);
            }
        }
        
        private void NotifyHealthChanged(BrHealthStatus status)
        {
            EventHandler<DeviceServiceSM.HealthChangedArgs> statusHandler = OnHealthChanged;
            if (statusHandler != null)
            {
                var args = new DeviceServiceSM.HealthChangedArgs { Status = status };
                statusHandler(this, args);
            }
        }

        private void NotifyServiceReady()
        {
            EventHandler curReadyEvent = OnServiceReady;
            if (curReadyEvent != null)
            {
                // Handlers receive null as the EventArgs, not EventArgs.Empty.
                curReadyEvent(this, null);   
            }
        }

        private void NotifyOnPoll()
        {
            EventHandler curOnPoll = OnPoll;
            if (curOnPoll != null)
            {
                curOnPoll(this, null);
            }
        }

        /// <summary>
        /// Runs one device call with slow-call logging and the shared error handling. Returns true
        /// on success and false on any exception, so wrappers report failure without throwing. The
        /// delegate's method name labels both the slow-call log and the error message.
        /// </summary>
        private bool TryDeviceCall(Action d)
        {
            try
            {
                using (new SlowCallLogger(mLog, d.Method.Name))
                {
                    d();
                }
                OnDeviceCallSucceeded();
                return true;
            }
            catch (Exception e)
            {
                if (!HandleUnavailableEx(e))
                {
                    mLog.Error(d.Method.Name + " caused exception when calling device service: " + e);
                }
                return false;
            }
        }

        #endregion

        #region Health Calculations

        /// <summary>
        /// Recomputes health from the stored actions and state and raises OnHealthChanged only when
        /// Matches reports a difference; the first computation always raises, because mLastHealth
        /// starts null. UpdateActions and UpdateState both call it, so one refresh can raise it
        /// twice when their inputs differ.
        /// </summary>
        private void UpdateHealth()
        {
            lock (mLastSeenLock)
            {
                BrHealthStatus newHealth = GetHealth(mLastActions, mLastSeenState);
                if (mLastHealth == null || !mLastHealth.Matches(newHealth))
                {
                    mLastHealth = newHealth;
                    NotifyHealthChanged(newHealth);
                }
            }
        }

        /// <summary>
        /// Checks run in priority order and the first match wins. A stopped state on an activated
        /// product gives Error regardless of actions. A disabled state gives the disabled status,
        /// with the Administration reason only if the actions contain MgmtActionDisabled. A
        /// templating state that is all protected and neither running nor paused falls through to
        /// the general checks.
        /// </summary>
        private static BrHealthStatus GetHealth(List<BrManagementAgentAction> lastActions, BrUserState lastState)
        {
            if (lastState == null)
            {
                return new BrHealthStatus(BrHealth.Unknown);
            }

            // Template is in progress, report maintenance or error
            BrUserStateTemplating templating = lastState as BrUserStateTemplating;
            // A disabled templating state skips this block and reaches the disabled check below.
            if (templating != null && !templating.IsDisabled)
            {
                if (!templating.AllProtected)
                {
                    return new BrHealthStatus(BrHealth.Maintenance);
                }
                if (templating.CurrentUserInProgress || templating.CurrentUserCancelling)
                {
                    return new BrHealthStatus(BrHealth.MaintenanceRunning);
                }
                if (templating.CurrentUserPaused)
                {
                    return new BrHealthStatus(BrHealth.Warnings);
                }
            }
            else if (lastState is BrUserStateStopped)
            {
                if (!Utils.IsProductActivated())
                {
                    return new BrHealthStatus(BrHealth.Maintenance);
                }
                return new BrHealthStatus(BrHealth.Error);
            }
            else if (lastState is BrUserStateBlocked)
            {
                if ((lastState as BrUserStateBlocked).IsExpected)
                {
                    return new BrHealthStatus(BrHealth.Maintenance);
                }
                return new BrHealthStatus(BrHealth.Error);
            }

            // Disabled and initializing are expected transient states
            if (lastState.IsDisabled)
            {
                BrHealthDisabledReason reason = BrManagementAgentAction.ListContains(lastActions, ManagementAgentActionType.MgmtActionDisabled) ? BrHealthDisabledReason.Administration : BrHealthDisabledReason.None;
                return new BrHealthStatus(reason);
            }

            if (lastState.CurrentUserTemplateState == UserTemplateState.NoTemplate &&
                lastState.InitState == InitializationState.NotInitializing)
            {
                // Not in a valid state for the user, will have an appropriate message displayed
                return new BrHealthStatus(BrHealth.Error);
            }

            // Warnings rank in this order: init failure from either source, then blocked template
            // creation, then failed policy application, then a pending upgrade.
            bool initFailed = BrManagementAgentAction.ListContains(lastActions, ManagementAgentActionType.MgmtActionInitFailed);
            bool initBlocked = BrManagementAgentAction.ListContains(lastActions, ManagementAgentActionType.MgmtActionTmplCreateBlocked);
            bool backgroundInitFailed = lastState.LastUserTemplateStatus != null && lastState.LastUserTemplateStatus.Failed;

            if (initFailed || backgroundInitFailed)
            {
                return new BrHealthStatus(BrHealthWarningReason.InitFailed);
            }
            if (initBlocked)
            {
                return new BrHealthStatus(BrHealthWarningReason.InitBlocked);
            }
            if (lastState.BMSPullingConfig && lastState.BMSConfigConnectivity == ConfigUpdateStatus.ConfigUpdateApplicationFailed)
            {
                return new BrHealthStatus(BrHealthWarningReason.PolicyApplyFailed);
            }
            if (!Utils.IsThisVersionCurrent())
            {
                return new BrHealthStatus(BrHealthWarningReason.UpgradeAwaitingReboot);
            }
            return new BrHealthStatus(BrHealth.Functional);
        }

        #endregion
        
        #region Stop

        /// <summary>
        /// Sets mStopped and the stop event under the same lock as ServiceReady, so no service is
        /// stored afterwards; the poll thread exits at its next wait. The thread is not joined, so
        /// an update already running can finish after this returns.
        /// </summary>
        public void StopAll()
        {            
            lock (this)
            {
                mStopped = true;
                mStopEvent.Set();

                if (mUserDeviceService != null)
                {
                    RegisterDeviceActions(false);
                }

                mLog.Info(this + " stopped");
            }
        }

        #endregion

        #region Device API

        /// <summary>
        /// Passes the flags as bytes, 1 for true and 0 for false, fetches the stats and wraps them.
        /// Returns null when the service isn't ready or the call fails; the native stats are
        /// released either way.
        /// </summary>
        public BrApplicationStats BrGetApplicationStats(bool captureScreenImage, bool includeRuntimeStats, bool includeStandBy)
        {
            if (!Ready())
            {
                return null;
            }

            BrApplicationStats brAppStats = null;
            ApplicationStats appStats = new ApplicationStats();

            try
            {
                ApplicationStatsOptions options;
                options.captureScreenImage = (byte)(captureScreenImage ? 1 : 0);
                options.includeStandBy = (byte)(includeStandBy ? 1 : 0);
                options.includeVMRuntimeStats = (byte)(includeRuntimeStats ? 1 : 0);

                using (new SlowCallLogger(mLog, "GetApplicationStats"))
                {
                    mUserDeviceService.GetApplicationStats(options, out appStats);
                }
                brAppStats = new BrApplicationStats(appStats);
                OnDeviceCallSucceeded();
            }
            catch (Exception e)
            {
                if (!HandleUnavailableEx(e))
                {
                    mLog.Error("BrGetApplicationStats caused exception when calling the device service: " + e);
                }
            }
            finally
            {
                FreeNativeApplicationStats(appStats);
            }

            return brAppStats;
        }

        /// <summary>
        /// Reports an action's result with a delay in seconds. Failures are logged and swallowed,
        /// so the caller gets no indication of them.
        /// </summary>
        public void BrSetActionResult(ManagementAgentActionType actionType, uint delay)
        {
            if (!Ready())
            {
                return;
            }

            ManagementAgentActionResult result = new ManagementAgentActionResult() { action = actionType, delayInSeconds = delay };

            try
            {
                using (new SlowCallLogger(mLog, "SetActionResult"))
                {
                    mUserDeviceService.SetActionResult(result);
                }
                OnDeviceCallSucceeded();
            }
            catch (Exception e)
            {
                if (!HandleUnavailableEx(e))
                {
                    mLog.Error("BrSetActionResult caused exception: " + e);
                }
            }
        }

        public void BrDisable(string reason)
        {
            if (!Ready())
            {
                return;
            }

            // TryDeviceCall's result is discarded here, unlike in the bool-returning wrappers.
            TryDeviceCall(() => mUserDeviceService.Disable(reason));
        }

        public bool BrStartTemplateCreation(string reason)
        {
            if (!Ready())
            {
                return false;
            }

            return TryDeviceCall(
                () =>
                    {
                        // Requests a BackupTemplate reinit with the SkipAtpScan flag set; the
                        // reason string is passed through unchanged.
                        const uint flags = (uint)ResetMachineRequestFlags.SkipAtpScan;
                        mUserDeviceService.RequestReinitMachine((int)ReinitMachineType.BackupTemplate, reason, flags);
                    });
        }

        public bool BrCancelTemplate(string reason)
        {
            if (!Ready())
            {
                return false;
            }

            return TryDeviceCall(
                () => mUserDeviceService.CancelAllTemplateRequests(reason));
        }

        public bool BrCancelDownload(string guid)
        {
            if (!Ready())
            {
                return false;
            }

            return TryDeviceCall(
                () => mUserDeviceService.CancelDownload(guid));
        }

        /// <summary>
        /// Returns null when the service isn't ready or the call fails.
        /// </summary>
        public BrUserDirectoryRecord BrGetCurrentUserDirectory()
        {
            if (!Ready())
            {
                return null;
            }

            BrUserDirectoryRecord directory = null;
            UserDirectoryRecordCOM userDirectory = new UserDirectoryRecordCOM();
            try
            {
                using (new SlowCallLogger(mLog, "GetCurrentUserDirectory"))
                {
                    mUserDeviceService.GetCurrentUserDirectory(out userDirectory);
                }
                directory = new BrUserDirectoryRecord(userDirectory);
                OnDeviceCallSucceeded();
            }
            catch (Exception e)
            {
                if (!HandleUnavailableEx(e))
                {
                    mLog.Error("BrGetCurrentUserDirectory caused exception when calling the device service: " + e);
                }
            }

            return directory;
        }

        /// <summary>
        /// Asks for every capability type and converts the result using the requested version
        /// format; null when the service isn't ready or the call fails.
        /// </summary>
        public BrKryptonDeviceCapabilities BrFindDeviceCapabilities(ValneMex.SystemInfo.VersionFormat format)
        {
            if (!Ready())
            {
                return null;
            }

            BrKryptonDeviceCapabilities brCapabilities = null;
            KryptonDeviceCapabilities capabilities = new KryptonDeviceCapabilities();
            try
            {
                using (new SlowCallLogger(mLog, "FindDeviceCapabilities"))
                {
                    mUserDeviceService.FindDeviceCapabilities(KryptonDeviceCapabilitiesType.KryptonDeviceCapabilitiesTypeAll, out capabilities);
                }
                brCapabilities = new BrKryptonDeviceCapabilities(capabilities, format);
                OnDeviceCallSucceeded();
            }
            catch (Exception e)
            {
                if (!HandleUnavailableEx(e))
                {
                    mLog.Error("BrFindDeviceCapabilities caused exception when calling the device service: " + e);
                }
            }

            return brCapabilities;
        }

        public void BrCreateLavaTrace(int vmId)
        {
            if (!Ready())
            {
                return;
            }

            // The VM id is captured by the lambda and passed through unchanged.
            TryDeviceCall(() => mUserDeviceService.CreateLavaTrace(vmId));
        }

        public bool BrSetLogLevelConfig(int value)
        {
            if (!Ready())
            {
                return false;
            }

            // Returns false when the service isn't ready or the call throws.
            return TryDeviceCall(() => mUserDeviceService.SetLogLevelConfig(value));
        }

        #endregion

        #region Free Native Memory

        /// <summary>
        /// Each wrapper passes its parameter by reference to the matching native release function.
        /// </summary>
        public void FreeNativeUserState(UserState state)
        {
            FreeUserState(ref state);
        }

        public void FreeNativeApplicationStats(ApplicationStats stats)
        {
            FreeApplicationStats(ref stats);
        }

        public void FreeNativeManagementActionsList(ManagementAgentActionsList list)
        {
            FreeManagementActionsList(ref list);
        }

        #endregion
    }
}
