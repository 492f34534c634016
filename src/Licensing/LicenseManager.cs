using System;
using System.IO;
using System.Text;
using System.Text.Json;
using LorleLix.Common.Diagnostics;

namespace LorleLix.Licensing
{
    /// <summary>
    /// Loads a licence file, checks it, and keeps the licence that passed for later sessions.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// The public key that signs licences is not part of these sources, so the native check
        /// receives none and accepts no licence.
        /// </summary>
        private static readonly byte[] PublicKeyPem = Array.Empty<byte>();

        private static LicenseData currentLicense;

        private static string StoredLicensePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorleLix", "license.lic");

        /// <summary>
        /// Loads the licence kept by an earlier successful load, if there is one; it is checked again.
        /// </summary>
        public static void Initialize()
        {
            currentLicense = null;
            if (File.Exists(StoredLicensePath) && TryLoad(StoredLicensePath, out var license))
            {
                currentLicense = license;
            }
        }

        /// <summary>
        /// Whether a licence that passed every check is loaded.
        /// </summary>
        public static bool CheckLicense()
        {
            return currentLicense != null;
        }

        /// <summary>
        /// Returns false on any failure: an unreadable file, bad JSON, a missing field, another
        /// device, or a signature the native guard does not accept.
        /// </summary>
        public static bool LoadLicenseFromFile(string path)
        {
            if (!TryLoad(path, out var license))
            {
                return false;
            }

            currentLicense = license;
            Directory.CreateDirectory(Path.GetDirectoryName(StoredLicensePath));
            File.Copy(path, StoredLicensePath, true);
            return true;
        }

        private static bool TryLoad(string path, out LicenseData license)
        {
            license = null;
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                var data = Parse(text);
                data.Validate();

                if (DeviceIdService.Normalize(data.DeviceId) != DeviceIdService.GetDeviceId())
                {
                    throw new LicenseException(LicenseError.DeviceMismatch, "The license was issued for a different device.");
                }

                ValidateSignature(text);
                license = data;
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.WriteLine($"License rejected: {ex.Message}");
                return false;
            }
        }

        private static LicenseData Parse(string text)
        {
            try
            {
                return JsonSerializer.Deserialize<LicenseData>(text)
                    ?? throw new LicenseException(LicenseError.InvalidFormat, "The license file is empty.");
            }
            catch (JsonException ex)
            {
                throw new LicenseException(LicenseError.InvalidFormat, $"The license file is not valid JSON: {ex.Message}");
            }
        }

        private static void ValidateSignature(string text)
        {
            if (!NativeGuardService.IsAvailable)
            {
                throw new LicenseException(LicenseError.InvalidSignature, "The native guard is not available to check the signature.");
            }

            var textUtf8 = Encoding.UTF8.GetBytes(text);
            var status = NativeBridge.NG_ValidateLicenseText(textUtf8, textUtf8.Length, PublicKeyPem, PublicKeyPem.Length, out var resultCode);
            if (status != 0 || resultCode != (int)NativeLicenseValidationResult.Success)
            {
                throw new LicenseException(LicenseError.InvalidSignature, $"The native guard refused the license ({(NativeLicenseValidationResult)resultCode}).");
            }
        }
    }
}
