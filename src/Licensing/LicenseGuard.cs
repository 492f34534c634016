/*
 * Gives callers three entry points onto LicenseManager.CheckLicense: one throws when the check
 * fails, and the other two return its result.
 */
namespace LorleLix.Licensing
{
    internal static class LicenseGuard
    {
        public static void EnsureLicensed()
        {
            if (!LicenseManager.CheckLicense())
            {
                // Every failure is reported as InvalidSignature, whatever CheckLicense found.
                throw new LicenseException(LicenseError.InvalidSignature, "A valid license is required to use this feature.");
            }
        }

        public static bool IsLicensed()
        {
            return LicenseManager.CheckLicense();
        }

        public static bool Require()
        {
            return LicenseManager.CheckLicense();
        }
    }
}
