/*
 * Checks the saved update state of ProductUpdateViewModel, which is kept per product name and
 * version. One test round-trips every field and compares NextVersion with the installed versions.
 * It also shows that changing ProductName sends a save to another product's state. The other test
 * shows that a save by one instance makes a second instance on the same product reload and raise
 * PropertyChanged for CurrentStatus.
 */
using System;
using System.Threading;
using Xunit;

namespace ZalraTro.Tests
{
    public class ProductUpdateViewModelTests : SettingsTestBase
    {
        [Fact]
        public void StatusRoundTripsAndNextVersionIsCheckedAgainstTheSettings()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);
            using (var update = new ProductUpdateViewModel(Editor))
            {
                update.CurrentStatus = StatusValue.DownloadComplete;
                update.Message = Messages.ReadyToInstall;
                update.RetryCount = 2;
                update.NextVersion = "3.2";
                update.DownloadUrl = new Uri("https://updates.example.com/editor-3.2.msi");
                update.InfoUrl = new Uri("https://updates.example.com/editor-3.2.html");
                update.LocalFilePath = "/tmp/editor-3.2.msi";
                update.FileHashCode = "9f86d081";
                update.NextRun = new DateTime(2027, 1, 15, 13, 45, 0);
                update.SaveToSettingsFile();
            }

            using (var read = new ProductUpdateViewModel(Editor))
            {
                Assert.Equal(StatusValue.DownloadComplete, read.CurrentStatus);
                Assert.Equal(Messages.ReadyToInstall, read.Message);
                Assert.Equal(2, read.RetryCount);
                Assert.Equal("3.2", read.NextVersion);
                Assert.Equal(new Uri("https://updates.example.com/editor-3.2.msi"), read.DownloadUrl);
                Assert.Equal(new Uri("https://updates.example.com/editor-3.2.html"), read.InfoUrl);
                Assert.Equal("/tmp/editor-3.2.msi", read.LocalFilePath);
                Assert.Equal("9f86d081", read.FileHashCode);
                // Only the date part of NextRun is kept: a time of 13:45 comes back as midnight of
                // the same day.
                Assert.Equal(new DateTime(2027, 1, 15), read.NextRun);

                // The check looks for a settings entry with the same name at NextVersion. It is
                // false while only 3.1 exists and true once a 3.2 entry is created.
                Assert.False(read.NextVersionAlreadyInstalled());
                SettingFileHelper.CreateDefaultSettingsForProduct(Product("ObsaDex Editor", "3.2"));
                Assert.True(read.NextVersionAlreadyInstalled());

                SettingFileHelper.CreateDefaultSettingsForProduct(Product("ObsaDex Viewer", "3.1"));
                // With the name changed, the save goes to the other product at the same version,
                // 3.1. The two readers below confirm that the first product's saved status stays
                // DownloadComplete.
                read.ProductName = "ObsaDex Viewer";
                read.CurrentStatus = StatusValue.DownloadFailed;
                read.SaveToSettingsFile();
            }

            using (var editor = new ProductUpdateViewModel(Editor))
            using (var viewer = new ProductUpdateViewModel(Product("ObsaDex Viewer", "3.1")))
            {
                Assert.Equal(StatusValue.DownloadComplete, editor.CurrentStatus);
                Assert.Equal(StatusValue.DownloadFailed, viewer.CurrentStatus);
            }
        }

        [Fact]
        public void SaveByAnotherInstanceReloadsAndRaisesCurrentStatus()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);
            using (var watching = new ProductUpdateViewModel(Editor))
            using (var other = new ProductUpdateViewModel(Editor))
            using (var changed = new ManualResetEvent(false))
            {
                // The watcher saves Idle before it subscribes, and the handler waits only for
                // DownloadComplete. That way only the other instance's save can set the event.
                watching.CurrentStatus = StatusValue.Idle;
                watching.SaveToSettingsFile();
                watching.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "CurrentStatus" && watching.CurrentStatus == StatusValue.DownloadComplete)
                    {
                        changed.Set();
                    }
                };

                other.CurrentStatus = StatusValue.DownloadComplete;
                other.SaveToSettingsFile();

                // A false result means no CurrentStatus notification carrying DownloadComplete
                // arrived within ten seconds.
                Assert.True(changed.WaitOne(TimeSpan.FromSeconds(10)));
            }
        }
    }
}
