/*
 * Interactive command: the user picks one or more curves, then a non-modal settings dialog drives
 * a live preview of the rebuilt curves. Each settings change rebuilds every selected curve into
 * the preview conduit. Closing with OK, or by right click, adds the previewed curves to the
 * document in one undo record, optionally deleting the originals. RunCommand returns right after
 * wiring the handlers, so FinishCommand runs later in the Closed handler.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using LorleLix.Common.Commands;
using LorleLix.Common.Render;
using LorleLix.Common.Input;
using LorleLix.Common.Settings;
using Eto.Forms;

namespace LorleLix.Subcommands.ShapeKeepRebuild
{
    public class ShapeKeepRebuildCommand : CommandWithSettings<RebuildSettings>
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed command.
        /// </summary>
        public static ShapeKeepRebuildCommand Instance { get; private set; }
        public override string EnglishName => "JTShapeKeepRebuild";
        public override string SettingsDialogTitle => "{ShapeKeepRebuildSettingsDialogTitle}";

        public ShapeKeepRebuildCommand()
        {
            Instance = this;
        }

        public override Result RunCommand(RhinoDoc doc, SettingsDialog<RebuildSettings> settingsDialog)
        {
            // Select curves (minimum 1 required)
            GetObject getObj = new GetObject
            {
                GeometryFilter = Rhino.DocObjects.ObjectType.Curve
            };

            // At least one curve and no upper limit (0 means unbounded).
            GetResult getRes = getObj.GetMultiple(1, 0);
            if (getRes == GetResult.Cancel)
            {
                FinishCommand();
                return Result.Cancel;
            }
            PreviewConduit conduit = new PreviewConduit { Enabled = true };
            MouseClickReceiver clickReceiver = new MouseClickReceiver(Rhino.UI.MouseButton.Right) { Enabled = true };

            // Show does not block, so the handlers below are attached right away and the remaining
            // work happens in them.
            settingsDialog.Show();


            // Add settings changed event + Initial generation
            settingsDialog.SettingsChanged += (object? sender, RebuildSettings settings) =>
            {
                // The preview is replaced on each change, so the conduit holds the curves for the
                // latest settings, and these same objects are what the Closed handler adds.
                conduit.Geometries.Clear();
                conduit.Geometries.AddRange(RebuildSelectedCurves(getObj, settings));
                doc.Views.Redraw();
            };

            // On dialog closed = bake the final generation with the current settings
            settingsDialog.Closed += (object? sender, EventArgs e) =>
            {
                if (settingsDialog.DialogResult == DialogResult.Ok)
                {
                    // Deletion and additions share one undo record; finally closes the record even
                    // if an add throws.
                    uint undoRecordSerialNumber = doc.BeginUndoRecord(EnglishName);
                    try
                    {
                        // Delete original with settings option
                        if (settingsDialog.Settings.DeleteOriginal)
                        {
                            for (int i = 0; i < getObj.ObjectCount; i++)
                            {
                                Rhino.DocObjects.ObjRef objRef = getObj.Object(i);
                                doc.Objects.Delete(objRef, true); // quiet deletion
                            }
                        }

                        // What is added is the last preview, not a fresh rebuild, so it matches
                        // what the user saw.
                        foreach (GeometryBase geo in conduit.Geometries)
                        {
                            doc.Objects.Add(geo);
                        }
                    }
                    finally
                    {
                        doc.EndUndoRecord(undoRecordSerialNumber);
                    }
                }

                // Preview and right-click handling are switched off on every close, OK or not, so
                // the preview disappears and later right clicks do nothing.
                conduit.Enabled = false;
                clickReceiver.Enabled = false;

                FinishCommand();
            };

            // Close dialog on right click
            clickReceiver.Clicked += (object? sender, Rhino.UI.MouseCallbackEventArgs e) =>
            {
                // A right click counts as confirming, so the preview is baked into the document.
                settingsDialog.Close(DialogResult.Ok);
            };

            return Result.Success;
        }

        private List<Curve> RebuildSelectedCurves(GetObject selection, RebuildSettings settings)
        {
            List<Curve> rebuiltCurves = new();

            for (int i = 0; i < selection.ObjectCount; i++)
            {
                Curve curve = selection.Object(i).Curve();

                // Non-curve objects and curves that can't be rebuilt are skipped, so the preview
                // may hold fewer curves than were selected.
                if (curve == null) continue;

                Curve rebuiltCurve = CurveRebuilder.RebuildCurve(curve, settings);
                if (rebuiltCurve == null) continue;

                rebuiltCurves.Add(rebuiltCurve);
            }

            return rebuiltCurves;
        }
    }
}
