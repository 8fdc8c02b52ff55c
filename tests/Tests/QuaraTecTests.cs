/*
 * Tests the tray side of the device service. Each test points BRDEVICESERVICE_STATE_FILE at its
 * own temp file, then seeds or reads that file. TrayController is driven either through its real
 * state fetch or through a subclass that feeds it action and state events directly. A recording
 * ITray fake captures what the controller hands to the tray, so the tests can check ordering,
 * popup gating and dismissal. SplitWindowsArgs re-parses the argument line built for the elevated
 * process to check that the disable reason survives as one argument.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ManageabilityLib;
using QuaraTec;
using ValneMex;
using Xunit;

namespace Tests
{
    public class QuaraTecTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own file name, and
        /// Dispose removes it.
        /// </summary>
        private readonly string stateFile = Path.Combine(Path.GetTempPath(), "brdeviceservice-" + Guid.NewGuid().ToString("N") + ".txt");

        public QuaraTecTests()
        {
            // Set before any test body runs, so code under test that looks up the variable finds
            // this test's file.
            Environment.SetEnvironmentVariable("BRDEVICESERVICE_STATE_FILE", stateFile);
        }

        public void Dispose()
        {
            File.Delete(stateFile);
        }

        // How QuaraTec.exe, started elevated on Windows, splits the arguments it is given
        // (the CommandLineToArgvW rules its Main receives args by).
        private static List<string> SplitWindowsArgs(string line)
        {
            var args = new List<string>();
            var arg = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                // Backslashes only count when a quote follows. 2n of them before a quote give n
                // backslashes and toggle quoting, and 2n+1 give n and a literal quote: three
                // backslashes then a quote give one backslash and a quote.
                int slashes = 0;
                while (i < line.Length && line[i] == '\\') { slashes++; i++; }
                if (i < line.Length && line[i] == '"')
                {
                    arg.Append('\\', slashes / 2);
                    if (slashes % 2 == 1) arg.Append('"'); else quoted = !quoted;
                    // Marks the argument as present even if the quotes held nothing, so ""
                    // followed by a space yields an empty argument; the loop's increment then
                    // steps past the quote.
                    any = true;
                    continue;
                }
                arg.Append('\\', slashes);
                // The backslash loop may have reached the end of the line, so stop before indexing
                // past it.
                if (i == line.Length) break;
                if (line[i] == ' ' && !quoted)
                {
                    if (any) args.Add(arg.ToString());
                    arg.Clear(); any = false;
                }
                else { arg.Append(line[i]); any = true; }
            }
            if (any || arg.Length > 0) args.Add(arg.ToString());
            return args;
        }

        [Fact]
        public void DisableArgsGiveTheReasonBackAsOneArgument()
        {
            // The reason holds double quotes and ends in a backslash, which under the rules above
            // would escape a closing quote. The expected result has the quotes turned into single
            // quotes and the backslashes into slashes.
            string line = Program.GetDisableArgs("He said \"stop\" in C:\\Temp\\");

            Assert.Equal(new[] { "disable", "He said 'stop' in C:/Temp/" }, SplitWindowsArgs(line));
        }

        private class Tray : ITray
        {
            public bool Popup;
            public List<BrManagementAgentAction> Handled = new List<BrManagementAgentAction>();
            /// <summary>
            /// A blocking collection lets the test wait, with a timeout, for a state that may
            /// arrive from another thread.
            /// </summary>
            public BlockingCollection<BrUserState> States = new BlockingCollection<BrUserState>();

            public void OnReady() { }
            public void HandleAction(BrManagementAgentAction action) { Handled.Add(action); }
            public void ApplyState(BrUserState state, BrHealthStatus health) { States.Add(state); }
            public bool ShowingPopup() { return Popup; }
            public void ShowOnIntranet(bool onIntranet) { }
        }

        // Pushes what DeviceServiceSM reports through the controller's own handlers.
        private class Controller : TrayController
        {
            public Controller(ITray tray) : base(tray, new Bralara.Log("Tests")) { }

            // Each poll of the device service brings new action objects.
            public void Poll(params ManagementAgentActionType[] types)
            {
                // Each call builds fresh action objects with a null sender. The repeat test can
                // therefore only pass if the controller recognises an action it has seen without
                // relying on reference equality.
                DeviceServiceActionsChanged(null, new DeviceServiceSM.ActionsChangedArgs
                {
                    CurrentActions = types.Select(t => new BrManagementAgentAction(new ManagementAgentAction { action = t })).ToList()
                });
            }

            public void State(BrUserState state)
            {
                DeviceServiceStateChanged(null, new DeviceServiceSM.StateChangedArgs { State = state, Health = new BrHealthStatus(BrHealth.Functional) });
            }
        }

        [Fact]
        public void StateFromTheStateMachineReachesTheTray()
        {
            File.WriteAllText(stateFile, "state=UserStateDisabled\n");
            var tray = new Tray();
            var controller = new TrayController(tray, new Bralara.Log("Tests"));

            controller.StartFetchingState(new Threads());
            BrUserState state;
            // Waits up to 20 seconds. Fetching is stopped before the asserts, so it ends even when
            // no state arrived.
            bool reported = tray.States.TryTake(out state, 20000);
            controller.StopFetchingState();

            Assert.True(reported);
            Assert.IsType<BrUserStateDisabled>(state);
        }

        [Fact]
        public void DisableCommandDisablesWithTheReason()
        {
            File.WriteAllText(stateFile, "state=UserStateRunning\n");

            TrayController.AdminDisable(new Bralara.Log("Tests"), "He said 'stop'");

            Assert.Contains("state=UserStateDisabled", File.ReadAllLines(stateFile));
            Assert.Contains("disable-reason=He said 'stop'", File.ReadAllLines(stateFile));
        }

        [Fact]
        public void MostImportantActionIsHandledFirst()
        {
            var tray = new Tray();

            // All three actions arrive in one poll, but only one is handled: the template block
            // wins even though it is listed last.
            new Controller(tray).Poll(ManagementAgentActionType.MgmtActionInitFailed,
                ManagementAgentActionType.MgmtActionLicenseExpiring,
                ManagementAgentActionType.MgmtActionTmplCreateBlocked);

            Assert.Equal(ManagementAgentActionType.MgmtActionTmplCreateBlocked, tray.Handled.Single().Action);
        }

        [Fact]
        public void NextActionWaitsWhileThePopupShows()
        {
            var tray = new Tray();
            var controller = new Controller(tray);

            controller.Poll(ManagementAgentActionType.MgmtActionLicenseExpiring);
            // While the popup shows, the second poll must not hand the newly added expired action
            // to the tray.
            tray.Popup = true;
            controller.Poll(ManagementAgentActionType.MgmtActionLicenseExpiring, ManagementAgentActionType.MgmtActionLicenseExpired);
            Assert.Single(tray.Handled);

            tray.Popup = false;
            controller.Poll(ManagementAgentActionType.MgmtActionLicenseExpiring, ManagementAgentActionType.MgmtActionLicenseExpired);
            // Once the popup closes, the same list is offered again, and the expired action, not
            // yet handled, goes through.
            Assert.Equal(ManagementAgentActionType.MgmtActionLicenseExpired, tray.Handled.Last().Action);
        }

        [Fact]
        public void SameActionIsHandledOnceAndDismissedWhenGone()
        {
            var tray = new Tray();
            var controller = new Controller(tray);

            controller.Poll(ManagementAgentActionType.MgmtActionInitFailed);
            controller.Poll(ManagementAgentActionType.MgmtActionInitFailed);
            // An empty poll dismisses the current action, which the tray sees as
            // HandleAction(null).
            controller.Poll();

            Assert.Equal(2, tray.Handled.Count);
            Assert.Null(tray.Handled[1]);
        }
    }
}
