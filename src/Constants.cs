namespace ZalraTro {
    /// <summary>
    /// Messages of the current status of the updater progress.
    /// </summary>
    public static class Messages {
        /// <summary>
        /// Message that Done
        /// </summary>
        public const string Done = "Done";

        /// <summary>
        /// Message that the update is ready to install.
        /// </summary>
        public const string ReadyToInstall = "Ready To Install";

        /// <summary>
        /// Message that the update is installed.
        /// </summary>
        public const string Installed = "Installed";
    }

    /// <summary>
    /// Values that the updater status would have.
    /// </summary>
    public enum StatusValue {
        /// <summary>
        /// The begin check
        /// </summary>
        BeginCheck = 0,

        /// <summary>
        /// The checking in process
        /// </summary>
        CheckingInProcess = 1,

        /// <summary>
        /// The checking complete
        /// </summary>
        CheckingComplete = 2,

        /// <summary>
        /// The checking failed
        /// </summary>
        CheckingFailed = 3,

        /// <summary>
        /// The begin download
        /// </summary>
        BeginDownload = 4,

        /// <summary>
        /// The download in process
        /// </summary>
        DownloadInProcess = 5,

        /// <summary>
        /// The download complete
        /// </summary>
        DownloadComplete = 6,

        /// <summary>
        /// The download failed
        /// </summary>
        DownloadFailed = 7,

        /// <summary>
        /// The begin verify
        /// </summary>
        BeginVerify = 8,

        /// <summary>
        /// The verify in process
        /// </summary>
        VerifyInProcess = 9,

        /// <summary>
        /// The verify complete
        /// </summary>
        VerifyComplete = 10,

        /// <summary>
        /// The verify failed
        /// </summary>
        VerifyFailed = 11,

        /// <summary>
        /// The begin install
        /// </summary>
        BeginInstall = 12,

        /// <summary>
        /// The install in process
        /// </summary>
        InstallInProcess = 13,

        /// <summary>
        /// The install complete
        /// </summary>
        InstallComplete = 14,

        /// <summary>
        /// The install failed
        /// </summary>
        InstallFailed = 15,

        /// <summary>
        /// The idle
        /// </summary>
        Idle = 16,
    }

    /// <summary>
    /// File options
    /// </summary>
    public enum XmlType {
        /// <summary>
        /// The product file option
        /// </summary>
        ProductSetting = 0,

        /// <summary>
        /// The product update option
        /// </summary>
        ProductUpdate = 1
    }
}
