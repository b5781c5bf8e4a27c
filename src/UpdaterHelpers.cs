namespace ZalraTro {
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Security.Permissions;
    using Utilities;

    /// <summary>
    /// Static helper methods for reuse in the class library and DLLEntry methods.
    /// </summary>
    public static class UpdaterHelpers {
        /// <summary>
        /// Launches the restart utility which restarts all applications that need to be restarted during updater processes.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.AllFlags)]
        public static void LaunchUpdaterRestartUtility() {
            // Disposing the Process releases only its handle; the restart utility keeps running
            // after this method returns.
            using (var updater = new Process()) {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                                    @"ObsaDex Shared\Updater\SOLVOFENUpdCltRU.exe");
                startInfo.CreateNoWindow = false;
                // With UseShellExecute false, FileName must name the executable itself, which is
                // started directly rather than through the shell.
                startInfo.UseShellExecute = false;
                Logging.Info(string.Format(CultureInfo.InvariantCulture, "LaunchUpdaterRestartUtility: {0}", startInfo.FileName));
                updater.StartInfo = startInfo;
                if (!updater.Start()) {
                    Logging.Error(string.Format(CultureInfo.InvariantCulture, "Unable to start updater. Exit code={0}", updater.ExitCode));
                }
            }
        }
    }
}
