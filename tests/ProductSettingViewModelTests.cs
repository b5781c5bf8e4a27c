/*
 * Checks ProductSettingViewModel against the shared settings file. Constructing one for an unknown
 * product creates its default entry. Every property that is set and saved comes back through a
 * fresh instance, and the activation key is kept only in encrypted form.
 */
using System.Collections.Generic;
using Xunit;

namespace ZalraTro.Tests
{
    public class ProductSettingViewModelTests : SettingsTestBase
    {
        [Fact]
        public void NewProductGetsDefaultSettings()
        {
            using (var settings = new ProductSettingViewModel(Editor))
            {
                Assert.True(SettingFileHelper.IsProductConfigured(Editor));
                // The defaults are bitness 32 and a current version taken from the pair passed in,
                // 3.1 here.
                Assert.Equal("32", settings.Bitness);
                Assert.Equal("3.1", settings.CurrentVersion);
            }
        }

        [Fact]
        public void EveryFieldRoundTripsAndTheKeyIsStoredEncrypted()
        {
            using (var settings = new ProductSettingViewModel(Editor))
            {
                settings.ProgramExePaths = new List<string> { @"C:\Program Files\ObsaDex\Editor.exe", @"C:\Program Files\ObsaDex\Capture.exe" };
                settings.Bitness = "64";
                settings.KeyVersion = 7;
                settings.LanguageKey = "DEU";
                settings.KeyType = "Site";
                settings.ActivationKey = "ABCD-12345-EFGH";
                settings.ManualModeOnly = true;
                settings.RestartProductAfterUpdate = "Editor.exe";
                settings.SaveToSettingsFile();
            }

            // A second instance reads from the file, so passing here proves the save itself and
            // not the first object's in-memory state.
            using (var read = new ProductSettingViewModel(Editor))
            {
                Assert.Equal(new[] { @"C:\Program Files\ObsaDex\Editor.exe", @"C:\Program Files\ObsaDex\Capture.exe" }, read.ProgramExePaths);
                Assert.Equal("64", read.Bitness);
                Assert.Equal(7, read.KeyVersion);
                Assert.Equal("DEU", read.LanguageKey);
                Assert.Equal("Site", read.KeyType);
                Assert.Equal("ABCD-12345-EFGH", read.ActivationKey);
                Assert.True(read.ManualModeOnly);
                Assert.Equal("Editor.exe", read.RestartProductAfterUpdate);
            }

            // The key lives in the ActivationKey2 element. The plaintext appears nowhere in the
            // product's XML, and decrypting with the product name as the shared secret gives it
            // back.
            string stored = SettingFileHelper.GetProductsElementValue(Editor, "ActivationKey2");
            Assert.NotEqual(string.Empty, stored);
            Assert.DoesNotContain("ABCD-12345-EFGH", SettingFileHelper.GetProductViewModelXml(Editor));
            Assert.Equal("ABCD-12345-EFGH", Encryption.DecryptStringAES(stored, "ObsaDex Editor"));
        }
    }
}
