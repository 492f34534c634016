/*
 * Base for plugin commands: each instance applies the Rhino locale to the thread that constructs
 * it, and CheckLicense reports whether the license check passed.
 */
using Rhino;
using Rhino.Commands;
using LorleLix.Common.Localization;
using LorleLix.Licensing;

namespace LorleLix.Common.Commands
{
    public abstract class CommandBase : Command
    {
        protected CommandBase()
        {
            RhinoLocale.ApplyToCurrentThread();
        }

        protected bool CheckLicense()
        {
            return CommandLicenseHelper.TryEnsureLicensed();
        }
    }
}
