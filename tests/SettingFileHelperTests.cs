/*
 * Checks the static access to the shared settings file. Listing the products to check creates the
 * file and registers the updater itself. Products are matched by name and version, counted, and
 * have single elements read, written, moved to a new version or replaced from XML. Removing a
 * product deletes its update file, and removing the last one also deletes the settings file and
 * the Installers folder. While another thread holds the named lock, each call times out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZalraTro.Tests
{
    public class SettingFileHelperTests : SettingsTestBase
    {
        [Fact]
        public void FreshFolderListsTheUpdater()
        {
            var products = SettingFileHelper.GetListOfProductsToCheck();

            // A fresh folder gives exactly one entry, the updater itself at this assembly's
            // version.
            var entry = Assert.Single(products);
            Assert.Equal("ObsaDex Updater", entry.Key);
            Assert.Equal(typeof(SettingFileHelper).Assembly.GetName().Version.ToString(), entry.Value);
            // The listing call created the file itself, since the base constructor left the folder
            // empty.
            Assert.True(File.Exists(Path.Combine(SettingsFolder, "Settings.xml")));
            // A second call still gives one entry, so the updater is not added twice.
            Assert.Single(SettingFileHelper.GetListOfProductsToCheck());
        }

        [Fact]
        public void ProductsAndVersionsAreCountedAndListed()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);
            SettingFileHelper.CreateDefaultSettingsForProduct(Product("ObsaDex Editor", "3.2"));

            Assert.True(SettingFileHelper.IsProductConfigured(Editor));
            // A product counts as configured only when both name and version match, so another
            // version of the same name does not.
            Assert.False(SettingFileHelper.IsProductConfigured(Product("ObsaDex Editor", "3.3")));
            Assert.Equal(2, SettingFileHelper.NumberOfConfiguredProducts);
            // Every installed version of the name is returned, here 3.1 and 3.2.
            Assert.Equal(new[] { "3.1", "3.2" }, SettingFileHelper.GetAllCurrentVersionsInstalledOfProduct("ObsaDex Editor"));

            // the updater's own entry is added beside the products that are there
            var names = SettingFileHelper.GetListOfProductsToCheck().Select(entry => (string)entry.Key).ToArray();
            Assert.Equal(new[] { "ObsaDex Editor", "ObsaDex Editor", "ObsaDex Updater" }, names);
            // The count went from 2 to 3, so listing stored the updater's entry in the file and
            // did not only return it.
            Assert.Equal(3, SettingFileHelper.NumberOfConfiguredProducts);
        }

        [Fact]
        public void OneProductsEntriesAreReadAndChanged()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);

            Assert.Equal("32", SettingFileHelper.GetProductsElementValue(Editor, "Bitness"));
            SettingFileHelper.SetProductsElementValue(Editor, "LanguageKey", "DEU");
            Assert.Equal("DEU", SettingFileHelper.GetProductsElementValue(Editor, "LanguageKey"));
            // An element the entry lacks reads as an empty string.
            Assert.Equal(string.Empty, SettingFileHelper.GetProductsElementValue(Editor, "NoSuchElement"));

            // The existing entry's version is changed in place: the 3.1 pair no longer matches,
            // and its other values, such as LanguageKey, move with it.
            SettingFileHelper.SetProductsCurrentVersion(Editor, "3.2");
            var moved = Product("ObsaDex Editor", "3.2");
            Assert.False(SettingFileHelper.IsProductConfigured(Editor));
            Assert.Equal("DEU", SettingFileHelper.GetProductsElementValue(moved, "LanguageKey"));

            string xml = SettingFileHelper.GetProductViewModelXml(moved);
            Assert.StartsWith("<Product name=\"ObsaDex Editor\" ver=\"3.2\">", xml);
            // The XML begins with the product element and its name and version attributes. A pair
            // that is not in the file gives an empty string.
            Assert.Equal(string.Empty, SettingFileHelper.GetProductViewModelXml(Editor));

            // an unknown product gets a new entry, a known one its values replaced
            var viewer = Product("ObsaDex Viewer", "1.0");
            // The XML carries the moved product's attributes, yet the new entry is found under the
            // pair passed in.
            SettingFileHelper.SetProductValuesFromXml(viewer, xml);
            Assert.Equal("DEU", SettingFileHelper.GetProductsElementValue(viewer, "LanguageKey"));
            // Replacing sets exactly the children given: Bitness becomes 64, and LanguageKey,
            // absent here, then reads empty. The copied entry keeps its own Bitness of 32.
            SettingFileHelper.SetProductValuesFromXml(moved, "<Product><Bitness>64</Bitness></Product>");
            Assert.Equal("64", SettingFileHelper.GetProductsElementValue(moved, "Bitness"));
            Assert.Equal(string.Empty, SettingFileHelper.GetProductsElementValue(moved, "LanguageKey"));
            Assert.Equal("32", SettingFileHelper.GetProductsElementValue(viewer, "Bitness"));
        }

        [Fact]
        public void RemovingTheLastProductDeletesTheSettingsAndInstallers()
        {
            var viewer = Product("ObsaDex Viewer", "1.0");
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);
            SettingFileHelper.CreateDefaultSettingsForProduct(viewer);
            string updateFile = Path.Combine(SettingsFolder, "ObsaDex Editor-3.1.xml");
            File.WriteAllText(updateFile, "<Product />");
            string installers = Path.Combine(SettingsFolder, "Installers");
            Directory.CreateDirectory(installers);
            File.WriteAllText(Path.Combine(installers, "setup.msi"), "installer");

            // Removing one product deletes its per-version update file, named after the product
            // name and version, and keeps the Installers folder while another product remains.
            SettingFileHelper.RemoveSettingsForProduct(Editor);

            Assert.False(SettingFileHelper.IsProductConfigured(Editor));
            Assert.True(SettingFileHelper.IsProductConfigured(viewer));
            Assert.False(File.Exists(updateFile));
            Assert.True(Directory.Exists(installers));

            SettingFileHelper.RemoveSettingsForProduct(viewer);

            // With no products left, the settings file and the Installers folder, with its files,
            // are gone.
            Assert.False(File.Exists(Path.Combine(SettingsFolder, "Settings.xml")));
            Assert.False(Directory.Exists(installers));
        }

        [Fact]
        public void SettingsCallTimesOutWhileAnotherHolderKeepsTheLock()
        {
            SettingFileHelper.CreateDefaultSettingsForProduct(Editor);
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                var holder = new Thread(() =>
                {
                    // The lock is taken on a separate thread because a mutex is owned by the
                    // thread that acquires it, so a wait from the test thread would succeed at
                    // once.
                    using (var mutex = new Mutex(false, "{481C992E-4400-416D-B3E7-5E1CBCA5EA8A}"))
                    {
                        mutex.WaitOne();
                        held.Set();
                        release.WaitOne();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                Assert.True(held.WaitOne(TimeSpan.FromSeconds(10)));
                try
                {
                    // While the lock is held elsewhere, a settings call throws TimeoutException
                    // instead of blocking.
                    Assert.Throws<TimeoutException>(() => SettingFileHelper.IsProductConfigured(Editor));
                }
                finally
                {
                    // Releasing in finally lets the holder end and Join return even when the
                    // assertion fails.
                    release.Set();
                    holder.Join();
                }
            }

            // Once released, calls succeed again, so the timed-out call left no lock behind.
            Assert.True(SettingFileHelper.IsProductConfigured(Editor));
        }
    }
}
