/*
 * Holds one product's configuration, such as executable paths, licence key data and update mode,
 * and moves it to and from the settings store as XML through SettingFileHelper. On an instance
 * built from a product/version pair, setting ProductName or CurrentVersion rebuilds the lookup
 * pair and reloads values from the store; a name change first creates defaults when the product is
 * not yet configured. The parameterless constructor, used for deserialization, sets a flag that
 * suppresses these reloads. Reading XML into a temporary instance therefore never recurses into
 * the store, and ReadFromSettingsFile copies that instance's values over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using Utilities;

namespace ZalraTro
{
    [Serializable]
    [XmlRoot(ElementName = "Product")]
    public class ProductSettingViewModel : IDisposable
    {
        private string _productName;
        private string _currentVersion;
        private KeyValuePair<string, string> _productAndVersion;
        /// <summary>
        /// True only for instances from the parameterless constructor. While it is set, the
        /// ProductName and CurrentVersion setters skip logging, default creation and reloads.
        /// </summary>
        private bool _defaultConstruction;

        internal ProductSettingViewModel()
        {
            // Set before any property so that the ProductName and CurrentVersion assignments below
            // do not touch the settings store.
            _defaultConstruction = true;
            ProgramExePaths = new List<string>();
            ProductName = string.Empty;
            CurrentVersion = string.Empty;
            Bitness = string.Empty;
            LanguageKey = string.Empty;
            KeyType = string.Empty;
            ActivationKey = string.Empty;
            KeyVersion = 0;
            ManualModeOnly = false;
            RestartProductAfterUpdate = string.Empty;
        }

        public ProductSettingViewModel(KeyValuePair<string, string> productAndVersion)
        {
            Logging.Info("ProductSettingViewModel constructed");
            ProgramExePaths = new List<string>();
            _productAndVersion = productAndVersion;
            // The version goes into the field first so the pair rebuilt by the ProductName setter
            // carries it. The setter then creates default settings if needed and loads the stored
            // values. A null key equals the initial null name, so the setter returns early and
            // nothing is loaded.
            _currentVersion = productAndVersion.Value;
            ProductName = productAndVersion.Key;
        }

        // This is what is actually stored in the settings file
        [XmlAttribute("name")]
        public string ProductName
        {
            get
            {
                return _productName;
            }
            set
            {
                // Assigning the same name again does nothing, so no reload happens.
                if (value == _productName)
                {
                    return;
                }

                _productName = value;
                _productAndVersion = new KeyValuePair<string, string>(_productName, _currentVersion);
                if (_defaultConstruction == false)
                {
                    Logging.Info(string.Format(CultureInfo.InvariantCulture, "ProductSettingViewModel: ProductName = {0}", _productName));

                    if (SettingFileHelper.IsProductConfigured(_productAndVersion) == false)
                    {
                        SettingFileHelper.CreateDefaultSettingsForProduct(_productAndVersion);
                    }

                    // Read failures are logged by UpdateValuesFromTheSettingsFile rather than
                    // thrown; the configured check and default creation above are not guarded.
                    UpdateValuesFromTheSettingsFile();
                }
            }
        }

        public bool IsProductRunning()
        {
            // An empty list means not running; a match on any one path is enough.
            foreach (string exePath in ProgramExePaths)
            {
                if (ProcessHelpers.IsRunning(exePath))
                {
                    return true;
                }
            }
            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1002: Change 'List<string>' in 'ProductSettingViewModel.ProgramExePaths' to use Collection<T>, ReadOnlyCollection<T> or KeyedCollection<K,V>"), SuppressMessage("Microsoft.Usage", "CA2227: Microsoft.Usage : Change 'ProductSettingViewModel.ProgramExePaths' to be read-only by removing the property setter.")]
        public List<string> ProgramExePaths { get; set; }

        public string Bitness { get; set; }

        public int KeyVersion { get; set; }

        [XmlAttribute("ver")]
        public string CurrentVersion
        {
            get
            {
                return _currentVersion;
            }
            set
            {
                if (value == _currentVersion)
                {
                    return;
                }

                // Unlike ProductName, a version change only reloads and never creates default
                // settings.
                _currentVersion = value;
                _productAndVersion = new KeyValuePair<string, string>(_productName, _currentVersion);
                if (_defaultConstruction == false)
                {
                    UpdateValuesFromTheSettingsFile();
                }
            }
        }

        public string LanguageKey { get; set; }

        public string KeyType { get; set; }

        [XmlElement(ElementName = "ActivationKey2")]
        public string ActivationKeyString
        {
            get
            {
                // The key is stored encrypted with the product name as the shared secret, so
                // ProductName must be non-empty whenever a key is present, or Encryption throws
                // ArgumentNullException. Because the name is an XML attribute, it is read before
                // this element during deserialization. An empty element comes back as a null
                // ActivationKey.
                return string.IsNullOrEmpty(ActivationKey) ? string.Empty
                    : Encryption.EncryptStringAES(ActivationKey, ProductName);
            }
            set { ActivationKey = string.IsNullOrEmpty(value) ? null : Encryption.DecryptStringAES(value, ProductName); }
        }

        [XmlIgnore]
        public string ActivationKey { get; set; }

        public bool ManualModeOnly { get; set; }

        public string RestartProductAfterUpdate { get; set; }

        [SuppressMessage("Microsoft.Security", "CA2122:Do not indirectly expose methods with link demands")]
        public void SaveToSettingsFile()
        {
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "ProductSettingViewModel: SaveToSettingsFile: Product={0}", _productName));
            try
            {
                // The whole instance, including the encrypted key element, is serialized and
                // handed to SettingFileHelper as text; any failure is logged and rethrown.
                var xmlSerializer = new XmlSerializer(typeof(ProductSettingViewModel));
                using (var stringWriter = new StringWriter(CultureInfo.InvariantCulture))
                {
                    xmlSerializer.Serialize(stringWriter, this);

                    SettingFileHelper.SetProductValuesFromXml(_productAndVersion, stringWriter.ToString());
                }
            }
            catch (Exception ex)
            {
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
                throw;
            }
        }

        public void ReadFromSettingsFile()
        {
            ReadFromSettingsFile(_productAndVersion);
        }

        public void ReadFromSettingsFile(KeyValuePair<string, string> productAndVersion)
        {
            Logging.Info(String.Format(CultureInfo.InvariantCulture, "ProductSettingViewModel: ReadFromSettingsFile: {0}", productAndVersion));
            try
            {
                string viewModelXml = SettingFileHelper.GetProductViewModelXml(productAndVersion);
                
                var xmlSerializer = new XmlSerializer(typeof(ProductSettingViewModel));
                using (var stringReader = new StringReader(viewModelXml))
                {
                    // The serializer builds a separate instance through the parameterless
                    // constructor. Its values, except name and version, are copied onto this one,
                    // and this instance takes over the ProgramExePaths list object itself rather
                    // than copying its elements.
                    var settings = (ProductSettingViewModel)xmlSerializer.Deserialize(stringReader);
                    ActivationKey = settings.ActivationKey;
                    Bitness = settings.Bitness;
                    KeyType = settings.KeyType;
                    KeyVersion = settings.KeyVersion;
                    LanguageKey = settings.LanguageKey;
                    ManualModeOnly = settings.ManualModeOnly;
                    RestartProductAfterUpdate = settings.RestartProductAfterUpdate;
                    ProgramExePaths = settings.ProgramExePaths;
                }
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer reports malformed XML as InvalidOperationException, which is only
                // logged and leaves current values unchanged; other exceptions reach the caller.
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void UpdateValuesFromTheSettingsFile()
        {
            try
            {
                // An unconfigured product keeps its current values; every exception is logged and
                // swallowed here.
                if (SettingFileHelper.IsProductConfigured(_productAndVersion))
                {
                    ReadFromSettingsFile(_productAndVersion);
                }
            }
            catch (Exception ex)
            {
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing to release; this is the override point for derived classes.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
