/*
 * Unit tests of the shared library's rules, with no service running. They cover the order, text,
 * help topic and reboot need of blocked reasons, and the wording of error codes. They also cover
 * duplicate checks and defaulting of site rules, when state and health changes count as changes,
 * UI-thread calls made before init, and log level filtering with named child logs.
 */
using System;
using System.IO;
using System.Linq;
using Bralara;
using ManageabilityLib;
using ValneMex;
using ValneMex.Properties;
using Xunit;

namespace Tests
{
    // The rules of the shared library (007) that the tray, the console and the monitor rest on.
    public class LibraryTests
    {
        [Fact]
        public void BlockedReasonsAreReportedLowestFlagFirstWithTextAndHelp()
        {
            // Reasons lists NotEnoughDisk before NotEnoughFreeMemory, so NotEnoughDisk is the
            // lower flag and supplies ShortString, DetailString and HelpTopic.
            var state = new BrUserStateBlockedTransient(BlockedTransientFlags.NotEnoughFreeMemory | BlockedTransientFlags.NotEnoughDisk);
            Assert.Equal(new[] { BlockedTransientFlags.NotEnoughDisk, BlockedTransientFlags.NotEnoughFreeMemory }, state.Reasons.ToArray());
            Assert.Equal(BlockedFlags.GetBlockedTransientShortString(BlockedTransientFlags.NotEnoughDisk), state.ShortString);
            Assert.Equal(BlockedFlags.GetBlockedTransientDetailString(BlockedTransientFlags.NotEnoughDisk), state.DetailString);
            Assert.Equal(BlockedFlags.GetBlockedTransientHelpTopic(BlockedTransientFlags.NotEnoughDisk), state.HelpTopic);
            // This shows the two flags have different texts, which is what lets the asserts above
            // tell which flag was chosen.
            Assert.NotEqual(state.ShortString, BlockedFlags.GetBlockedTransientShortString(BlockedTransientFlags.NotEnoughFreeMemory));

            // With no flag set, the state falls back to the generic label and the
            // "MessageStateBlocked" topic.
            var none = new BrUserStateBlockedTransient(BlockedTransientFlags.BlockedTransientFlagNone);
            Assert.Equal(Resources.ShortLabel_BlockedGeneric, none.ShortString);
            Assert.Equal("MessageStateBlocked", none.HelpTopic);

            // NeedsRebootFor takes the permanent flags first and the transient flags second, both
            // as ints. A single reboot-needing flag in either set is enough, and NotEnoughDisk
            // alone is not.
            Assert.True(BlockedFlags.NeedsRebootFor((int)BlockedPermanentFlags.HyperVEnabled, 0));
            Assert.True(BlockedFlags.NeedsRebootFor(0, (int)(BlockedTransientFlags.NotEnoughDisk | BlockedTransientFlags.WindowsUpdateRebootPending)));
            Assert.False(BlockedFlags.NeedsRebootFor(0, (int)BlockedTransientFlags.NotEnoughDisk));
        }

        [Fact]
        public void ErrorCodesAreDescribed()
        {
            // GetDescAndNumber appends " (code N)" to the description, and it uses separate texts
            // for negative codes and for codes it does not know.
            Assert.Equal(Resources.Cancelled + " (code 23)", UtlErrorHelpers.GetDescAndNumber(23));
            Assert.Equal("Timeout (code 19)", UtlErrorHelpers.GetDescAndNumber(19));
            Assert.Equal(Resources.InvalidErrorCode + " (code -5)", UtlErrorHelpers.GetDescAndNumber(-5));
            Assert.Equal(Resources.UnknownError + " (code 9999)", UtlErrorHelpers.GetDescAndNumber(9999));
            // users only see the public descriptions
            Assert.Equal(Resources.Success, UtlErrorHelpers.GetUserDescription(0));
            // The same code 19 that GetDescAndNumber names Timeout comes back from
            // GetUserDescription as just its number.
            Assert.Equal("19", UtlErrorHelpers.GetUserDescription(19));
        }

        [Fact]
        public void SiteRulesAreComparedNormalizedAndDefaultizedToAnyScheme()
        {
            var validator = new SiteNameAndNetblockValidator();
            var sites = new[] { "intranet.example.com", " Example.COM " };

            // The third argument is the position of the entry being edited, and that entry is
            // skipped. With 0, " Example.COM " at position 1 matches once trimmed and lowered.
            // With 1, that entry is skipped and nothing else matches. A null list never holds a
            // duplicate.
            Assert.True(validator.Duplicate("example.com", sites, 0));
            Assert.False(validator.Duplicate("example.com", sites, 1));
            Assert.False(validator.Duplicate("example.com", null, 0));
            // Defaultize puts "*://" in front of the rule, after a leading "^" when there is one.
            Assert.Equal("*://my site", validator.Defaultize("my site"));
            Assert.Equal("^*://my site", validator.Defaultize("^my site"));
            // RegistryTableValidator does not treat "Example.com" as a duplicate of " Example.COM
            // ", so it leaves out at least one of the trimming and case folding that the site
            // validator applies.
            Assert.False(new RegistryTableValidator().Duplicate("Example.com", sites, 0));
        }

        [Fact]
        public void StateAndHealthChangesAreNoticed()
        {
            // LogStateChange reports a change when the state type differs, and for blocked states
            // also when the flags differ.
            Assert.False(new BrUserStateRunning().LogStateChange(new BrUserStateRunning()));
            Assert.True(new BrUserStateRunning().LogStateChange(new BrUserStateDisabled()));
            Assert.False(new BrUserStateBlockedPermanent(BlockedPermanentFlags.VTxDisabled)
                .LogStateChange(new BrUserStateBlockedPermanent(BlockedPermanentFlags.VTxDisabled)));
            Assert.True(new BrUserStateBlockedPermanent(BlockedPermanentFlags.VTxDisabled)
                .LogStateChange(new BrUserStateBlockedPermanent(BlockedPermanentFlags.VTxDisabled | BlockedPermanentFlags.EPTDisabled)));

            // a blocked state whose reasons could not be read is still logged
            Assert.EndsWith("[Reasons: ]", new BrUserStateBlockedPermanent(new UserState()).ToString());
            Assert.EndsWith("[Reasons: ]", new BrUserStateBlockedTransient(new UserState()).ToString());

            // Matches compares the reason, and two different reasons of the same kind do not
            // match.
            Assert.True(new BrHealthStatus(BrHealthDisabledReason.None).Matches(new BrHealthStatus(BrHealthDisabledReason.None)));
            Assert.False(new BrHealthStatus(BrHealthDisabledReason.None).Matches(new BrHealthStatus(BrHealthDisabledReason.Unlicensed)));
            Assert.False(new BrHealthStatus(BrHealthWarningReason.InitFailed).Matches(new BrHealthStatus(BrHealthWarningReason.InitBlocked)));
        }

        [Fact]
        public void UiThreadCallsBeforeInitAreDropped()
        {
            bool ran = false;
            // Without init, InvokeOnUIThread drops the action silently and throws no exception.
            new Threads().InvokeOnUIThread(() => ran = true);
            Assert.False(ran);
        }

        [Fact]
        public void LogWritesOnlyAtOrAboveItsLevel()
        {
            string marker = Guid.NewGuid().ToString("N");
            // The child named "Child" follows its parent's WARN level, so its Debug is dropped and
            // its Error is written with a [Child] tag. Once the parent is disabled, even Fatal is
            // dropped. The marker picks out this run's lines from older log files.
            var log = new Log(Log.Level.WARN);
            var child = new Log("Child", log);
            log.Info(marker + " info");
            log.Warn(marker + " warn");
            child.Debug(marker + " debug");
            child.Error(marker + " error");
            log.Enabled = false;
            log.Fatal(marker + " disabled");

            // The library logs below LocalLow (which shell32's stand-in places in the home folder), or as the
            // system account below the common application data.
            var lines = new[] { Path.Combine(Environment.GetEnvironmentVariable("HOME"), "AppData", "LocalLow"),
                                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) }
                .Select(folder => Path.Combine(folder, "Bralara\\vSentry\\Logs")).Where(Directory.Exists)
                .SelectMany(logs => Directory.GetFiles(logs, "*.log")).SelectMany(File.ReadAllLines).Where(l => l.Contains(marker)).ToList();
            // Only two lines carry the marker: the parent's Warn and the child's Error.
            Assert.Equal(2, lines.Count);
            Assert.EndsWith("WARN " + marker + " warn", lines[0]);
            Assert.EndsWith("ERROR [Child] " + marker + " error", lines[1]);
        }
    }
}
