/*
 * Shared flow for commands that place one gem, with the derived class providing the generator. The
 * settings dialog opens non-modally with the generator's default sizes. The command then loops on
 * picking a centre point on the construction plane, and each pick moves a preview gem there. Enter
 * after a point, or closing the dialog with OK once a point exists, adds the final geometry in one
 * undo record. Everything else cancels. Local variables captured by the nested functions and event
 * handlers carry the shared state. When the dialog closes during a pick, the Closed handler sends
 * a keystroke so the pending pick returns.
 */
using System;
using Eto.Forms;
using LorleLix.Common.Commands;
using LorleLix.Common.Diagnostics;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using LorleLix.Common.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LorleLix.Subcommands.GemCreator.Base;

public abstract class GemCommandBase : CommandWithSettings<GemSettings>
{
    public override string SettingsDialogTitle => "{CreateGem}";

    /// <summary>
    /// This generator supplies the default sizes, the unit gem, the transform and the geometry
    /// added at the end.
    /// </summary>
    public abstract IGemGenerator GemGenerator { get; }

    public override Result RunCommand(RhinoDoc doc, SettingsDialog<GemSettings> settingsDialog)
    {
        // The centre stays Unset until the first pick, and hasPlacementPoint guards every use of
        // it.
        var currentCenter = Point3d.Unset;
        var currentNormal = Vector3d.ZAxis;
        var hasPlacementPoint = false;
        WriteGemDiagnostic("before_conduit_init");
        var previewConduit = new GemPreviewConduit
        {
            Enabled = true
        };
        WriteGemDiagnostic("after_conduit_init");
        var isFirstPickAttempt = true;

        // UpdatePreview transforms this gem in place, hands it to the conduit, and then generates
        // a fresh untransformed one. Without that, transforms would pile up on the same mesh.
        var cachedGem = GemGenerator.GenerateGem();
        var dialogClosed = false;
        var dialogAccepted = false;
        // This is set only while GetPoint.Get is blocking, so the Closed handler knows whether a
        // pick must be interrupted.
        var isWaitingForPoint = false;

        void UpdatePreview()
        {
            if (!hasPlacementPoint)
                return;
            var transform = GemGenerator.CreateTransform(new Vector3d(currentCenter), currentNormal,
                settingsDialog.Settings.Length, settingsDialog.Settings.Width, settingsDialog.Settings.Depth);
            previewConduit.Gem = cachedGem;
            previewConduit.Gem.Mesh.Transform(transform);
            previewConduit.Gem.Girdle?.Transform(transform);
            cachedGem = GemGenerator.GenerateGem();
            doc.Views.Redraw();
        }

        void DoFirstPreviewBuild()
        {
            // The queued call can run after the dialog was closed or the command ended, so the
            // state is checked again at run time.
            if (!IsRunning || dialogClosed || !previewConduit.Enabled)
                return;
            WriteGemDiagnostic("before_preview_first_build");
            UpdatePreview();
            WriteGemDiagnostic("after_preview_first_build");
        }

        void RequestFirstPreviewBuild()
        {
            WriteGemDiagnostic("before_preview_request");
            var app = Eto.Forms.Application.Instance;
            // AsyncInvoke queues the build onto the UI loop instead of running it inside Show.
            // Without an Eto application it runs directly.
            if (app != null) app.AsyncInvoke(DoFirstPreviewBuild);
            else DoFirstPreviewBuild();
            WriteGemDiagnostic("after_preview_request");
        }

        void OnSettingsChanged(object _s, GemSettings _e) => UpdatePreview();
        
        var defaultSettings = new GemSettings
        {
            Depth = GemGenerator.DefaultDepth,
            Length = GemGenerator.DefaultLength,
            Width = GemGenerator.DefaultWidth
        };
        // The same object serves as the dialog's reset value and its starting values.
        settingsDialog.SetDefaultValue(defaultSettings);
        settingsDialog.SetSettings(defaultSettings);
        // The delegate is kept in a variable so the Closed handler can remove this exact
        // subscription.
        EventHandler<GemSettings> settingsChangedHandler = OnSettingsChanged;
        settingsDialog.SettingsChanged += settingsChangedHandler;
        settingsDialog.Closed += (_, _) =>
        {
            dialogClosed = true;
            dialogAccepted = settingsDialog.DialogResult == DialogResult.Ok;
            settingsDialog.SettingsChanged -= settingsChangedHandler;
            if (isWaitingForPoint)
                RhinoApp.SendKeystrokes(string.Empty, true);
        };
        WriteGemDiagnostic("before_dialog_show");
        settingsDialog.Show();
        WriteGemDiagnostic("after_dialog_show");
        RequestFirstPreviewBuild();
        var result = PickPointLoop();

        if (result == Rhino.Commands.Result.Success)
        {
            // The final transform is rebuilt from the current settings rather than taken from the
            // preview gem.
            var transform = GemGenerator.CreateTransform(new Vector3d(currentCenter), currentNormal,
                settingsDialog.Settings.Length, settingsDialog.Settings.Width, settingsDialog.Settings.Depth);
            var undoRecordId = doc.BeginUndoRecord("Creating gem");
            doc.AddGeometry(GemGenerator, transform, settingsDialog.Settings.BlockMode);
            doc.EndUndoRecord(undoRecordId);
            CloseDialog(DialogResult.Ok);
        }
        else
        {
            CloseDialog(DialogResult.Cancel);
        }

        if (previewConduit != null)
            previewConduit.Enabled = false;
        doc.Views.Redraw();
        FinishCommand();

        return result;

        void WriteGemDiagnostic(string stage)
        {
            if (!DiagnosticLog.IsEnabled)
                return;
            // A millisecond timestamp and the command name prefix each stage marker.
            DiagnosticLog.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [GemDiag:{EnglishName}] {stage}");
        }

        Rhino.Commands.Result PickPointLoop()
        {
            // Keep picking point until dialog is closed
            while (IsRunning && !dialogClosed)
            {
                using var getCenterPoint = new GetPoint();
                getCenterPoint.SetCommandPrompt(StringLocalizer.Localize("{PickCenterPointForNewGem}"));
                getCenterPoint.ConstrainToConstructionPlane(true);
                // Enter is accepted only after a point exists, and only then can it finish the
                // command as Success.
                getCenterPoint.AcceptNothing(hasPlacementPoint);
                if (isFirstPickAttempt)
                    WriteGemDiagnostic("before_pick_point");
                isWaitingForPoint = true;
                var res = getCenterPoint.Get();
                isWaitingForPoint = false;
                if (isFirstPickAttempt)
                {
                    WriteGemDiagnostic("after_pick_point");
                    isFirstPickAttempt = false;
                }

                // The dialog can close or the command end while Get is waiting, so this check
                // comes before the result is used.
                if (!IsRunning || dialogClosed)
                    break;
                if (res == GetResult.Point)
                {
                    currentCenter = getCenterPoint.Point();
                    // The normal comes from the construction plane of the view the point was
                    // picked in, matching the plane the point was constrained to.
                    currentNormal = getCenterPoint.View().ActiveViewport.ConstructionPlane().Normal;
                    hasPlacementPoint = true;
                    UpdatePreview();
                }
                else if (res == GetResult.Nothing && hasPlacementPoint)
                {
                    // User pressed Enter/Space - finish command
                    return Rhino.Commands.Result.Success;
                }
                else
                {
                    // Any other input ends the command with the getter's result
                    return getCenterPoint.CommandResult();
                }
            }

            // If dialog was closed, check if we should finish
            if (dialogClosed)
            {
                // Closing with OK before any point was picked still cancels, since there is no
                // position to place the gem.
                if (dialogAccepted && hasPlacementPoint)
                    return Rhino.Commands.Result.Success;
                return Rhino.Commands.Result.Cancel;
            }

            // This is reached when IsRunning turned false.
            return Rhino.Commands.Result.Cancel;
        }
    }
}
