/*
 * Produces a stable, normalized identifier for the current machine and keeps it in a static field
 * for the rest of the process. GetDeviceId asks NativeGuardService first and, only if that reports
 * failure, builds an id with the DeviceId library from machine name, OS version and, on Windows,
 * processor id and motherboard serial. Either result is trimmed and upper-cased before it is
 * cached.
 */
using System;
using DeviceId;
using DeviceId.Windows;

namespace LorleLix.Licensing
{
    internal static class DeviceIdService
    {
        /// <summary>
        /// Holds the normalized id once computed, and null means not yet computed. An empty string
        /// still counts as cached, so a blank id is never looked up again.
        /// </summary>
        private static string cachedDeviceId;

        /// <summary>
        /// Only the first call does the lookup. Later calls return the same string without calling
        /// native code or querying hardware again.
        /// </summary>
        public static string GetDeviceId()
        {
            if (TryGetCachedDeviceId(out var cachedResult))
            {
                return cachedResult;
            }

            return CacheNormalizedDeviceId(ResolveRawDeviceId());
        }

        /// <summary>
        /// Null or empty input gives an empty string. Otherwise the value is trimmed, then
        /// upper-cased with invariant culture, so "  ab12-cd " becomes "AB12-CD" whatever the
        /// current culture; whitespace-only input ends up empty.
        /// </summary>
        internal static string Normalize(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return string.Empty;
            }

            return NormalizeUpperInvariant(NormalizeTrimmed(deviceId));
        }

        private static bool HasCachedDeviceId()
        {
            return cachedDeviceId != null;
        }

        private static bool TryGetCachedDeviceId(out string deviceId)
        {
            if (HasCachedDeviceId())
            {
                deviceId = cachedDeviceId;
                return true;
            }

            deviceId = null;
            return false;
        }

        /// <summary>
        /// The managed builder runs only when the native lookup returns false. On success, the
        /// native string is used as returned and is normalized later.
        /// </summary>
        private static string ResolveRawDeviceId()
        {
            if (TryGetNativeDeviceId(out var nativeDeviceId))
            {
                return nativeDeviceId;
            }

            return BuildManagedFallbackDeviceId();
        }

        private static bool TryGetNativeDeviceId(out string nativeDeviceId)
        {
            // The second out value is discarded, so any extra detail from the native call is not
            // passed on from here.
            return NativeGuardService.TryGetDeviceId(out nativeDeviceId, out _);
        }

        private static string BuildManagedFallbackDeviceId()
        {
            // Components go in this order: machine name and OS version first, then the
            // Windows-only parts. ToString then combines them into one id string.
            return ConvertManagedFallbackBuilderToString(ApplyManagedFallbackPlatformComponents(ApplyManagedFallbackBaseComponents(CreateManagedFallbackBuilder())));
        }

        private static DeviceIdBuilder ApplyManagedFallbackBaseComponents(DeviceIdBuilder builder)
        {
            builder = ApplyManagedFallbackMachineName(builder);
            builder = ApplyManagedFallbackOsVersion(builder);
            return builder;
        }

        private static DeviceIdBuilder ApplyManagedFallbackMachineName(DeviceIdBuilder builder)
        {
            return builder.AddMachineName();
        }

        private static DeviceIdBuilder ApplyManagedFallbackOsVersion(DeviceIdBuilder builder)
        {
            return builder.AddOsVersion();
        }

        private static DeviceIdBuilder ApplyManagedFallbackPlatformComponents(DeviceIdBuilder builder)
        {
            return ConfigureWindowsFallback(builder);
        }

        private static string ConvertManagedFallbackBuilderToString(DeviceIdBuilder builder)
        {
            return builder.ToString();
        }

        private static string CacheNormalizedDeviceId(string rawDeviceId)
        {
            // Normalizing before storing means every caller gets the same trimmed, upper-cased
            // form from the cache.
            cachedDeviceId = Normalize(rawDeviceId);
            return cachedDeviceId;
        }

        private static DeviceIdBuilder CreateManagedFallbackBuilder()
        {
            return new DeviceIdBuilder();
        }

        private static DeviceIdBuilder ConfigureWindowsFallback(DeviceIdBuilder builder)
        {
            // These components are added only when running on Windows. On other platforms the
            // fallback id rests on machine name and OS version alone.
            return builder.OnWindows(w => w.AddProcessorId().AddMotherboardSerialNumber());
        }

        private static string NormalizeTrimmed(string deviceId)
        {
            return deviceId.Trim();
        }

        private static string NormalizeUpperInvariant(string deviceId)
        {
            return deviceId.ToUpperInvariant();
        }
    }
}
