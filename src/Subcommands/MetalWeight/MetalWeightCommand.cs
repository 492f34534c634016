/*
 * Totals the volume of the selected closed surfaces and polysurfaces, converts it to cubic
 * centimeters and shows it in a modeless weight dialog. RunCommand picks the objects, sums the
 * volume of each solid brep, scales the sum from model units and passes it to the dialog with
 * SetVolume. It returns Success while the dialog is still open. A Closed handler finishes the work
 * later: it prints the dialog's weight lines only when the dialog closed with OK, and calls
 * FinishCommand on every close.
 */
using System;
using Eto.Forms;
using LorleLix.Common.Commands;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LorleLix.Subcommands.MetalWeight
{
    public class MetalWeightCommand : CommandWithSettings<MetalWeightSettings>
    {
        public override string SettingsDialogTitle => "{MetalWeightDialogTitle}";

        public override string EnglishName => "JTMetalWeight";

        public override SettingsDialog<MetalWeightSettings> CreateDialog(Window owner)
        {
            return new MetalWeightDialog(SettingsDialogTitle)
            {
                Owner = owner
            };
        }

        public override Result RunCommand(RhinoDoc doc, SettingsDialog<MetalWeightSettings> settingsDialog)
        {
            // Any dialog other than MetalWeightDialog ends the command as a failure, since
            // SetVolume and GetWeightLines exist only on that type.
            if (settingsDialog is not MetalWeightDialog dialog)
            {
                FinishCommand();
                return Result.Failure;
            }

            var getObject = new GetObject();
            getObject.SetCommandPrompt(StringLocalizer.Localize("{MetalWeightSelectObjectsPrompt}"));
            getObject.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
            getObject.SubObjectSelect = false;
            getObject.GroupSelect = true;

            var selectionResult = getObject.GetMultiple(1, 0);
            if (selectionResult != GetResult.Object)
            {
                FinishCommand();
                return Result.Cancel;
            }

            var totalVolume = 0.0;
            foreach (var objRef in getObject.Objects())
            {
                var brep = objRef.Brep();
                // Open surfaces and polysurfaces pass the selection filter but enclose no volume,
                // so only closed breps are measured and the others are skipped without a message.
                if (brep is not { IsSolid: true })
                    continue;

                using var volumeMass = VolumeMassProperties.Compute(brep);
                if (volumeMass == null)
                    continue;

                totalVolume += volumeMass.Volume;
            }

            // Also reached when every pick was open or its volume could not be computed, so the
            // sum stayed at zero.
            if (totalVolume <= RhinoMath.ZeroTolerance)
            {
                RhinoApp.WriteLine(StringLocalizer.Localize("{MetalWeightNoValidSolid}"));
                FinishCommand();
                return Result.Failure;
            }

            var unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters);
            // Volume scales with the cube of the length factor: in a millimeter model the factor
            // is 0.1, so 1000 mm³ becomes 1000 × 0.001 = 1 cm³.
            var volumeInCm3 = totalVolume * Math.Pow(unitScale, 3);

            dialog.SetVolume(volumeInCm3);

            // The handler unsubscribes itself on the first close, so it runs once for this show of
            // the dialog.
            EventHandler<EventArgs>? closedHandler = null;
            closedHandler = (_, __) =>
            {
                dialog.Closed -= closedHandler;
                if (dialog.DialogResult == DialogResult.Ok)
                {
                    var weightLines = dialog.GetWeightLines();
                    foreach (var line in weightLines)
                    {
                        RhinoApp.WriteLine(line);
                    }
                }

                FinishCommand();
            };

            dialog.Closed += closedHandler;
            dialog.Show();

            return Result.Success;
        }
    }
}
