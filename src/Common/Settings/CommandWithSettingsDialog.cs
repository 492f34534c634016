/*
 * Base class for Rhino commands driven by a settings dialog. RunCommand checks the license,
 * rejects non-interactive runs, creates the dialog through CreateDialog and hands it to the
 * subclass's RunCommand overload. The dialog field doubles as a running flag, so a second run
 * while it is set returns Nothing. Subclasses call FinishCommand to redraw, close the dialog and
 * clear the field so the command can run again. Diagnostic lines are written only when logging is
 * enabled and the command's English name starts with "JTGem".
 */
using System;
using LorleLix.Common.Commands;
using LorleLix.Common.Diagnostics;
using LorleLix.Common.Localization;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using DialogResult = Eto.Forms.DialogResult;

namespace LorleLix.Common.Settings;

public abstract class CommandWithSettingsDialog<T> : CommandBase
    where T : class, ISettingsDialog
{
    private T settingsDialog;

    protected bool IsRunning => settingsDialog != null;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        WriteGemDiagnostic("command_start");
        if (!CommandLicenseHelper.TryEnsureLicensed())
        {
            return Result.Cancel;
        }
        WriteGemDiagnostic("after_license_check");
        if (mode != RunMode.Interactive)
        {
            RhinoApp.WriteLine(StringLocalizer.Localize("{NonInteractiveUnsupported}"));
            return Result.Failure;
        }

        if (settingsDialog == null)
        {
            WriteGemDiagnostic("before_dialog_create");
            settingsDialog = CreateDialog(RhinoEtoApp.MainWindow);
            WriteGemDiagnostic("after_dialog_create");
        }
        else
        {
            return Result.Nothing;
        }

        return RunCommand(doc, settingsDialog);
    }

    public abstract Result RunCommand(Rhino.RhinoDoc doc, T settingsDialog);
    public abstract T CreateDialog(Window owner);

    protected void FinishCommand()
    {
        RhinoDoc.ActiveDoc?.Views.Redraw();
        CloseDialog(DialogResult.Cancel);
        settingsDialog = null;
    }

    protected void CloseDialog(DialogResult result = DialogResult.Cancel)
    {
        try
        {
            // Any exception from Close is swallowed, so FinishCommand always goes on to clear the
            // field.
            settingsDialog?.Close(result);
        }
        catch
        {
        }
    }

    private void WriteGemDiagnostic(string stage)
    {
        if (!DiagnosticLog.IsEnabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(EnglishName) || !EnglishName.StartsWith("JTGem", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        DiagnosticLog.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [GemDiag:{EnglishName}] {stage}");
    }
}
