/*
 * Prints this machine's device ID to the command line and then copies it to the clipboard. Any
 * exception from the clipboard is caught and reported, and the command still returns Success
 * because the ID has already been printed.
 */
using Eto.Forms;
using LorleLix.Common.Commands;
using LorleLix.Common.Localization;
using LorleLix.Licensing;
using Rhino;
using Rhino.Commands;

namespace LorleLix.Subcommands.License;

/// <summary>
/// Deviced IDを表示するコマンド
/// </summary>
public class ShowDeviceIdCommand : CommandBase
{
    public override string EnglishName => "JTShowDeviceId";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var deviceId = DeviceIdService.GetDeviceId();

        RhinoApp.WriteLine($"{StringLocalizer.Localize("{DeviceIdDisplay}")}: {deviceId}");

        try
        {
            var clipboard = new Clipboard();
            clipboard.Text = deviceId;
            RhinoApp.WriteLine(StringLocalizer.Localize("{DeviceIdCopied}"));
        }
        catch
        {
            RhinoApp.WriteLine(StringLocalizer.Localize("{DeviceIdCopyFailed}"));
        }

        return Result.Success;
    }
}
