/*
 * Runs the JTRingRail command: it opens the settings dialog without blocking and previews a circle
 * while the user edits the radius. The circle is centred at the world origin and lies in the plane
 * perpendicular to the active construction-plane normal. Meanwhile a command-line point prompt
 * loops until the dialog closes. Pressing Enter closes the dialog with Ok, and Escape closes it
 * with Abort. The Closed handler adds the ring to the document only on Ok. The flags dialogClosed
 * and isWaitingForConfirm, and the value commandResult, are shared between the prompt loop and the
 * dialog event handlers.
 */
using System;
using LorleLix.Common.Render;
using LorleLix.Common.Settings;
using LorleLix.Common.Localization;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Eto.Forms;

namespace LorleLix.Subcommands.RingRail
{
    public class RingRailCommand : CommandWithSettingsDialog<RingRailDialog>
    {
        public override string EnglishName => "JTRingRail";

        public override RingRailDialog CreateDialog(Window owner)
        {
            return new RingRailDialog
            {
                Owner = owner
            };
        }

        private Vector3d GetActiveViewNormal(RhinoDoc doc)
        {
            RhinoView activeView = doc?.Views?.ActiveView;
            if (activeView == null)
                return Vector3d.ZAxis;

            // Falls back to the world Z axis when there is no active view or when the
            // construction-plane normal is invalid.
            Vector3d normal = activeView.MainViewport.ConstructionPlane().Normal;
            return normal.IsValid ? normal : Vector3d.ZAxis;
        }

        private Curve CreateRingRail(Vector3d normal, double radius)
        {
            // A radius at or below ZeroTolerance returns null. Callers treat null as no ring: the
            // preview stays empty, or a warning is shown.
            if (radius <= RhinoMath.ZeroTolerance)
                return null;

            // Unitize fails on a zero vector, and world Z is used instead.
            if (!normal.Unitize())
                normal = Vector3d.ZAxis;

            var plane = new Plane(Point3d.Origin, normal);
            var circle = new Circle(plane, radius);
            var nurbs = circle.ToNurbsCurve();

            return nurbs != null && nurbs.IsValid ? nurbs : null;
        }

        private bool TryExecuteGeneration(RhinoDoc doc, RingRailDialog settingsDialog)
        {
            Curve ring = CreateRingRail(GetActiveViewNormal(doc), settingsDialog.RingRadius);
            if (ring == null)
            {
                MessageBox.Show(settingsDialog, StringLocalizer.Localize("{RingRailWarnInputBeforeCreate}"), MessageBoxType.Warning);
                return false;
            }

            doc.Objects.Add(ring);
            return true;
        }

        public override Result RunCommand(RhinoDoc doc, RingRailDialog settingsDialog)
        {
            var preview = new PreviewConduit
            {
                Enabled = true
            };

            bool dialogClosed = false;
            bool isWaitingForConfirm = false;
            Result commandResult = Result.Cancel;

            void HandleRadiusChanged(object sender, double radius)
            {
                Curve ring = CreateRingRail(GetActiveViewNormal(doc), radius);
                preview.Geometries.Clear();
                if (ring != null)
                {
                    preview.Enabled = true;
                    preview.Geometries.Add(ring);
                }

                doc.Views.Redraw();
            }

            void HandleManualInputEntered(object sender, EventArgs __)
            {
                preview.Geometries.Clear();
                doc.Views.Redraw();
            }

            void HandleDialogClosed(object s, EventArgs e)
            {
                dialogClosed = true;
                // When the dialog closes from its own buttons while GetPoint is waiting, an Enter
                // keystroke ends that prompt. The loop then wakes up, sees dialogClosed and exits.
                // When the loop itself closes the dialog, the flag is already false and no
                // keystroke is sent.
                if (isWaitingForConfirm)
                    RhinoApp.SendKeystrokes(string.Empty, true);
                if (settingsDialog.Result == DialogResult.Ok)
                    commandResult = TryExecuteGeneration(doc, settingsDialog) ? Result.Success : Result.Cancel;
                else
                    commandResult = Result.Cancel;
                preview.Geometries.Clear();
                doc.Views.Redraw();
                preview.Enabled = false;
                FinishCommand();
            }

            // The handlers are attached after Show, so only changes made after this point update
            // the preview.
            settingsDialog.Show();
            settingsDialog.RadiusChanged += HandleRadiusChanged;
            settingsDialog.ManualInputModeEntered += HandleManualInputEntered;
            settingsDialog.Closed += HandleDialogClosed;

            // Picking a point returns neither Nothing nor Cancel, so the prompt simply repeats.
            while (IsRunning && !dialogClosed)
            {
                using var gp = new GetPoint();
                gp.SetCommandPrompt(StringLocalizer.Localize("{RingRailSelectAndGenerate}"));
                gp.AcceptNothing(true);
                isWaitingForConfirm = true;
                var rc = gp.Get();
                isWaitingForConfirm = false;

                if (!IsRunning || dialogClosed)
                    break;

                // Enter with no input means confirm. Closing with Ok runs HandleDialogClosed,
                // which generates the ring and sets commandResult.
                if (rc == GetResult.Nothing)
                {
                    settingsDialog.Close(DialogResult.Ok);
                    break;
                }

                if (rc == GetResult.Cancel)
                {
                    settingsDialog.Close(DialogResult.Abort);
                    break;
                }
            }

            // If the command stops running while the dialog is still open, closing it with Abort
            // still runs HandleDialogClosed. That clears and disables the preview and sets
            // commandResult to Cancel.
            if (!dialogClosed)
                settingsDialog.Close(DialogResult.Abort);

            return commandResult;
        }
    }
}
