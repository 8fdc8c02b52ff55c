/*
 * Runs TeldaVik.exe under mono as a child process, with HOME and SHDOCVW_STATE_FILE redirected
 * into a temp directory unique to each test. The tests then check the state file and the log the
 * process leaves there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class TeldaVikTests : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "teldavik-" + Guid.NewGuid().ToString("N"));

        public TeldaVikTests()
        {
            Directory.CreateDirectory(home);
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        private string StateFile => Path.Combine(home, "ie-windows.txt");

        /// <summary>
        /// Arguments are joined unquoted, so each must be free of spaces. The process has 60
        /// seconds to exit and must exit with 0.
        /// </summary>
        private void Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TeldaVik.exe") + "\" " + string.Join(" ", args),
                UseShellExecute = false,
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["SHDOCVW_STATE_FILE"] = StateFile;
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void SecondUrlOpensAsTabInTheWindowTheFirstCreated()
        {
            // The two runs share one state file, so the second run sees the window the first one
            // recorded. The expected result is a single window line, with the second URL
            // navigating with 2048 instead of 0.
            Run("http://a.example/");
            Run("http://b.example/");

            var lines = File.ReadAllLines(StateFile);
            Assert.Single(lines, l => l.StartsWith("window "));
            Assert.Equal(new[] { "navigate 0\thttp://a.example/", "navigate 2048\thttp://b.example/" },
                lines.Where(l => l.StartsWith("navigate ")));
        }

        [Fact]
        public void NoArgumentIsLoggedAndOpensNoWindow()
        {
            Run();

            // The log may sit in any folder under HOME, so the search is recursive and expects
            // exactly one match.
            var log = Directory.GetFiles(home, "TeldaVik.log", SearchOption.AllDirectories).Single();
            Assert.Contains("No arguments, cannot redirect", File.ReadAllText(log));
            Assert.False(File.Exists(StateFile));
        }
    }
}
