/*
 * Base class for tests that share the settings folder under the common application data folder.
 * xUnit builds a new instance for each test, so the constructor empties the folder of its files
 * and subfolders before each test. Editor and Product supply the product pairs the tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalraTro.Tests
{
    /// <summary>
    /// All tests share the one settings folder; each starts from it empty.
    /// </summary>
    public abstract class SettingsTestBase
    {
        protected static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObsaDex", "Updater");

        protected static readonly KeyValuePair<string, string> Editor = new KeyValuePair<string, string>("ObsaDex Editor", "3.1");

        protected SettingsTestBase()
        {
            // Directory.GetFiles throws when the folder does not exist, so the folder must already
            // be there before the tests run.
            foreach (string file in Directory.GetFiles(SettingsFolder))
            {
                File.Delete(file);
            }
            foreach (string folder in Directory.GetDirectories(SettingsFolder))
            {
                Directory.Delete(folder, true);
            }
        }

        protected static KeyValuePair<string, string> Product(string name, string version)
        {
            return new KeyValuePair<string, string>(name, version);
        }
    }
}
