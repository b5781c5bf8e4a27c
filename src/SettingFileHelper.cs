namespace ZalraTro {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Xml;
    using Utilities;

    /// <summary>
    /// Helper methods for reading, writing and deleting the settings file.
    /// </summary>
    public static class SettingFileHelper {
        /// <summary>
        /// The time to wait for file.
        /// </summary>
        private const int TimeToWaitForFile = 1000;
        /// <summary>
        /// Matched case-insensitively against product names when listing products; if this changes,
        /// existing entries no longer match and a new updater entry is written.
        /// </summary>
        private const string InternalUpdaterName = "ObsaDex Updater";

        /// <summary>
        /// Get a list of product names and versions that are in the settings file.
        /// If there is no product settings including ObsaDex Updater, add and use the result.
        /// </summary>
        /// <returns>List of all product names to check for updates.</returns>
        public static DictionaryEntry[] GetListOfProductsToCheck() {
            // The lock is held across reading, checking and possibly creating the updater entry,
            // so those steps run as one locked sequence.
            using (var fileLocker = new FileLocker(TimeToWaitForFile)){
                bool addUpdate = false; 
                XmlDocument document = GetSettingsFileDocument();
                XmlNodeList productNodes = document.GetElementsByTagName("Product");
                // One slot per Product element, in document order; every Product element needs
                // both name and ver attributes, or reading Value throws.
                DictionaryEntry[] productNames = new DictionaryEntry[productNodes.Count];
                for (int i = 0; i < productNodes.Count; i++) {
                    XmlAttributeCollection attributes = productNodes[i].Attributes;
                    if (attributes != null) {
                        productNames[i] = new DictionaryEntry(attributes["name"].Value, attributes["ver"].Value);
                        if (string.Compare(attributes["name"].Value, InternalUpdaterName, StringComparison.OrdinalIgnoreCase) == 0) {
                            addUpdate = true;
                        }
                    }
                }
                // If there were no products, initialize with ObsaDex Updater settings
                if (productNodes.Count == 0 || !addUpdate) {
                    CreateInitialSettingsForUpdater();
                    return GetListOfProductsToCheck();
                }
                return productNames;
            }
        }

        /// <summary>
        /// Creates the initial settings for the updater.  This allows the updater to check for updates when the user manually runs it.
        /// </summary>
        public static void CreateInitialSettingsForUpdater() {
            using (var viewModel = new ProductSettingViewModel()) {
                viewModel.ProductName = InternalUpdaterName;
                // Records the version of the executing assembly, so the updater's own entry tracks
                // its installed build.
                viewModel.CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                viewModel.Bitness = "32";
                viewModel.LanguageKey = "ENU";
                viewModel.KeyType = "Single User";
                viewModel.ActivationKey = Encryption.EncryptStringAES("XXXX-XXXXX-XXXX", InternalUpdaterName);
                viewModel.SaveToSettingsFile();
            }
        }

        /// <summary>
        /// Creates the default settings for new products.  This allows the host updater to skip to downloading automatically.
        /// </summary>
        /// <param name="productKey">The product name and version.</param>
        public static void CreateDefaultSettingsForProduct(KeyValuePair<string, string> productKey) {
            Logging.Info("CreateDefaultSettingsForProduct");
            using (var viewModel = new ProductSettingViewModel()) {
                viewModel.ProductName = productKey.Key;
                viewModel.CurrentVersion = productKey.Value;
                viewModel.Bitness = "32";
                viewModel.SaveToSettingsFile();
            }
        }

        /// <summary>
        /// Removes the settings for product if it exists.
        /// </summary>
        /// <param name="productKey">The product key.</param>
        public static void RemoveSettingsForProduct(KeyValuePair<string, string> productKey) {
            using (var fileLocker = new FileLocker(TimeToWaitForFile)) {
                // get document
                XmlDocument document = GetSettingsFileDocument();
                // find node for product
                string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}'][@ver='{1}']", productKey.Key, productKey.Value);
                XmlNode productNode = document.SelectSingleNode(xPath);
                if (productNode != null && productNode.Attributes != null) {
                    XmlNode parentNode = productNode.ParentNode; // Settings element 
                    parentNode.RemoveChild(productNode);
                    // The settings file is saved before the product's own update file is deleted.
                    SaveSettingsFileDocument(document);
                    RemoveSettingsFileDocument(XmlType.ProductUpdate, productKey);
                }
                xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product");
                XmlNodeList productsNodes = document.SelectNodes(xPath);
                // Counted on the in-memory document, so it already reflects the removal above;
                // once no Product remains, Settings.xml and the whole Installers folder with
                // everything under it are deleted.
                if (productsNodes != null && productsNodes.Count == 0) {
                    RemoveSettingsFileDocument(XmlType.ProductSetting, productKey);
                    Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ObsaDex\Updater\Installers", true);
                }
            }
        }

        /// <summary>
        /// Is this product already configured?
        /// </summary>
        /// <param name="productKey">The product key.</param>
        /// <returns>true if the settings file holds the product</returns>
        public static bool IsProductConfigured(KeyValuePair<string, string> productKey) {
            XmlDocument document = GetSettingsFileDocument();
            string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}'][@ver='{1}']", productKey.Key, productKey.Value);
            XmlNode productNode = document.SelectSingleNode(xPath);
            return productNode != null;
        }

        /// <summary>
        /// Gets the Product ViewModel Xml.
        /// </summary>
        /// <param name="productKey">The product Key.</param>
        /// <returns>Text representing a XmlNode</returns>
        public static string GetProductViewModelXml(KeyValuePair<string, string> productKey) {
            XmlDocument document = GetSettingsFileDocument();
            // find node for product
            string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}'][@ver='{1}']", productKey.Key, productKey.Value);
            XmlNode productNode = document.SelectSingleNode(xPath);
            // A missing entry yields an empty string, never null.
            string text = productNode == null ? string.Empty : productNode.OuterXml;
            Logging.Info(string.Format(CultureInfo.InvariantCulture, "GetProductViewModelXml: {0}", text));
            return text;
        }


        /// <summary>
        /// Sets the product values from xml.
        /// </summary>
        /// <param name="productKey">The product key.</param>
        /// <param name="xml">The xml.</param>
        public static void SetProductValuesFromXml(KeyValuePair<string, string> productKey, string xml) {
            if (xml != null) {
                // Line breaks are stripped so the fragment logs on a single line.
                Logging.Info(string.Format(CultureInfo.InvariantCulture, "SetProductValuesFromXml: {0}", xml.Replace("\r\n", "")));
            }
            XmlDocument document = GetSettingsFileDocument();
            // find node for product
            string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}'][@ver='{1}']", productKey.Key, productKey.Value);
            XmlNode productNode = document.SelectSingleNode(xPath);
            // build fragment node
            var xmlDoc = new XmlDocument();
            // xml must not be null here, because StringReader throws ArgumentNullException on
            // null.
            using (StringReader stringReader = new StringReader(xml)) {
                xmlDoc.Load(stringReader);

                xPath = string.Format(CultureInfo.InvariantCulture, "Product");
                // The fragment's root must be a Product element; otherwise nothing changes, though
                // the document is still saved below.
                XmlNode fragmentParentNode = xmlDoc.SelectSingleNode(xPath);

                if (fragmentParentNode != null) {
                    if (productNode != null) {
                        // Only child content is replaced; the stored name and ver attributes stay,
                        // and any attributes on the fragment are dropped.
                        productNode.InnerXml = fragmentParentNode.InnerXml;
                    } else {
                        // create a new node product
                        XmlElement productElement = document.CreateElement("Product");
                        XmlAttribute nameAttribute = document.CreateAttribute("name");
                        nameAttribute.Value = productKey.Key;
                        XmlAttribute versionAttribute = document.CreateAttribute("ver");
                        versionAttribute.Value = productKey.Value;
                        productElement.Attributes.Append(nameAttribute);
                        productElement.Attributes.Append(versionAttribute);
                        productElement.InnerXml = fragmentParentNode.InnerXml;
                        XmlNode parentNode = document.DocumentElement;
                        parentNode.InsertAfter(productElement, parentNode.LastChild);
                    }
                }
            }
            SaveSettingsFileDocument(document);
        }

        /// <summary>
        /// Gets a Product's element value.
        /// </summary>
        /// <param name="productKey">The product Key to look for.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <returns>the value of the Product's element</returns>
        public static string GetProductsElementValue(KeyValuePair<string, string> productKey, string elementName) {
            // An absent element and an element with empty text both return an empty string.
            string elementValue = string.Empty;
            XmlDocument document = GetSettingsFileDocument();
            // elementName is an XPath step below the product; only the first matching node is
            // read.
            string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}'][@ver='{1}']/{2}", productKey.Key, productKey.Value, elementName);
            XmlNode elementNode = document.SelectSingleNode(xPath);
            if (elementNode != null) {
                elementValue = elementNode.InnerText;
            }
            return elementValue;
        }

        /// <summary>
        /// Sets the product's element value.
        /// </summary>
        /// <param name="productKey">Product's key.</param>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="value">The value.</param>
        public static void SetProductsElementValue(KeyValuePair<string, string> productKey, string elementName, string value) {
            XmlDocument document = GetSettingsFileDocument();
            string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}'][@ver='{1}']/{2}", productKey.Key, productKey.Value, elementName);
            XmlNode elementNode = document.SelectSingleNode(xPath);
            // A missing element is not created, so the value is dropped; the file is saved either
            // way.
            if (elementNode != null) {
                elementNode.InnerText = value;
            }
            SaveSettingsFileDocument(document);
        }

        /// <summary>
        /// Sets the CurrentVersion for a product.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="currentVersion">The current version.</param>
        public static void SetProductsCurrentVersion(KeyValuePair<string, string> product, string currentVersion) {
            XmlDocument document = GetSettingsFileDocument();
            string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}'][@ver='{1}']", product.Key, product.Value);
            XmlNode productNode = document.SelectSingleNode(xPath);
            if (productNode != null && productNode.Attributes != null) {
                // After this the entry is found only under the new version; the update file named
                // after the old version is left as is.
                productNode.Attributes["ver"].Value = currentVersion;
            }
            SaveSettingsFileDocument(document);
        }

        /// <summary>
        /// Gets all versions of a product that are in the settings file.
        /// </summary>
        /// <param name="product">The product.</param>
        public static IEnumerable<string> GetAllCurrentVersionsInstalledOfProduct(string product) {
            var versions = new List<string>();
            XmlDocument document = GetSettingsFileDocument();
            // Matches by name only, so every version is returned, in document order; each entry
            // must have a ver attribute.
            string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[@name='{0}']", product);
            XmlNodeList productNodeList = document.SelectNodes(xPath);
            if (productNodeList != null) {
                foreach (XmlNode node in productNodeList) {
                    XmlAttributeCollection attributeCollection = node.Attributes;
                    if (attributeCollection != null) {
                        versions.Add(attributeCollection.GetNamedItem("ver").Value);
                    }
                }
            }
            return versions;
        }
        /// <summary>
        /// Gets the number of configured products. This indicates how many products are currently installed.
        /// This can not be cached because it may change depending on user actions in the updater.
        /// </summary>
        public static int NumberOfConfiguredProducts {
            get {
                XmlDocument document =GetSettingsFileDocument();
                // Product[*] counts only Product elements with at least one child element, so an
                // entry holding attributes alone is not counted, unlike in
                // GetListOfProductsToCheck.
                string xPath = string.Format(CultureInfo.InvariantCulture, "Settings/Product[*]");
                XmlNodeList productNodes = document.SelectNodes(xPath);
                if (productNodes == null) {
                    return 0;
                }
                return productNodes.Count;
            }
        }

        /// <summary>
        /// Get the XML document into memory.
        /// </summary>
        /// <returns>The setting file's XmlDocument.</returns>
        private static XmlDocument GetSettingsFileDocument() {
            var document = new XmlDocument();
            string filename = GetSettingsFilePath(XmlType.ProductSetting);
            try {
                if (File.Exists(filename)) {
                    using (new FileLocker(TimeToWaitForFile)) {
                        document.Load(filename);
                    }

                    return document;
                }
            } catch (XmlException e) {
                //If error is because of no root element make it, otherwise throw
                if (string.Compare(e.Message, "Root element is missing.", StringComparison.Ordinal) != 0) {
                    throw;
                }
            }

            // Setting file does not exist - create it
            XmlDeclaration xmlDeclaration = document.CreateXmlDeclaration("1.0", "utf-8", null);
            // DocumentElement is still null here, so the declaration is simply appended, ahead of
            // the root added next.
            document.InsertBefore(xmlDeclaration, document.DocumentElement);

            XmlElement rootElement = document.CreateElement("Settings");
            document.AppendChild(rootElement);

            document.Save(filename);

            // Setup file to allow users to save here
            try {
                FileSecurity fileSecurity = File.GetAccessControl(filename);

                // The Builtin Users group is resolved by its well-known SID so the account name is
                // right in any system language; full control lets non-administrators write later
                // saves.
                var securityIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                var identity = (NTAccount)securityIdentifier.Translate(typeof(NTAccount));
                fileSecurity.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow));

                File.SetAccessControl(filename, fileSecurity);
            } catch (PlatformNotSupportedException) {
            }
            return document;
        }

        /// <summary>
        /// Outputs the XmlDocument into a text string.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <returns>text representing the document</returns>
        private static string XmlDocumentToString(XmlDocument document) {
            return document.OuterXml;
        }

        /// <summary>
        /// Saves the settings file document.
        /// </summary>
        /// <param name="document">The document.</param>
        private static void SaveSettingsFileDocument(XmlDocument document) {
            try {
                Logging.Info(string.Format(CultureInfo.InvariantCulture, "SaveSettingsFileDocument: {0}", XmlDocumentToString(document)));
                using (new FileLocker(TimeToWaitForFile)) {
                    document.Save(GetSettingsFilePath(XmlType.ProductSetting));
                }
            } catch (UnauthorizedAccessException ex) {
                EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Removes the settings file document for a product
        /// </summary>
        /// <param name="type">The type of XML settings file to remove.</param>
        /// <param name="productKey">The product's key.</param>
        private static void RemoveSettingsFileDocument(XmlType type, KeyValuePair<string, string> productKey = default(KeyValuePair<string, string>)) {
            if (File.Exists(GetSettingsFilePath(type, productKey))) {
                using (new FileLocker(TimeToWaitForFile)) {
                    // Delete errors are logged and rethrown; a missing file is only logged.
                    try {
                        File.Delete(GetSettingsFilePath(type, productKey));
                    } catch (Exception ex) {
                        Logging.Exception(ex);
                        throw;
                    }
                }
            } else {
                Logging.Info(string.Format(CultureInfo.InvariantCulture, "File {0} does not exist.", GetSettingsFilePath(type, productKey)));
            }
        }

        /// <summary>
        /// Gets the settings file path.
        /// </summary>
        /// <param name="type">The type of file we are looking for.</param>
        /// <param name="productKey">The product's key.</param>
        /// <returns>where the file is</returns>
        internal static string GetSettingsFilePath(XmlType type, KeyValuePair<string, string> productKey = default(KeyValuePair<string, string>)) {
            string filePath;
            if (type == XmlType.ProductUpdate) {
                // Example: name "Foo" and ver "1.2" give
                // CommonApplicationData\ObsaDex\Updater\Foo-1.2.xml; a default productKey gives a
                // file named "-.xml".
                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ObsaDex\Updater") + 
                    @"\" + 
                    productKey.Key + "-" +
                    productKey.Value +
                    ".xml";
            } else {
                // productKey is ignored for the shared Settings.xml.
                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ObsaDex\Updater") + @"\Settings.xml";
            }
            return filePath;
        }
    }
}
