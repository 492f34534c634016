/*
 * Runs the interactive part of the normal move, driven by viewport mouse events and a modeless
 * settings dialog that share one offset value. The first left click sets an anchor on the
 * construction plane, hides the real objects and turns on the preview. Mouse movement then adds
 * the pointer's travel along the plane's Y axis to the committed offset. A left click without
 * movement commits that value, and typing in the dialog replaces it. A right click without
 * movement, or closing the dialog with OK, applies the offset to the document, and
 * FinishAndCleanup then detaches all handlers, shows the objects again and calls onFinished.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using LorleLix.Common.Analysis;
using LorleLix.Common.Input;
using LorleLix.Common.Settings;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;

namespace LorleLix.Subcommands.NormalMove
{
    internal class NormalMoveInteractionSession
    {
        /// <summary>
        /// Redraws during a drag are limited to one every 16 ms, about 60 per second.
        /// </summary>
        private static readonly long redrawIntervalTicks = TimeSpan.FromMilliseconds(16).Ticks;

        private readonly RhinoDoc doc;
        private readonly SettingsDialog<NormalMoveSettings> settingsDialog;
        private readonly List<MovedObject> movedObjects;
        private readonly IPointProvider pointProvider;
        private readonly Action onFinished;
        private readonly NormalMovePreviewConduit previewConduit;
        private readonly MouseEventReceiver mouseEvents;

        private bool hasAnchor;
        /// <summary>
        /// Set on every mouse down and cleared by any mouse move, so a mouse up counts as a click
        /// only when no move event came in between.
        /// </summary>
        private bool currentClick;
        private bool isFinishing;
        /// <summary>
        /// True while the click that placed the anchor is still pressed, so its own mouse up is
        /// swallowed rather than committing at once.
        /// </summary>
        private bool anchorSetOnThisDown;
        private Point3d anchorPoint;
        /// <summary>
        /// Offset kept between drags; each drag adds to it, starting from the value last committed
        /// by a click or typed into the dialog.
        /// </summary>
        private float committedOffset;
        private float lastPreviewOffset = float.NaN;
        private float lastDialogOffset = float.NaN;
        /// <summary>
        /// Set while the session writes an offset to the dialog, so that if the dialog reports the
        /// change back, the handler only records it and leaves the drag state alone.
        /// </summary>
        private bool isSyncingOffsetFromMouse;
        /// <summary>
        /// Offsets closer than this count as equal, and an offset smaller than this in size counts
        /// as zero.
        /// </summary>
        private const float offsetEpsilon = 0.0001f;
        private long lastRedrawTicks;

        public NormalMoveInteractionSession(
            RhinoDoc doc,
            SettingsDialog<NormalMoveSettings> settingsDialog,
            List<MovedObject> movedObjects,
            IPointProvider pointProvider,
            Action onFinished)
        {
            this.doc = doc;
            this.settingsDialog = settingsDialog;
            this.movedObjects = movedObjects;
            this.pointProvider = pointProvider;
            this.onFinished = onFinished;
            previewConduit = new NormalMovePreviewConduit(movedObjects) { Enabled = false };
            mouseEvents = new MouseEventReceiver { Enabled = true };
        }

        public void Start()
        {
            hasAnchor = false;
            anchorSetOnThisDown = false;
            anchorPoint = Point3d.Unset;
            committedOffset = 0;
            previewConduit.Enabled = false;
            previewConduit.Offset = 0;
            lastPreviewOffset = float.NaN;
            lastDialogOffset = 0f;
            settingsDialog.SetSettings(new NormalMoveSettings { Offset = 0d });
            mouseEvents.MouseDown += MouseEvents_MouseDown;
            mouseEvents.MouseMove += MouseEvents_MouseMove;
            mouseEvents.MouseUp += MouseEvents_MouseUp;
            settingsDialog.SettingsChanged += SettingsDialog_SettingsChanged;
            settingsDialog.Closed += SettingsDialog_Closed;
            settingsDialog.Show();
            doc.Views.Redraw();
        }

        private void MouseEvents_MouseDown(object sender, MouseCallbackEventArgs e)
        {
            currentClick = true;
            anchorSetOnThisDown = false;
            if (e.MouseButton != MouseButton.Left)
                return;

            // Only the first left press places an anchor; while an anchor exists, further presses
            // just mark a possible click.
            if (!hasAnchor && TryGetPointOnCPlane(e, out var anchor))
            {
                hasAnchor = true;
                anchorPoint = anchor;
                previewConduit.Offset = committedOffset;
                lastPreviewOffset = committedOffset;
                anchorSetOnThisDown = true;

                HideMovedObjects();

                previewConduit.Enabled = true;
                doc.Views.Redraw();
            }

            e.Cancel = true;
        }

        private void MouseEvents_MouseMove(object sender, MouseCallbackEventArgs e)
        {
            currentClick = false;

            if (e.MouseButton == MouseButton.Right)
                return;

            if (!hasAnchor || anchorPoint == Point3d.Unset)
                return;

            if (!TryGetPointOnCPlane(e, out var point))
                return;

            var plane = e.View.ActiveViewport.ConstructionPlane();
            // Only travel along the construction plane's Y axis counts: with anchor (0, 0, 0),
            // pointer (3, 4, 0), the world XY plane and committed offset 1, the travel is 4 and
            // the new offset is 5.
            var mouseOffset = (float)((point - anchorPoint) * plane.YAxis);
            var newOffset = committedOffset + mouseOffset;
            if (!float.IsNaN(lastPreviewOffset) && Math.Abs(newOffset - lastPreviewOffset) < offsetEpsilon)
                return;

            previewConduit.Offset = newOffset;
            lastPreviewOffset = newOffset;
            SyncOffsetToDialogFromMouse(newOffset);
            var now = DateTime.UtcNow.Ticks;
            if (now - lastRedrawTicks >= redrawIntervalTicks)
            {
                lastRedrawTicks = now;
                doc.Views.Redraw();
            }
            if (e.MouseButton == MouseButton.Left || e.MouseButton == MouseButton.None)
                e.Cancel = true;
        }

        private void MouseEvents_MouseUp(object sender, MouseCallbackEventArgs e)
        {
            // A right click without movement ends the session, applying the current preview offset
            // if it is not near zero.
            if (e.MouseButton == MouseButton.Right && currentClick)
            {
                e.Cancel = true;
                ApplyCurrentOffset();
                FinishAndCleanup();
                return;
            }

            if (e.MouseButton != MouseButton.Left)
                return;

            if (anchorSetOnThisDown)
            {
                e.Cancel = true;
                return;
            }

            // A left release after dragging keeps the anchor, so the drag can go on; only a clean
            // click commits.
            if (!currentClick || !hasAnchor)
                return;

            // The committed value is the preview offset; the anchor is dropped so the next left
            // press sets a fresh one, while the objects stay hidden behind the preview.
            committedOffset = previewConduit.Offset;
            previewConduit.Offset = committedOffset;
            lastPreviewOffset = committedOffset;
            SyncOffsetToDialogFromMouse(committedOffset);
            ResetAnchorState();
            previewConduit.Enabled = true;
            doc.Views.Redraw();
            e.Cancel = true;
        }

        private void ApplyCurrentOffset()
        {
            if (Math.Abs(previewConduit.Offset) < offsetEpsilon)
                return;

            // The objects are shown again before transforming, so the moved results are visible
            // once the preview is off.
            previewConduit.Enabled = false;
            ShowMovedObjects();
            doc.Views.Redraw();

            var undoRecordSerialNumber = doc.BeginUndoRecord("Moving along normal");
            foreach (var movedObject in movedObjects)
            {
                var transform = movedObject.GetTransform(previewConduit.Offset);
                var transformedObjectId = doc.Objects.Transform(movedObject.ObjectRef, transform, true);
                // Refreshing brings the reference, base point and preview copies in line with the
                // object's new position.
                movedObject.RefreshAfterTransform(doc, transformedObjectId, pointProvider, transform);
            }
            doc.EndUndoRecord(undoRecordSerialNumber);
        }

        private void SettingsDialog_SettingsChanged(object? sender, NormalMoveSettings e)
        {
            var offset = (float)e.Offset;
            lastDialogOffset = offset;
            if (isSyncingOffsetFromMouse)
                return;

            // A value typed in the dialog replaces the committed offset and drops any anchor; a
            // zero value turns the preview off and shows the real objects.
            committedOffset = offset;
            previewConduit.Offset = committedOffset;
            lastPreviewOffset = committedOffset;
            ResetAnchorState();
            if (Math.Abs(committedOffset) < offsetEpsilon)
            {
                previewConduit.Offset = 0f;
                previewConduit.Enabled = false;
                ShowMovedObjects();
            }
            else
            {
                HideMovedObjects();
                previewConduit.Enabled = true;
            }
            doc.Views.Redraw();
        }

        private void SyncOffsetToDialogFromMouse(float newOffset)
        {
            if (!float.IsNaN(lastDialogOffset) && Math.Abs(lastDialogOffset - newOffset) < offsetEpsilon)
                return;

            isSyncingOffsetFromMouse = true;
            try
            {
                settingsDialog.SetSettings(new NormalMoveSettings { Offset = newOffset });
                lastDialogOffset = newOffset;
            }
            finally
            {
                isSyncingOffsetFromMouse = false;
            }
        }

        private void SettingsDialog_Closed(object? sender, EventArgs e)
        {
            // Any close other than OK discards the offset; FinishAndCleanup still shows the
            // objects again.
            if (settingsDialog.DialogResult == DialogResult.Ok)
                ApplyCurrentOffset();

            FinishAndCleanup();
        }

        private void ResetAnchorState()
        {
            hasAnchor = false;
            anchorSetOnThisDown = false;
            anchorPoint = Point3d.Unset;
        }

        private bool TryGetPointOnCPlane(MouseCallbackEventArgs e, out Point3d pointOnPlane)
        {
            pointOnPlane = Point3d.Unset;
            var viewport = e.View.ActiveViewport;
            var plane = viewport.ConstructionPlane();
            var ray = viewport.ClientToWorld(e.ViewportPoint);

            // Fails when the pick ray is parallel to the construction plane, for example when the
            // plane is seen edge-on.
            if (!Intersection.LinePlane(ray, plane, out var rayParameter))
                return false;

            pointOnPlane = ray.PointAt(rayParameter);
            return pointOnPlane.IsValid;
        }

        private void HideMovedObjects()
        {
            foreach (var movedObject in movedObjects)
            {
                if (movedObject.Object == null || movedObject.Object.IsHidden)
                    continue;

                doc.Objects.Hide(movedObject.Object, true);
            }
        }

        private void ShowMovedObjects()
        {
            foreach (var movedObject in movedObjects)
            {
                if (movedObject.Object == null || !movedObject.Object.IsHidden)
                    continue;

                doc.Objects.Show(movedObject.Object, true);
            }
        }

        private void FinishAndCleanup()
        {
            // Both the right-click path and the dialog Closed event can arrive here; the flag lets
            // only the first one detach handlers and call onFinished.
            if (isFinishing)
                return;

            isFinishing = true;
            mouseEvents.MouseDown -= MouseEvents_MouseDown;
            mouseEvents.MouseMove -= MouseEvents_MouseMove;
            mouseEvents.MouseUp -= MouseEvents_MouseUp;
            settingsDialog.SettingsChanged -= SettingsDialog_SettingsChanged;
            settingsDialog.Closed -= SettingsDialog_Closed;

            previewConduit.Enabled = false;
            mouseEvents.Enabled = false;
            ShowMovedObjects();
            doc.Views.Redraw();
            onFinished?.Invoke();
        }
    }
}
