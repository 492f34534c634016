// Replacement for the DeviceId.Windows and DeviceId.Windows.Wmi packages, which no registry here
// serves: only what the plug-in calls. OnWindows runs its action only on Windows, so elsewhere the
// device id is built from the other components alone. On Windows the processor id and the
// motherboard serial number are read from the operating system's management classes.
using System.Diagnostics;
using DeviceId.Components;

namespace DeviceId.Windows
{
    public class WindowsDeviceIdBuilder
    {
        internal WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
        {
            BaseBuilder = baseBuilder;
        }

        internal DeviceIdBuilder BaseBuilder { get; }

        internal WindowsDeviceIdBuilder AddManagementValue(string componentName, string className, string propertyName)
        {
            BaseBuilder.AddComponent(componentName, new DeviceIdComponent(() => QueryManagementValue(className, propertyName)));
            return this;
        }

        private static string QueryManagementValue(string className, string propertyName)
        {
            var startInfo = new ProcessStartInfo("powershell", $"-NoProfile -Command \"(Get-CimInstance {className}).{propertyName}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }

    public static class WindowsDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
        {
            if (OperatingSystem.IsWindows())
            {
                windowsBuilderConfiguration(new WindowsDeviceIdBuilder(builder));
            }

            return builder;
        }

        public static WindowsDeviceIdBuilder AddProcessorId(this WindowsDeviceIdBuilder builder) =>
            builder.AddManagementValue("ProcessorId", "Win32_Processor", "ProcessorId");

        public static WindowsDeviceIdBuilder AddMotherboardSerialNumber(this WindowsDeviceIdBuilder builder) =>
            builder.AddManagementValue("MotherboardSerialNumber", "Win32_BaseBoard", "SerialNumber");
    }
}
