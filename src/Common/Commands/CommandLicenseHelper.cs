/*
 * Checks the license by letting LicenseGuard.EnsureLicensed throw and turns the outcome into a
 * bool for commands. A LicenseException shows the license-required message, and any other
 * exception shows the validation-error message under the same title. In both failure cases the
 * message goes to the command line and to a dialog, and false is returned.
 */
using Rhino;
using Rhino.UI;
using LorleLix.Common.Localization;
using LorleLix.Licensing;

namespace LorleLix.Common.Commands
{
    public static class CommandLicenseHelper
    {
        public static bool TryEnsureLicensed()
        {
            try
            {
                LicenseGuard.EnsureLicensed();
                return true;
            }
            catch (LicenseException)
            {
                var message = StringLocalizer.Localize("{LicenseRequiredMessage}");
                var title = StringLocalizer.Localize("{LicenseRequiredDialogTitle}");
                RhinoApp.WriteLine(message);
                Dialogs.ShowMessage(message, title);
                return false;
            }
            catch
            {
                var message = StringLocalizer.Localize("{LicenseValidationError}");
                var title = StringLocalizer.Localize("{LicenseRequiredDialogTitle}");
                RhinoApp.WriteLine(message);
                Dialogs.ShowMessage(message, title);
                return false;
            }
        }
    }
}
