/*
 * Drives DeviceServiceSM against a state file whose path is set in an environment variable. The
 * tests check the reported states and health, what Enable and Disable write back, the delay before
 * some states are shown, and property and licence calls through CppLibs. Each test writes the
 * file, starts a polling service and takes state changes from a blocking queue that the
 * OnStateChanged handler fills. Parallel runs are turned off because every test sets the same
 * process-wide variable.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using ValneMex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The library's jobs through the product's own path: DeviceServiceSM and CppLibs, the DllImport of
    // BrDeviceServiceComm.dll, then the device-service stand-in, whose state file each test writes.
    public class DeviceServiceTests : IDisposable
    {
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), "brdeviceservice-" + Guid.NewGuid().ToString("N") + ".txt");
        /// <summary>
        /// The handler adds each event to this queue, so the test thread takes the events in the
        /// order they arrived.
        /// </summary>
        private readonly BlockingCollection<DeviceServiceSM.StateChangedArgs> states = new BlockingCollection<DeviceServiceSM.StateChangedArgs>();
        private DeviceServiceSM service;

        public DeviceServiceTests()
        {
            // The variable is set in the constructor, before any service or CppLibs call, so every
            // call in the test reads this test's own file.
            Environment.SetEnvironmentVariable("BRDEVICESERVICE_STATE_FILE", stateFile);
        }

        public void Dispose()
        {
            // The service stays null in tests that never call Start, which is why the null check
            // is needed.
            service?.StopAll();
            File.Delete(stateFile);
        }

        private void Start(string state)
        {
            File.WriteAllText(stateFile, state);
            service = new DeviceServiceSM(DeviceServiceSM.PollThread.Enabled);
            service.OnStateChanged += (sender, e) => states.Add(e);
            // The handler is attached before Fetch, so any state reported from then on reaches the
            // queue.
            Assert.True(service.Fetch());
        }

        private DeviceServiceSM.StateChangedArgs NextState()
        {
            DeviceServiceSM.StateChangedArgs e;
            // Waits up to 20 seconds, so a missing report fails the test instead of hanging it.
            Assert.True(states.TryTake(out e, 20000), "no state reported");
            return e;
        }

        [Fact]
        public void DisabledServiceIsReportedDisabledWithItsHealth()
        {
            Start("state=UserStateDisabled\n");

            var e = NextState();
            Assert.IsType<BrUserStateDisabled>(e.State);
            Assert.True(e.State.IsDisabled);
            Assert.Equal(BrHealth.Disabled, e.Health.Health);
        }

        [Fact]
        public void EnableIsReportedRunningByTheNextUpdate()
        {
            Start("state=UserStateDisabled\n");
            NextState();

            service.BrEnable();

            var e = NextState();
            Assert.IsType<BrUserStateRunning>(e.State);
            Assert.Equal(BrHealth.Functional, e.Health.Health);
        }

        [Fact]
        public void DisableWithReasonReachesTheService()
        {
            Start("state=UserStateRunning\n");
            Assert.IsType<BrUserStateRunning>(NextState().State);

            service.BrDisable("maintenance window");

            Assert.IsType<BrUserStateDisabled>(NextState().State);
            Assert.Contains("disable-reason=maintenance window", File.ReadAllLines(stateFile));
        }

        [Fact]
        public void BlockedStateReportsItsFirstReason()
        {
            // VTxDisabled (2) and NotEnoughMemory (8): the lowest flag is reported.
            Start("state=UserStateBlockedPermanent\nblocked=10\n");

            var state = Assert.IsType<BrUserStateBlockedPermanent>(NextState().State);
            Assert.Equal(ValneMex.Properties.Resources.ShortLabel_VTxDisabled, state.ShortString);
            Assert.Equal(BlockedFlags.GetBlockedPermanentHelpTopic(ManageabilityLib.BlockedPermanentFlags.VTxDisabled), state.HelpTopic);
            // NeedsReboot is true for this pair of flags.
            Assert.True(state.NeedsReboot);
        }

        // Rewrites the state file under the polling service, then waits out the first poll that delays the new state
        // and moves the delay's start two minutes back: the next poll shows the new state.
        private BrUserState ShownAfterLongDelay(string state)
        {
            // The write is retried every 25 ms, in case the poll thread holds the file open. After
            // 100 failed retries, about 2.5 seconds in all, the IOException is no longer caught
            // and fails the test.
            for (int attempt = 0; ; attempt++)
            {
                try { File.WriteAllText(stateFile, state + "property.UIBackend.UseEvents=0\n"); break; }
                catch (IOException) when (attempt < 100) { Thread.Sleep(25); }
            }
            // Discards the states reported before the delay begins and stops at the first one
            // whose IsHidingTemporaryState is set.
            while (!NextState().State.IsHidingTemporaryState) { }
            // The private field is found by reflection, so renaming mDelayStartTime makes GetField
            // return null and this line throw.
            typeof(DeviceServiceSM).GetField("mDelayStartTime", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(service, DateTime.UtcNow.AddMinutes(-2));
            return NextState().State;
        }

        [Fact]
        public void DelayedStatesAreShownOnceTheirDelayIsOver()
        {
            Start("state=UserStateRunning\nproperty.UIBackend.UseEvents=0\n");
            Assert.IsType<BrUserStateRunning>(NextState().State);

            Assert.IsType<BrUserStateStopped>(ShownAfterLongDelay("state=UserStateStopped\n"));
            Assert.IsType<BrUserStateCheckingRequirement>(ShownAfterLongDelay("state=UserStateCheckingRequirement\n"));
        }

        [Fact]
        public void PropertySetIsReadBack()
        {
            File.WriteAllText(stateFile, "");

            // The property calls go straight through CppLibs without a DeviceServiceSM, and an
            // empty state file is enough for them.
            CppLibs.SetProperty("Browser.TrustedSites", new[] { "*.example.com", "10.0.0.0/8" });
            CppLibs.SetProperty("LogLevel", 5);

            Assert.Equal(new[] { "*.example.com", "10.0.0.0/8" }, CppLibs.GetPropertyStringList("Browser.TrustedSites"));
            Assert.Equal(5, CppLibs.GetPropertyInteger("LogLevel"));
            // UserInteraction.ShowStatusMonitor is never set here, so true is the value an empty
            // state file gives.
            Assert.True(CppLibs.GetPropertyBoolean("UserInteraction.ShowStatusMonitor"));
        }

        [Fact]
        public void LicenceKeyIsRefused()
        {
            File.WriteAllText(stateFile, "");

            Assert.False(CppLibs.AddLicenseKey("AAAA-BBBB-CCCC-DDDD"));
        }
    }
}
