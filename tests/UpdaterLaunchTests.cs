/*
 * Checks starting the updater client and the restart utility, and detecting running programs. Each
 * started updater program appends a tab-separated line to StubLog. The constructor deletes that
 * log so line counts start at zero, and WaitForStubLine polls it. StartNative runs copies of a
 * native sleep under chosen names so that checks by process name find them, and Dispose kills
 * those copies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZalraTro.Tests
{
    /// <summary>
    /// Runs in the test output folder, where stubs/layout.sh has laid out the updater stand-in,
    /// which appends a line to updater-stub.log for each start.
    /// </summary>
    public class UpdaterLaunchTests : SettingsTestBase, IDisposable
    {
        private const string StubLog = "updater-stub.log";
        /// <summary>
        /// These are the processes StartNative started, killed in Dispose so that none outlive the
        /// test.
        /// </summary>
        private readonly List<Process> _natives = new List<Process>();

        public UpdaterLaunchTests()
        {
            File.Delete(StubLog);
        }

        public void Dispose()
        {
            foreach (Process native in _natives)
            {
                native.Kill();
                native.Dispose();
            }
        }

        /// <summary>
        /// It polls every 100 ms for up to 20 seconds until the log has count lines. It then
        /// requires exactly count lines, so an extra start fails the test. It returns the last line
        /// split on tabs: field 0 is the name the program was started under, and the rest are its
        /// arguments.
        /// </summary>
        private static string[] WaitForStubLine(int count)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                string[] lines = File.Exists(StubLog) ? File.ReadAllLines(StubLog) : new string[0];
                if (lines.Length >= count)
                {
                    Assert.Equal(count, lines.Length);
                    return lines[count - 1].Split('\t');
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the stand-in wrote no line " + count);
        }

        /// <summary>
        /// Starts a copy of a native program under the given name, so that it runs as a process of that name.
        /// </summary>
        private string StartNative(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "zalratro-tests");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            // The copy runs under the new name, so its process name is that name. Sleeping 60
            // seconds outlasts each test.
            File.Copy("/bin/sleep", path, true);
            _natives.Add(Process.Start(path, "60"));
            return path;
        }

        [Fact]
        public void LaunchUpdaterResetsTheStatusAndStartsTheClient()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);
            using (var update = new ProductUpdateViewModel(Editor))
            {
                update.CurrentStatus = StatusValue.DownloadFailed;
                update.FileHashCode = "9f86d081";
                update.LocalFilePath = "/tmp/editor-3.2.msi";
                update.NextVersion = "3.2";
                update.DownloadUrl = new Uri("https://updates.example.com/editor-3.2.msi");
                update.InfoUrl = new Uri("https://updates.example.com/editor-3.2.html");

                // The failure state was never saved, yet the reader below sees Idle with empty
                // hash, path and version and no URLs. LaunchUpdater cleared and saved that state
                // before starting the client.
                update.LaunchUpdater("ObsaDex Editor", "3.1");

                using (var read = new ProductUpdateViewModel(Editor))
                {
                    Assert.Equal(StatusValue.Idle, read.CurrentStatus);
                    Assert.Equal(string.Empty, read.FileHashCode);
                    Assert.Equal(string.Empty, read.LocalFilePath);
                    Assert.Equal(string.Empty, read.NextVersion);
                    Assert.Null(read.DownloadUrl);
                    Assert.Null(read.InfoUrl);
                }
                string[] line = WaitForStubLine(1);
                Assert.EndsWith("SOLVOFENUpdClt.exe", line[0]);
                Assert.Equal(new[] { "ObsaDex Editor", "3.1" }, new[] { line[1], line[2] });
                // A plain launch has exactly three fields: the program, the name and the version,
                // with no mode argument.
                Assert.Equal(3, line.Length);

                // Passing true adds "install" after the name and version.
                update.LaunchUpdater("ObsaDex Editor", "3.1", true);
                line = WaitForStubLine(2);
                Assert.Equal(new[] { "ObsaDex Editor", "3.1", "install" }, new[] { line[1], line[2], line[3] });

                // ResetErrors starts the same client with "reseterrors" before the name and
                // version.
                update.ResetErrors("ObsaDex Editor", "3.1");
                line = WaitForStubLine(3);
                Assert.Equal(new[] { "reseterrors", "ObsaDex Editor", "3.1" }, new[] { line[1], line[2], line[3] });
            }
        }

        [Fact]
        public void NothingStartsWhileTheClientRuns()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);
            using (var client = new ProductSettingViewModel(Editor) { ProgramExePaths = { StartNative("SOLVOFENUpdClt") } })
            using (var update = new ProductUpdateViewModel(Editor))
            {
                // The launch is tried only once the process running under the client's name is
                // visible.
                Assert.True(SpinWait.SpinUntil(client.IsProductRunning, TimeSpan.FromSeconds(10)));
                update.LaunchUpdater("ObsaDex Editor", "3.1");
            }

            // the status is saved just before the start, so neither happened
            Assert.False(File.Exists(Path.Combine(SettingsFolder, "ObsaDex Editor-3.1.xml")));
            // The pause gives any started client time to write before the log's absence is
            // checked.
            Thread.Sleep(1000);
            Assert.False(File.Exists(StubLog));
        }

        [Fact]
        public void RestartUtilityIsStarted()
        {
            UpdaterHelpers.LaunchUpdaterRestartUtility();

            string[] line = WaitForStubLine(1);
            // Only the program name is checked, which tells the restart utility apart from the
            // client.
            Assert.EndsWith("SOLVOFENUpdCltRU.exe", line[0]);
        }

        [Fact]
        public void ProductRunsWhenOneOfItsProgramsRuns()
        {
            using (var settings = new ProductSettingViewModel(Editor))
            {
                // A listed path counts only while a process with its file name runs, and none does
                // here.
                settings.ProgramExePaths.Add("/opt/ObsaDex/ObsaDexViewer.exe");
                Assert.False(settings.IsProductRunning());

                // One running program among the listed paths is enough for the product to count as
                // running.
                settings.ProgramExePaths.Add(StartNative("ObsaDexEditor"));
                Assert.True(SpinWait.SpinUntil(settings.IsProductRunning, TimeSpan.FromSeconds(10)));
            }
        }
    }
}
