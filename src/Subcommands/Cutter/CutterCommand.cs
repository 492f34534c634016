/*
 * Lets the user pick gem meshes or block instances and builds a cutter solid for each gem, with a
 * live preview. Each selected object becomes a mesh: an instance uses a transformed copy of the
 * first mesh in its definition. Each mesh is then analysed into gem data, and objects that fail
 * either step are only counted and reported. The non-modal settings dialog drives the rest: every
 * settings change rebuilds all cutters into the preview conduit, and a right click closes the
 * dialog with OK. On close, an OK result adds the previewed breps to the document, so the work
 * continues after RunCommand has already returned Success.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using LorleLix.Common.Analysis;
using LorleLix.Common.Commands;
using LorleLix.Common.Input;
using LorleLix.Common.Localization;
using LorleLix.Common.Render;
using LorleLix.Common.Settings;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;

namespace LorleLix.Subcommands.Cutter;

public class CutterCommand : CommandWithSettings<CutterSettings>
{
    public override string SettingsDialogTitle => "{CutterSettingsDialogTitle}";

    public override string EnglishName => "JTCutter";

    public override Result RunCommand(RhinoDoc doc, SettingsDialog<CutterSettings> settingsDialog)
    {
        var getGems = new GetObject();
        getGems.SetCommandPrompt(
            StringLocalizer.Localize("{SelectGemsToCeateCutteFor}")
        );
        // Instance references pass this filter but have no mesh of their own, so the loop below
        // reads geometry from their block definition.
        getGems.GeometryFilter = ObjectType.Mesh | ObjectType.InstanceReference;
        getGems.SubObjectSelect = false;
        getGems.GroupSelect = false;
        getGems.DeselectAllBeforePostSelect = false;
        getGems.EnablePreSelect(true, true);
        // Enter with nothing selected is not a Cancel result, so the ObjectCount check below is
        // what catches it.
        getGems.AcceptNothing(true);

        // A minimum of 1 and a maximum of 0 lets the user pick any number of objects, with no
        // upper limit.
        if (getGems.GetMultiple(1, 0) == GetResult.Cancel)
        {
            FinishCommand();
            return Result.Cancel;
        }

        if (getGems.ObjectCount == 0)
        {
            FinishCommand();
            return Result.Cancel;
        }

        var meshes = new List<Mesh>();
        var skipCount = 0;
        for (var i = 0; i < getGems.ObjectCount; i++)
        {
            try
            {
                var objRef = getGems.Object(i);
                // This is null for an instance reference, which then takes the fallback path
                // below.
                var mesh = objRef.Mesh();

                if (mesh == null)
                {
                    var instance = objRef.Object() as InstanceObject;
                    if (instance != null)
                    {
                        // Only the first mesh in the definition is used and non-mesh members are
                        // passed over. The copy keeps Transform from moving the shared definition
                        // geometry.
                        foreach (var obj in instance.InstanceDefinition.GetObjects())
                        {
                            if (obj.Geometry is not Mesh instanceMesh)
                                continue;

                            var transformed = (Mesh)instanceMesh.Duplicate();
                            transformed.Transform(instance.InstanceXform);
                            mesh = transformed;
                            break;
                        }
                    }
                }

                if (mesh != null)
                {
                    meshes.Add(mesh);
                }
                else
                {
                    // An instance with no mesh in its definition lands here as well.
                    skipCount++;
                }
            }
            catch
            {
                // Any exception while reading one object only counts that object as skipped, and
                // the loop goes on.
                skipCount++;
            }
        }

        // Analyze every mesh independently and isolate per-gem failures: one broken or
        // unsupported mesh must not abort the whole command with an exception.
        var gems = meshes
            .Select(mesh =>
            {
                try
                {
                    return GemAnalyzer.InferGemFromMesh(mesh);
                }
                catch
                {
                    // The lambda adds to the same counter as the loop above. The ToList call runs
                    // it before the message below, so the count printed there is complete.
                    skipCount++;
                    return null;
                }
            })
            .Where(gem => gem != null)
            .Cast<GemInfo>()
            .ToList();

        if (skipCount > 0)
            RhinoApp.WriteLine($"JTCutter: skipped {skipCount} unsupported or invalid object(s).");

        // Failure is returned when no object could be analysed, so the dialog never opens.
        if (gems.Count == 0)
        {
            FinishCommand();
            return Result.Failure;
        }

        var preview = new PreviewConduit
        {
            Enabled = true
        };

        // Clears and regenerates every cutter from the current settings. The preview list is also
        // the exact set added to the document on OK, so it must always reflect the latest
        // settings.
        void RebuildCutters()
        {
            preview.Geometries.Clear();
            var cutterFailureCount = 0;
            foreach (var gem in gems)
            {
                try
                {
                    var brep = MeshGenerator.CreateCutter(gem, settingsDialog.Settings);
                    if (brep != null)
                        preview.Geometries.Add(brep);
                    else
                        cutterFailureCount++;
                }
                catch
                {
                    cutterFailureCount++;
                }
            }

            // One gem's failure must not abort regeneration for the rest.
            if (cutterFailureCount > 0)
                RhinoApp.WriteLine($"JTCutter: skipped {cutterFailureCount} cutter(s) that could not be generated.");

            doc.Views.Redraw();
        }

        // A right click in a viewport confirms, as the handler near the end shows.
        var clickReceiver = new MouseClickReceiver(MouseButton.Right)
        {
            Enabled = true
        };

        settingsDialog.Show();

        settingsDialog.SettingsChanged += (_, _) => RebuildCutters();

        // The first build is started explicitly because SettingsChanged only fires on later edits.
        RebuildCutters();

        // Preview and click capture are switched off first so they stop acting once the dialog is
        // gone. Both OK and Cancel end the command here.
        settingsDialog.Closed += (_, _) =>
        {
            preview.Enabled = false;
            clickReceiver.Enabled = false;

            if (settingsDialog.DialogResult == DialogResult.Ok)
            {
                // One undo record spans all added cutters, so a single undo removes them together.
                var recordId = doc.BeginUndoRecord("JTCutter");
                foreach (var geometry in preview.Geometries)
                {
                    doc.Objects.AddBrep(geometry as Brep);
                }

                doc.EndUndoRecord(recordId);
            }

            doc.Views.Redraw();
            FinishCommand();
        };

        // This closes with OK, which runs the Closed handler above and commits the preview.
        clickReceiver.Clicked += (_, _) => settingsDialog.Close(DialogResult.Ok);

        // The dialog is non-modal, so this returns at once. FinishCommand runs later from the
        // Closed handler.
        return Result.Success;
    }
}
