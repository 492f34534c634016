/*
 * Writes messages to the Rhino command line only when IsEnabled is true; here it is constant
 * false, so WriteLine returns at once.
 */
using Rhino;

namespace LorleLix.Common.Diagnostics
{
    internal static class DiagnosticLog
    {
        public static bool IsEnabled => false;

        public static void WriteLine(string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            RhinoApp.WriteLine(message);
        }
    }
}
