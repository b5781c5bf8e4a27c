/*
 * Thin static wrappers over System.Diagnostics: log messages and full exception text go to the
 * registered Trace listeners, and a running check matches processes by an executable's file name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Utilities
{
    public static class Logging
    {
        public static void Info(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void Warning(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void Error(string message)
        {
            Trace.TraceError(message);
        }

        public static void Exception(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }
    }

    public static class ProcessHelpers
    {
        public static bool IsRunning(string exePath)
        {
            // The directory and the extension are dropped, so a process with the same name counts
            // wherever it was started from.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Length > 0;
        }
    }
}
