// Goes once through what a caller of ZalraTro does, for the product and version given on the command line.
using System;
using System.Collections;
using System.Collections.Generic;
using ZalraTro;

internal static class Example
{
    private static void Main(string[] args)
    {
        // Exactly two arguments are needed, the product name and then its version; with any other
        // count only the usage line is printed and no settings are touched.
        if (args.Length != 2)
        {
            Console.WriteLine("usage: Example.exe <product name> <version>");
            return;
        }
        // The key is the product name and the value its version, and this one pair picks out the
        // product's entry in every call below.
        var product = new KeyValuePair<string, string>(args[0], args[1]);

        // As the tests show, this listing creates the settings file if it is missing and stores
        // the updater's own entry next to the configured products.
        foreach (DictionaryEntry entry in SettingFileHelper.GetListOfProductsToCheck())
        {
            Console.WriteLine("Product to check: {0} {1}", entry.Key, entry.Value);
        }

        // For a product not yet in the file, constructing the view model creates its default
        // entry. The second instance below reads only what this save wrote.
        using (var settings = new ProductSettingViewModel(product))
        {
            settings.LanguageKey = "ENU";
            settings.KeyType = "Single User";
            settings.ActivationKey = "ABCD-12345-EFGH";
            settings.SaveToSettingsFile();
        }
        using (var settings = new ProductSettingViewModel(product))
        {
            Console.WriteLine("Settings read back: bitness {0}, language {1}, key type {2}, activation key {3}",
                settings.Bitness, settings.LanguageKey, settings.KeyType, settings.ActivationKey);
            // The raw ActivationKey2 element holds the encrypted key, so this prints ciphertext
            // while the line above prints the decrypted key.
            Console.WriteLine("Activation key as stored: {0}", SettingFileHelper.GetProductsElementValue(product, "ActivationKey2"));
        }

        using (var update = new ProductUpdateViewModel(product))
        {
            update.CurrentStatus = StatusValue.DownloadComplete;
            update.Message = Messages.ReadyToInstall;
            update.SaveToSettingsFile();
        }
        using (var update = new ProductUpdateViewModel(product))
        {
            Console.WriteLine("Update status read back: {0}, {1}", update.CurrentStatus, update.Message);
            // LaunchUpdater resets the status to Idle, clears the download fields, saves, and then
            // starts the updater client with name and version. If the client is already running it
            // does none of this.
            update.LaunchUpdater(product.Key, product.Value);
            Console.WriteLine("Updater client started; status saved as {0}", update.CurrentStatus);
        }

        // The remaining count includes the updater's own entry, which the listing call at the
        // start stored in the file.
        SettingFileHelper.RemoveSettingsForProduct(product);
        Console.WriteLine("Removed: configured {0}, products left {1}",
            SettingFileHelper.IsProductConfigured(product), SettingFileHelper.NumberOfConfiguredProducts);
    }
}
