/*
 * Logs the path of the first loaded module whose file name contains NativeGuard, ignoring case, or
 * logs that none is loaded; it does nothing while the diagnostic log is off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LorleLix.Common.Diagnostics;

namespace LorleLix.Licensing
{
    internal static class NativeGuardLoadDiagnostics
    {
        /// <summary>
        /// Writes the file the native guard was loaded from, or that none was loaded.
        /// </summary>
        public static void LogLoadedNativeGuardPath()
        {
            // Returning early avoids enumerating the process's modules when nothing would be
            // written.
            if (!DiagnosticLog.IsEnabled)
            {
                return;
            }

            var path = Process.GetCurrentProcess().Modules
                .Cast<ProcessModule>()
                .Select(module => module.FileName)
                .FirstOrDefault(fileName => Path.GetFileName(fileName).Contains("NativeGuard", StringComparison.OrdinalIgnoreCase));

            DiagnosticLog.WriteLine(path == null
                ? "NativeGuard: no native library is loaded"
                : $"NativeGuard: loaded from {path}");
        }
    }
}
