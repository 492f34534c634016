/*
 * Places prong solids on a chosen surface or polysurface, with a modeless settings dialog and a
 * hand-written point-picking loop that runs until the dialog closes or the command stops. If the
 * first selection is itself a prong, the command switches to moving it: it goes back to the
 * prong's stored source surface, or asks for one when none can be found. The local functions share
 * one set of state: the current point, the current settings, a cached normal and the ids of prongs
 * being carried. The preview holds a template prong built at the origin along +Z and moved by a
 * transform. Each click adds a real prong with that same transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using LorleLix.Common.Analysis;
using LorleLix.Common.Commands;
using LorleLix.Common.Localization;
using LorleLix.Common.Render;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.Cutter;

namespace LorleLix.Subcommands.Prong
{
    /// <summary>
    /// Runs the prong placement against the ProngSettings dialog that RunCommand receives.
    /// </summary>
    public class ProngCommand : CommandWithSettings<ProngSettings>
    {
        public override string SettingsDialogTitle => "{ProngSettingsDialogTitle}";

        public override string EnglishName => "JTProng";

        // Commands in Rhino 8 with embedded UI are run modelessly (with RunCommand) sometimes,
        // so we need to write our own runloop.
        public override Result RunCommand(RhinoDoc doc, SettingsDialog<ProngSettings> settingsDialog)
        {
            // Prompt the user to select a surface on which to create the prong...
            GetObject surfaceGet = new GetObject();
            surfaceGet.SetCommandPrompt(StringLocalizer.Localize("{SelectSurface}"));
            surfaceGet.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
            surfaceGet.SubObjectSelect = false;
            surfaceGet.GroupSelect = false;
            surfaceGet.DeselectAllBeforePostSelect = false;
            surfaceGet.EnablePreSelect(true, true);
            // A failed or empty pick that still reports Success is returned as Cancel.
            // FinishCommand runs on this early exit because the cleanup set up later does not
            // exist yet.
            if (surfaceGet.Get() != GetResult.Object || surfaceGet.ObjectCount == 0)
            {
                Result result = surfaceGet.CommandResult();
                if (result == Result.Success)
                    result = Result.Cancel;

                this.FinishCommand();
                return result;
            }
            ObjRef surfaceObjRef = surfaceGet.Object(0);

            // If a prong is selected, treat it as the prong to move and place it again
            // on the surface it was originally created on...
            List<Guid> movingProngIds = new List<Guid>();
            ObjectAttributes movingProngAttributes = null;
            RhinoObject surfaceObj = surfaceObjRef.Object();
            // Prongs are recognised only by the two user strings that FinalizeProng writes onto
            // every prong it adds.
            if (surfaceObj != null && surfaceObj.Attributes.GetUserString("LorleLix.Command") == "JTProng" && surfaceObj.Attributes.GetUserString("LorleLix.ObjectType") == "Prong")
            {
                movingProngIds.Add(surfaceObj.Id);
                // The duplicated attributes are reused for the replacement prong, so it keeps the
                // moved prong's attributes; FinalizeProng then overwrites only the name and user
                // strings.
                movingProngAttributes = surfaceObj.Attributes.Duplicate();
                // Written by FinalizeProng as the id of the surface the prong was placed on.
                string sourceObjectId = surfaceObj.Attributes.GetUserString("LorleLix.SourceObjectId");
                bool resolvedOriginalSurface = false;
                // A missing id, an unparsable id, or a surface that no longer exists all leave
                // resolvedOriginalSurface false, which falls through to a manual pick.
                if (!string.IsNullOrEmpty(sourceObjectId) && Guid.TryParse(sourceObjectId, out Guid originalSurfaceId))
                {
                    RhinoObject originalSurfaceObj = doc.Objects.FindId(originalSurfaceId);
                    if (originalSurfaceObj != null)
                    {
                        surfaceObjRef = new ObjRef(originalSurfaceObj);
                        resolvedOriginalSurface = true;
                    }
                }

                // Backwards compatibility: old prongs didn't store a source surface ID,
                // so ask the user to select the target surface manually.
                if (!resolvedOriginalSurface)
                {
                    GetObject replacementSurfaceGet = new GetObject();
                    replacementSurfaceGet.SetCommandPrompt(StringLocalizer.Localize("{SelectSurface}"));
                    replacementSurfaceGet.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
                    replacementSurfaceGet.SubObjectSelect = false;
                    replacementSurfaceGet.GroupSelect = false;
                    replacementSurfaceGet.DeselectAllBeforePostSelect = false;
                    replacementSurfaceGet.EnablePreSelect(true, true);
                    if (replacementSurfaceGet.Get() != GetResult.Object || replacementSurfaceGet.ObjectCount == 0)
                    {
                        Result result = replacementSurfaceGet.CommandResult();
                        if (result == Result.Success)
                            result = Result.Cancel;

                        this.FinishCommand();
                        return result;
                    }
                    surfaceObjRef = replacementSurfaceGet.Object(0);
                }
            }

            // Built from the final surface reference, after any switch to the original surface;
            // OnSettingsDialogClosed disposes it.
            OsnapConstraintContext osnapContext = OsnapConstraintContext.Create(surfaceObjRef);

            Result commandResult = Result.Success;

            // This runs before the deselect handlers are attached below, so clearing the selection
            // here does not close the dialog.
            doc.Objects.UnselectAll();

            // Create objects that we're going to use throughout the command's lifetime...
            IPointProvider pointProvider = PointProviders.CreateProvider(surfaceObjRef);
            PreviewConduit previewConduit = new PreviewConduit() { Enabled = true };
            // Shared by all local functions below; SettingsChangedDelegate replaces it whenever
            // the dialog edits settings.
            ProngSettings currentSettings = new ProngSettings();
            Point3d currentPoint = Point3d.Unset;
            bool dialogActive = false;
            // Guards FinishAndCleanup so FinishCommand runs at most once, even when both the
            // dialog-closed handler and the loop finish.
            bool isFinishing = false;
            // True only while gp.Get() is waiting; the closed handler uses it to decide whether to
            // wake the picker.
            bool pickerIsBlocking = false;
            // Last point seen by DynamicDraw, used to skip repeated work when the mouse has not
            // really moved.
            Point3d lastDynamicPoint = Point3d.Unset;
            // lastNormalPoint and lastNormal together cache the surface normal for one point;
            // GetCurrentNormal fills them and a settings change clears them.
            Point3d lastNormalPoint = Point3d.Unset;
            Vector3d lastNormal = Vector3d.Unset;

            void FinishAndCleanup()
            {
                if (isFinishing) return;
                isFinishing = true;
                this.FinishCommand();
            }

            void RebuildPreviewGeometry(ProngSettings settings)
            {
                previewConduit.Geometries.Clear();
                // The template always sits at the origin pointing along +Z. Its position on the
                // surface comes only from previewConduit.Transform.
                previewConduit.Geometries.Add(MeshGenerator.CreateProng(Point3d.Origin, Vector3d.ZAxis, settings));
            }

            Vector3d GetCurrentNormal()
            {
                if (currentPoint == Point3d.Unset) return Vector3d.Unset;
                // The cached normal is reused when the point has moved no more than 1e-5 units,
                // since the squared tolerance 1e-10 equals (1e-5)².
                if (lastNormalPoint.IsValid && lastNormal.IsValid && lastNormalPoint.DistanceToSquared(currentPoint) <= 1e-10) return lastNormal;

                Vector3d normal = pointProvider.NormalAt(currentPoint);
                // FlipProng reverses the normal. The cache stores the flipped value, so it must be
                // cleared when FlipProng changes.
                if (currentSettings.FlipProng) normal *= -1;

                lastNormalPoint = currentPoint;
                lastNormal = normal;
                return normal;
            }

            void UpdateTransform(bool redraw = true)
            {
                if (currentPoint == Point3d.Unset) return;
                Vector3d normal = GetCurrentNormal();
                if (!normal.IsValid) return;

                // The rotation is applied first and the translation second. Example: for point
                // (10,0,0) and normal (1,0,0), the template axis +Z is turned to +X about the
                // origin, then its base moves to (10,0,0).
                previewConduit.Transform = Transform.Translation(new Vector3d(currentPoint))
                    * Transform.Rotation(Vector3d.ZAxis, normal, Point3d.Origin);

                // The picker paths pass false. A settings change passes true because nothing else
                // would repaint the view.
                if (redraw) doc.Views.Redraw();
            }

            // Scans every visible prong and finds the one closest to the point, breaking ties by
            // distance to the bounding-box centre. It returns every prong whose distance matches
            // that best one within tolerance, so overlapping copies are grabbed together.
            List<RhinoObject> GetProngObjectsAt(Point3d point, out RhinoObject nearest)
            {
                nearest = null;
                var matches = new List<RhinoObject>();
                var candidates = new List<(RhinoObject obj, double dist2, double centerDist2)>();
                double bestDist2 = double.MaxValue;
                double bestCenterDist2 = double.MaxValue;
                // The model tolerance has a floor of 1e-6. Squaring it gives the allowed gap
                // between squared distances: a tolerance of 0.01 allows a difference of 1e-4.
                double docTol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
                double distTol = docTol * docTol;

                foreach (RhinoObject obj in doc.Objects)
                {
                    if (obj.IsHidden) continue;
                    if (obj.Attributes.GetUserString("LorleLix.Command") != "JTProng") continue;
                    if (obj.Attributes.GetUserString("LorleLix.ObjectType") != "Prong") continue;

                    BoundingBox bbox = obj.Geometry?.GetBoundingBox(true) ?? default(BoundingBox);
                    if (!bbox.IsValid) continue;

                    BoundingBox bboxTest = bbox;
                    // The point must lie within 0.1 units of a prong's bounding box; any prong
                    // farther away is skipped.
                    bboxTest.Inflate(0.1);
                    if (!bboxTest.Contains(point)) continue;

                    // A point inside the box gets distance 0 here. For a Brep, an exact closest
                    // point found within 0.1 replaces it; if none is found, the box distance is
                    // kept.
                    double dist2 = bbox.ClosestPoint(point).DistanceToSquared(point);
                    if (obj.Geometry is Brep brep &&
                        brep.ClosestPoint(point, out Point3d exactPoint, out _, out _, out _, 0.1, out _))
                    {
                        dist2 = exactPoint.DistanceToSquared(point);
                    }

                    double centerDist2 = bbox.Center.DistanceToSquared(point);
                    candidates.Add((obj, dist2, centerDist2));

                    // A prong wins by being strictly closer, or by being equally close (within
                    // 1e-12) with its box centre nearer the point.
                    if (dist2 < bestDist2 || (Math.Abs(dist2 - bestDist2) <= 1e-12 && centerDist2 < bestCenterDist2))
                    {
                        bestDist2 = dist2;
                        bestCenterDist2 = centerDist2;
                        nearest = obj;
                    }
                }

                // The best distance is only known after the full scan, so matching needs this
                // second pass over the collected candidates.
                for (int i = 0; i < candidates.Count; i++)
                {
                    (RhinoObject obj, double dist2, double _) = candidates[i];
                    if (Math.Abs(dist2 - bestDist2) <= distTol)
                        matches.Add(obj);
                }

                return matches;
            }

            // Shows the carried prongs again and forgets them and their attributes, so the next
            // click places a new prong instead of replacing them.
            void RestoreMovingProng()
            {
                if (movingProngIds.Count == 0) return;
                foreach (Guid movingProngId in movingProngIds)
                {
                    // The carried prongs were only hidden, so they are shown again where they were.
                    doc.Objects.Show(movingProngId, true);
                }
                movingProngIds.Clear();
                movingProngAttributes = null;
            }

            void FinalizeProng()
            {
                if (currentPoint == Point3d.Unset) return;

                Brep prong = MeshGenerator.CreateProng(Point3d.Origin, Vector3d.ZAxis, currentSettings);
                // The same transform as the preview is used, so the solid lands exactly where the
                // preview was drawn.
                prong.Transform(previewConduit.Transform);

                // Uses the carried prong's attributes when moving, otherwise the document
                // defaults. The user strings are always rewritten so this prong can later be
                // recognised and picked up, and returned to the same surface.
                ObjectAttributes attrs = movingProngAttributes?.Duplicate() ?? doc.CreateDefaultAttributes();
                attrs.Name = "JTProng";
                attrs.SetUserString("LorleLix.Command", "JTProng");
                attrs.SetUserString("LorleLix.ObjectType", "Prong");
                attrs.SetUserString("LorleLix.SourceObjectId", surfaceObjRef.ObjectId.ToString());

                // Adding the new prong and deleting the old one share a single undo record, so one
                // undo restores the prong to where it was. The old one is shown again before the
                // record begins, so it comes back visible.
                foreach (Guid movingProngId in movingProngIds)
                    doc.Objects.Show(movingProngId, true);
                uint undoRecord = doc.BeginUndoRecord("Create prong");
                Guid addedProngId = doc.Objects.Add(prong, attrs);
                // The old prongs are deleted only when the add succeeded. Otherwise they stay
                // visible and stay in the carried list.
                if (addedProngId != Guid.Empty && movingProngIds.Count > 0)
                {
                    foreach (Guid movingProngId in movingProngIds)
                    {
                        doc.Objects.Delete(movingProngId, true);
                    }
                    movingProngIds.Clear();
                    movingProngAttributes = null;
                }
                doc.EndUndoRecord(undoRecord);

                doc.Views.Redraw();
            }

            void DeselectObjectsHandler(object sender, RhinoObjectSelectionEventArgs e)
            {
                // While the dialog is open, any deselection in the document asks the command to
                // close the dialog. Once the dialog is gone, deselections are ignored.
                if (!dialogActive) return;
                this.CloseDialog();
            }

            void DeselectAllObjectsHandler(object sender, RhinoDeselectAllObjectsEventArgs e)
            {
                if (!dialogActive) return;
                this.CloseDialog();
            }

            void SettingsChangedDelegate(object sender, ProngSettings e)
            {
                currentSettings = e;
                RebuildPreviewGeometry(e);
                // The normal cache is cleared because FlipProng may have changed, and the cached
                // normal already includes the old flip.
                lastNormalPoint = Point3d.Unset;
                lastNormal = Vector3d.Unset;
                if (currentPoint != Point3d.Unset)
                {
                    // With a known point, the preview is moved and redrawn. Without one, only a
                    // redraw shows the rebuilt template.
                    UpdateTransform();
                }
                else
                {
                    doc.Views.Redraw();
                }
            }

            // A new picker is made on each pass of the loop. Its DynamicDraw keeps currentPoint
            // and the preview following the cursor without forcing redraws.
            GetPoint CreatePicker()
            {
                GetPoint gp = new GetPoint();
                gp.SetCommandPrompt(StringLocalizer.Localize("{SelectPoint}"));
                // A click comes back as GetResult.Point. Accepting "nothing" lets a bare Enter
                // come back as GetResult.Nothing with an invalid point, which the loop refuses.
                gp.AcceptNothing(true);
                osnapContext.ApplyTo(gp, surfaceObjRef);
                gp.DynamicDraw += (sender, e) =>
                {
                    if (!e.CurrentPoint.IsValid) return;
                    // Cursor moves of 1e-5 units or less are ignored, so the normal is not looked
                    // up again.
                    if (lastDynamicPoint.IsValid && lastDynamicPoint.DistanceToSquared(e.CurrentPoint) <= 1e-10) return;
                    currentPoint = e.CurrentPoint;
                    lastDynamicPoint = currentPoint;
                    UpdateTransform(false);
                };
                return gp;
            }

            // Show the settings dialog...
            void OnSettingsDialogClosed(object s, EventArgs e)
            {
                // Unhooks the document handlers, hides the preview, disposes the osnap context,
                // puts any carried prong back and finishes the command.
                dialogActive = false;
                previewConduit.Enabled = false;
                RhinoDoc.DeselectObjects -= DeselectObjectsHandler;
                RhinoDoc.DeselectAllObjects -= DeselectAllObjectsHandler;
                osnapContext.Dispose();
                // Closing the dialog while carrying a prong shows it again where it was.
                RestoreMovingProng();
                doc.Views.Redraw();
                FinishAndCleanup();
                // If gp.Get() is still waiting, an empty string sent with Enter ends it. The loop
                // then sees dialogActive false and exits.
                if (pickerIsBlocking) RhinoApp.SendKeystrokes("", true);
            }

            // Attached only after UnselectAll above, so that call does not immediately close the
            // dialog.
            RhinoDoc.DeselectObjects += DeselectObjectsHandler;
            RhinoDoc.DeselectAllObjects += DeselectAllObjectsHandler;
            settingsDialog.SettingsChanged += SettingsChangedDelegate;
            settingsDialog.Closed += OnSettingsDialogClosed;
            settingsDialog.Show();

            // Only a dialog with no saved position is placed, 24 units right of and below the main
            // window's corner.
            if (!settingsDialog.HasRestoredState)
            {
                var win = RhinoEtoApp.MainWindow;
                settingsDialog.Location = new Eto.Drawing.Point(win.Location.X + 24, win.Location.Y + 24);
            }

            // Set after Show so the loop condition holds on entry. The closed handler clears it to
            // stop the loop.
            dialogActive = true;

            // Main runloop...
            // Here we manually run a modeless loop to be nice to the command system.
            while (dialogActive && IsRunning) // Exit when the dialog closes or when the command is asked to end.
            {
                // Show picker to get a point...
                using (var gp = CreatePicker())
                {
                    // GetPoint.Get() will block... we need to track that in a bool or else
                    // trying to interact with the settings dialog will crash Rhino.
                    pickerIsBlocking = true;
                    var rc = gp.Get();
                    pickerIsBlocking = false;

                    // The dialog may have closed or the command may have ended while Get was
                    // blocking. In that case the result is ignored.
                    if (!dialogActive || !IsRunning)
                        break;

                    if (rc == GetResult.Point || rc == GetResult.Nothing)
                    {
                        if (!gp.Point().IsValid)
                        {
                            // User just pressed Enter, which we don't accept.
                            continue;
                        }

                        currentPoint = gp.Point();

                        // First click grabs an existing prong for moving; next click falls through to placement.
                        if (movingProngIds.Count == 0)
                        {
                            List<RhinoObject> picked = GetProngObjectsAt(currentPoint, out RhinoObject nearestProng);
                            if (picked.Count > 0)
                            {
                                // The nearest prong's attributes are the ones the replacement will
                                // reuse.
                                movingProngAttributes = nearestProng?.Attributes.Duplicate();
                                foreach (RhinoObject pickedObj in picked)
                                {
                                    movingProngIds.Add(pickedObj.Id);
                                    doc.Objects.Hide(pickedObj.Id, true);
                                }
                                // currentPoint is cleared so the preview does not stay at the pick
                                // location. lastDynamicPoint is cleared so the next cursor move is
                                // not skipped as a repeat.
                                currentPoint = Point3d.Unset;
                                lastDynamicPoint = Point3d.Unset;
                                doc.Views.Redraw();
                                continue;
                            }
                        }

                        // The click point can differ from the last dynamic point, for example
                        // after an osnap, so the transform is rebuilt from the click before
                        // placing.
                        UpdateTransform(false);

                        // Create the prong with an undo record...
                        FinalizeProng();

                        continue;
                    }
                    else if (rc == GetResult.Cancel)
                    {
                        // Cancel puts back any carried prong and ends. The loop then falls through
                        // to return Success.
                        RestoreMovingProng();
                        FinishAndCleanup();
                        break;
                    }
                    else if (rc == GetResult.ExitRhino)
                    {
                        RestoreMovingProng();
                        FinishAndCleanup();
                        break;
                    }
                    else
                    {
                        // Something failed... stop the command.
                        commandResult = gp.CommandResult();
                        if (commandResult != Result.Success)
                        {
                            RestoreMovingProng();
                            FinishAndCleanup();
                            return commandResult;
                        }
                    }
                }
            }

            return Result.Success;
        }
    }
}
