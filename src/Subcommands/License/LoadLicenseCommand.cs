/*
 * Lets the user pick a .lic file, passes its path to the license manager and reports the result on
 * the command line. A cancelled dialog or an empty path returns Cancel without loading anything.
 * Otherwise the command's result follows whether loading succeeded.
 */
using Eto.Forms;
using LorleLix.Common.Commands;
using LorleLix.Common.Localization;
using LorleLix.Licensing;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace LorleLix.Subcommands.License;

/// <summary>
/// ライセンスファイルを読み込むコマンド
/// </summary>
public class LoadLicenseCommand : CommandBase
{
    public override string EnglishName => "JTLoadLicense";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var dialog = new OpenFileDialog();
        dialog.Filters.Add(new FileFilter(StringLocalizer.Localize("{LicenseFileFilter}"), ".lic"));
        dialog.Title = StringLocalizer.Localize("{LicenseSelectFile}");

        if (dialog.ShowDialog(RhinoEtoApp.MainWindow) != DialogResult.Ok)
            return Result.Cancel;

        var filePath = dialog.FileName;
        // This covers a dialog that returns OK without a file name.
        if (string.IsNullOrEmpty(filePath))
            return Result.Cancel;

        var success = LicenseManager.LoadLicenseFromFile(filePath);
        if (success)
            RhinoApp.WriteLine(StringLocalizer.Localize("{LicenseLoadSuccess}"));
        else
            RhinoApp.WriteLine(StringLocalizer.Localize("{LicenseLoadFailed}"));

        return success ? Result.Success : Result.Failure;
    }
}
