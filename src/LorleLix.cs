/*
 * Rhino plug-in class that keeps itself as the static instance and starts the native guard and
 * licensing on load.
 */
using Rhino.PlugIns;
using LorleLix.Licensing;

namespace LorleLix
{
    public class LorleLix : PlugIn
    {
        public LorleLix()
        {
            Instance = this;
        }

        /// <summary>Gets the only instance of the LorleLix plug-in.</summary>
        public static LorleLix Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // The guard starts, and its path is logged, before licensing initializes.
            NativeGuardService.Initialize();
            NativeGuardLoadDiagnostics.LogLoadedNativeGuardPath();
            LicenseManager.Initialize();

            return base.OnLoad(ref errorMessage);
        }
    }
}
