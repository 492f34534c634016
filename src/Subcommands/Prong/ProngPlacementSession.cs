/*
 * Runs one placement session as an object rather than as local functions. The constructor builds
 * the osnap context, the point provider, the preview and a template prong from the dialog's
 * settings. Run hooks the dialog and document events, shows the dialog and loops on point picks,
 * adding one new prong per click, each with its own undo record. FinishAndCleanup releases
 * everything once, calls the onFinished callback and wakes a blocked picker. Unlike the command's
 * own loop, this session never picks up existing prongs and sets no attributes on what it adds.
 */
using System;

using Eto.Forms;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using LorleLix.Common.Analysis;
using LorleLix.Common.Localization;
using LorleLix.Common.Render;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.Cutter;

namespace LorleLix.Subcommands.Prong
{
    internal class ProngPlacementSession
    {
        private readonly RhinoDoc doc;
        private readonly SettingsDialog<ProngSettings> settingsDialog;
        private readonly ObjRef surfaceObjRef;
        /// <summary>
        /// Checked before and after each blocking pick; returning false stops the loop.
        /// </summary>
        private readonly Func<bool> isCommandRunning;
        private readonly Action onFinished;
        /// <summary>
        /// Invoked when a deselection happens while the dialog is open; if it is null, deselections
        /// are ignored.
        /// </summary>
        private readonly Action requestCloseDialog;
        private readonly OsnapConstraintContext osnapContext;
        private readonly IPointProvider pointProvider;
        private readonly PreviewConduit previewConduit;

        private ProngSettings currentSettings;
        /// <summary>
        /// The session owns this template. It is disposed whenever settings rebuild it and again at
        /// cleanup.
        /// </summary>
        private Brep prongTemplate;
        private Point3d currentPoint = Point3d.Unset;
        private bool dialogActive;
        private bool isFinishing;
        private bool pickerIsBlocking;
        private Point3d lastDynamicPoint = Point3d.Unset;
        private Point3d lastNormalPoint = Point3d.Unset;
        private Vector3d lastNormal = Vector3d.Unset;
        /// <summary>
        /// Squared distance for 1e-5 units, used both to skip repeated cursor moves and to reuse
        /// the cached normal.
        /// </summary>
        private const double PointUpdateToleranceSquared = 1e-10;

        public ProngPlacementSession(
            RhinoDoc doc,
            SettingsDialog<ProngSettings> settingsDialog,
            ObjRef surfaceObjRef,
            Func<bool> isCommandRunning,
            Action onFinished,
            Action requestCloseDialog)
        {
            this.doc = doc;
            this.settingsDialog = settingsDialog;
            this.surfaceObjRef = surfaceObjRef;
            this.isCommandRunning = isCommandRunning;
            this.onFinished = onFinished;
            this.requestCloseDialog = requestCloseDialog;

            osnapContext = OsnapConstraintContext.Create(surfaceObjRef);
            pointProvider = PointProviders.CreateProvider(surfaceObjRef);
            previewConduit = new PreviewConduit() { Enabled = true };
            // Falls back to default settings when the dialog has none.
            currentSettings = settingsDialog.Settings ?? new ProngSettings();
            // The template is built at once, so the preview has geometry before any setting
            // changes.
            RebuildPreviewGeometry(currentSettings);
        }

        public Result Run()
        {
            RhinoDoc.DeselectObjects += DeselectObjectsHandler;
            RhinoDoc.DeselectAllObjects += DeselectAllObjectsHandler;
            settingsDialog.SettingsChanged += SettingsDialog_SettingsChanged;
            settingsDialog.Closed += SettingsDialog_Closed;
            settingsDialog.Show();
            dialogActive = true;

            while (dialogActive && isCommandRunning())
            {
                using (GetPoint gp = CreatePicker())
                {
                    pickerIsBlocking = true;
                    GetResult rc = gp.Get();
                    pickerIsBlocking = false;

                    // The dialog may have closed while Get was blocking; this result is then
                    // discarded.
                    if (!dialogActive || !isCommandRunning())
                        break;

                    if (rc == GetResult.Point || rc == GetResult.Nothing)
                    {
                        Point3d point = gp.Point();
                        if (!point.IsValid)
                            continue;

                        currentPoint = point;
                        UpdateTransform(false);
                        // Every valid click adds a new prong; existing prongs are never picked up
                        // here.
                        PlaceProngAtCurrentPoint();
                    }
                    else if (rc == GetResult.Cancel || rc == GetResult.ExitRhino)
                    {
                        FinishAndCleanup();
                        break;
                    }
                    else
                    {
                        // A non-Success result ends the session and is returned; a Success result
                        // just loops again.
                        Result result = gp.CommandResult();
                        if (result != Result.Success)
                        {
                            FinishAndCleanup();
                            return result;
                        }
                    }
                }
            }

            return Result.Success;
        }

        private GetPoint CreatePicker()
        {
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt(StringLocalizer.Localize("{SelectPoint}"));
            gp.AcceptNothing(true);
            osnapContext.ApplyTo(gp, surfaceObjRef);
            gp.DynamicDraw += Picker_DynamicDraw;
            return gp;
        }

        private void Picker_DynamicDraw(object sender, GetPointDrawEventArgs e)
        {
            if (!e.CurrentPoint.IsValid)
                return;

            if (lastDynamicPoint.IsValid && lastDynamicPoint.DistanceToSquared(e.CurrentPoint) <= PointUpdateToleranceSquared)
                return;

            currentPoint = e.CurrentPoint;
            lastDynamicPoint = currentPoint;
            UpdateTransform(false);
        }

        private void SettingsDialog_SettingsChanged(object sender, ProngSettings settings)
        {
            currentSettings = settings;
            RebuildPreviewGeometry(settings);
            // The cached normal is cleared because the cached value includes the previous
            // FlipProng sign.
            lastNormalPoint = Point3d.Unset;
            lastNormal = Vector3d.Unset;

            if (currentPoint != Point3d.Unset)
            {
                UpdateTransform();
            }
            else
            {
                doc.Views.Redraw();
            }
        }

        private void SettingsDialog_Closed(object sender, EventArgs e)
        {
            FinishAndCleanup();
        }

        private void DeselectObjectsHandler(object sender, RhinoObjectSelectionEventArgs e)
        {
            if (!dialogActive)
                return;

            requestCloseDialog?.Invoke();
        }

        private void DeselectAllObjectsHandler(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            if (!dialogActive)
                return;

            requestCloseDialog?.Invoke();
        }

        private void RebuildPreviewGeometry(ProngSettings settings)
        {
            ClearPreviewGeometry();
            prongTemplate = MeshGenerator.CreateProng(Point3d.Origin, Vector3d.ZAxis, settings);
            previewConduit.Geometries.Add(prongTemplate);
        }

        private void ClearPreviewGeometry()
        {
            // The conduit list is cleared first so it never holds the disposed template.
            previewConduit.Geometries.Clear();
            if (prongTemplate != null)
            {
                prongTemplate.Dispose();
                prongTemplate = null;
            }
        }

        private Vector3d GetCurrentNormal()
        {
            if (currentPoint == Point3d.Unset)
                return Vector3d.Unset;

            if (lastNormalPoint.IsValid && lastNormal.IsValid && lastNormalPoint.DistanceToSquared(currentPoint) <= PointUpdateToleranceSquared)
                return lastNormal;

            Vector3d normal = pointProvider.NormalAt(currentPoint);
            if (currentSettings.FlipProng)
                normal *= -1;

            lastNormalPoint = currentPoint;
            lastNormal = normal;
            return normal;
        }

        private void UpdateTransform(bool redraw = true)
        {
            if (currentPoint == Point3d.Unset)
                return;

            Vector3d normal = GetCurrentNormal();
            if (!normal.IsValid)
                return;

            previewConduit.Transform = Transform.Translation(new Vector3d(currentPoint))
                * Transform.Rotation(Vector3d.ZAxis, normal, Point3d.Origin);

            if (redraw)
                doc.Views.Redraw();
        }

        private void PlaceProngAtCurrentPoint()
        {
            if (currentPoint == Point3d.Unset || prongTemplate == null)
                return;

            // The template is copied because it stays in the preview. Transforming it directly
            // would also move the preview geometry.
            Brep prong = prongTemplate.DuplicateBrep();
            prong.Transform(previewConduit.Transform);

            // Each click is its own undo step, and the prong is added with the document's default
            // attributes.
            uint undoRecord = doc.BeginUndoRecord("Create prong");
            doc.Objects.Add(prong);
            doc.EndUndoRecord(undoRecord);
            doc.Views.Redraw();
        }

        private void FinishAndCleanup()
        {
            // Closing the dialog, Cancel and a failed pick can all reach this method; only the
            // first call does anything.
            if (isFinishing)
                return;

            isFinishing = true;
            dialogActive = false;
            RhinoDoc.DeselectObjects -= DeselectObjectsHandler;
            RhinoDoc.DeselectAllObjects -= DeselectAllObjectsHandler;
            settingsDialog.SettingsChanged -= SettingsDialog_SettingsChanged;
            settingsDialog.Closed -= SettingsDialog_Closed;
            // The preview is turned off before its template is disposed, and the view is redrawn
            // afterwards.
            previewConduit.Enabled = false;
            ClearPreviewGeometry();
            osnapContext.Dispose();
            doc.Views.Redraw();
            onFinished?.Invoke();

            // An empty string sent with Enter ends a still-blocking Get. The loop then sees
            // dialogActive false and exits.
            if (pickerIsBlocking)
                RhinoApp.SendKeystrokes("", true);
        }
    }
}
