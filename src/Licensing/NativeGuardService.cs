using System;
using System.Text;

namespace LorleLix.Licensing
{
    /// <summary>
    /// Reports whether the native guard library answers, and reads the device identity from it.
    /// </summary>
    internal static class NativeGuardService
    {
        private const int DeviceIdCapacity = 256;

        private static bool initialized;
        private static bool isAvailable;
        private static string unavailableReason = "The native guard has not been initialised.";

        public static bool IsAvailable
        {
            get
            {
                Initialize();
                return isAvailable;
            }
        }

        /// <summary>
        /// Runs once. A library that does not load, or that fails its own checks, marks the guard
        /// unavailable; this method never throws, so the plug-in still loads without it.
        /// </summary>
        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            try
            {
                if (NativeBridge.NG_Ping() != 0)
                {
                    unavailableReason = "The native guard did not answer.";
                }
                else if (NativeBridge.NG_SelfCheck() != 0)
                {
                    unavailableReason = "The native guard failed its self check.";
                }
                else
                {
                    isAvailable = true;
                }
            }
            catch (Exception ex)
            {
                unavailableReason = $"The native guard could not be loaded: {ex.Message}";
            }
        }

        /// <summary>
        /// Returns false with the reason when the guard is unavailable or the native lookup fails.
        /// </summary>
        public static bool TryGetDeviceId(out string deviceId, out string failureReason)
        {
            deviceId = null;
            if (!IsAvailable)
            {
                failureReason = unavailableReason;
                return false;
            }

            try
            {
                var buffer = new StringBuilder(DeviceIdCapacity);
                var status = NativeBridge.NG_GetDeviceId(buffer, buffer.Capacity);
                if (status != 0 || buffer.Length == 0)
                {
                    failureReason = $"The native device id lookup failed with status {status}.";
                    return false;
                }

                deviceId = buffer.ToString();
                failureReason = null;
                return true;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                return false;
            }
        }
    }
}
