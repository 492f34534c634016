/*
 * Runs an interactive Rhino point-picking loop that adds or removes round gem objects and
 * placeholder circles on a picked object while a modeless settings dialog stays open. Run builds a
 * session whose constructor creates a point provider and two display conduits, and Execute then
 * subscribes to document and dialog events and keeps asking for points. Each mouse move goes
 * through TryUpdateCurrentPoint and UpdatePreview, and each click also goes through
 * AddOrRemoveGemAtCurrentPoint. The gizmo conduit's PreviousGems and PreviousCircles lists,
 * together with snapCircles, hold an in-memory copy of the gems and circles stored in the
 * document: ReloadGems rebuilds them, and the add and delete paths update them by hand. In gem
 * mode the preview pose comes from a native evaluation that receives those lists as unmanaged
 * arrays, with a local pose computation as fallback; closing the dialog or ending the prompt leads
 * into FinishOnce.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LorleLix.Common.Analysis;
using LorleLix.Common.Settings;
using LorleLix.Common.Storage;
using LorleLix.Common.Utils;
using LorleLix.Licensing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Localizer = LorleLix.Common.Localization.StringLocalizer;
using NativeBridge = LorleLix.Licensing.NativeBridge;

namespace LorleLix.Subcommands.GemOnSurface;

internal class GemOnSurfaceInteractionSession
{
    /// <summary>
    /// Radius around a snap circle's center within which a picked point jumps to that center; the
    /// native evaluator receives it as well.
    /// </summary>
    private const double SnapDistance = 1.0;
    /// <summary>
    /// Squared so that snap tests compare squared distances and skip a square root.
    /// </summary>
    private const double SnapDistanceSquared = SnapDistance * SnapDistance;
    /// <summary>
    /// The preview is recomputed only when the point moves more than 1e-6 (the root of this value).
    /// The circle-removal loop reuses it to match centers.
    /// </summary>
    private const double PreviewUpdateToleranceSquared = 1e-12;
    /// <summary>
    /// Extra gap added to the two radii when testing whether a new circle would overlap an existing
    /// one; the native evaluator receives it too.
    /// </summary>
    private const double NonOverlapTolerance = 0.005;
    private readonly GemOnSurfaceCommand command;
    private readonly RhinoDoc doc;
    private readonly SettingsDialog<GemOnSurfaceSettings> settingsDialog;
    private readonly ObjRef objRef;
    private readonly OsnapConstraintContext osnapContext;
    private readonly GemGeometryCreator gemGeometryCreator;
    private readonly IPointProvider pointProvider;
    private readonly GemPreviewConduit previewConduit;
    private readonly GemGizmoConduit gizmoConduit;
    /// <summary>
    /// Circles of the placeholder objects, in the order they are passed to native code, so the
    /// snapped index the native call returns indexes straight into this list.
    /// </summary>
    private readonly List<Circle> snapCircles = [];
    /// <summary>
    /// True from settingsDialog.Show until the dialog's Closed event; every handler and the loop
    /// stop doing work once it is false.
    /// </summary>
    private bool dialogActive;
    /// <summary>
    /// Set once by FinishOnce so that a second teardown from the Closed handler or the loop is
    /// skipped.
    /// </summary>
    private bool isFinishing;
    /// <summary>
    /// Tells the Closed handler whether a GetPoint call is blocking and needs a keystroke to
    /// release it.
    /// </summary>
    private bool isWaitingForPointInput;
    /// <summary>
    /// Raised around the session's own document edits so that the add/delete/undelete tracker does
    /// not rebuild the lists this code already updated.
    /// </summary>
    private bool suppressRhinoObjectTracker;
    /// <summary>
    /// Last circle the cursor snapped to, set either by the nearest-center search or by the native
    /// result.
    /// </summary>
    private Circle currentSnapCircle = Circle.Unset;
    private Point3d currentPoint = Point3d.Unset;
    /// <summary>
    /// Point of the last computed preview; Unset makes the next UpdatePreview run even without
    /// force.
    /// </summary>
    private Point3d lastPreviewPoint = Point3d.Unset;
    /// <summary>
    /// Native result codes accepted as a usable placement; any other code sends UpdatePreview to
    /// its local fallback.
    /// </summary>
    private const int NativePlacementSuccess = 0;
    private const int NativePlacementSuccessNoSnap = 1;

    /// <summary>
    /// The first element of CreateGeometry is cast to Mesh for the preview conduit; the cast throws
    /// if that element is not a Mesh.
    /// </summary>
    private GemOnSurfaceInteractionSession(
        GemOnSurfaceCommand command,
        RhinoDoc doc,
        SettingsDialog<GemOnSurfaceSettings> settingsDialog,
        ObjRef objRef,
        OsnapConstraintContext osnapContext,
        GemGeometryCreator gemGeometryCreator)
    {
        this.command = command;
        this.doc = doc;
        this.settingsDialog = settingsDialog;
        this.objRef = objRef;
        this.osnapContext = osnapContext;
        this.gemGeometryCreator = gemGeometryCreator;
        // The provider is picked from the referenced object and later supplies surface normals at
        // picked points.
        pointProvider = PointProviders.CreateProvider(objRef);
        previewConduit = new GemPreviewConduit
        {
            Enabled = true,
            GemMesh = (Mesh)gemGeometryCreator.CreateGeometry(doc)[0]
        };
        gizmoConduit = new GemGizmoConduit
        {
            Enabled = true,
            Doc = doc
        };
    }

    /// <summary>
    /// Only entry point: builds a session and runs it to completion, returning the command result.
    /// </summary>
    public static Result Run(
        GemOnSurfaceCommand command,
        RhinoDoc doc,
        SettingsDialog<GemOnSurfaceSettings> settingsDialog,
        ObjRef objRef,
        OsnapConstraintContext osnapContext,
        GemGeometryCreator gemGeometryCreator)
    {
        var session = new GemOnSurfaceInteractionSession(command, doc, settingsDialog, objRef, osnapContext, gemGeometryCreator);
        return session.Execute();
    }

    private Result Execute()
    {
        // Loads existing gems and circles before the dialog appears, so the gizmo and snapping see
        // them from the first mouse move.
        ReloadGems();
        settingsDialog.Show();
        dialogActive = true;

        // Rebuilds the cached lists whenever any object is added, deleted or undeleted, for
        // example by undo or another command, except while this session is making its own edits.
        EventHandler<RhinoObjectEventArgs> rhinoObjectTracker = (_, _) =>
        {
            if (suppressRhinoObjectTracker)
                return;
            ReloadGems();
        };

        RhinoDoc.AddRhinoObject += rhinoObjectTracker;
        RhinoDoc.DeleteRhinoObject += rhinoObjectTracker;
        RhinoDoc.UndeleteRhinoObject += rhinoObjectTracker;

        // Any deselection while the dialog is open asks the command to close it, which in turn
        // raises the Closed handler below.
        EventHandler<RhinoObjectSelectionEventArgs> deselectObjectsHandler = (_, _) =>
        {
            if (!dialogActive)
                return;

            command.CloseDialogFromSession();
        };

        EventHandler<RhinoDeselectAllObjectsEventArgs> deselectAllObjectsHandler = (_, _) =>
        {
            if (!dialogActive)
                return;

            command.CloseDialogFromSession();
        };

        RhinoDoc.DeselectObjects += deselectObjectsHandler;
        RhinoDoc.DeselectAllObjects += deselectAllObjectsHandler;

        // A settings change does not move the cursor, so the preview is forced to rebuild with the
        // new diameter, mode or height.
        settingsDialog.SettingsChanged += (_, _) =>
        {
            if (isFinishing || !dialogActive || !command.IsCommandRunning())
                return;

            RhinoApp.SetCommandPrompt(Localizer.Localize("{SelectPoint}"));
            UpdatePreview(force: true);
        };

        // Teardown for every way the dialog can close: it unhooks all document handlers, disposes
        // the osnap constraint and ends the session.
        settingsDialog.Closed += (_, _) =>
        {
            dialogActive = false;
            ResetTransientPreviewState();
            RhinoDoc.AddRhinoObject -= rhinoObjectTracker;
            RhinoDoc.DeleteRhinoObject -= rhinoObjectTracker;
            RhinoDoc.UndeleteRhinoObject -= rhinoObjectTracker;
            RhinoDoc.DeselectObjects -= deselectObjectsHandler;
            RhinoDoc.DeselectAllObjects -= deselectAllObjectsHandler;
            osnapContext.Dispose();
            // Sends an empty keystroke with a trailing Enter so that a pending gp.Get returns; the
            // loop then sees dialogActive false and breaks.
            if (isWaitingForPointInput)
                RhinoApp.SendKeystrokes(string.Empty, true);
            doc.Views.Redraw();
            // FinishOnce is guarded, so it is harmless if the loop already finished.
            FinishOnce();
        };

        // One GetPoint per iteration; the picker is disposed at the end of each pass through the
        // using declaration.
        while (dialogActive && command.IsCommandRunning())
        {
            using var gp = CreatePicker();
            isWaitingForPointInput = true;
            var result = gp.Get();
            isWaitingForPointInput = false;

            // The dialog can close while Get is blocking, so state is checked again before the
            // result is acted on.
            if (!dialogActive || !command.IsCommandRunning())
                break;

            switch (result)
            {
                case GetResult.Point:
                    // An invalid point, or a session that is shutting down, skips this click
                    // without adding or removing anything.
                    if (!TryUpdateCurrentPoint(gp.Point()))
                        continue;
                    // No redraw here, because the add/remove step that follows redraws on its
                    // paths.
                    UpdatePreview(redraw: false);
                    AddOrRemoveGemAtCurrentPoint();
                    break;
                // AcceptNothing(true) lets Enter end the session. That path returns Success, while
                // Escape returns Cancel.
                case GetResult.Nothing:
                    FinishOnce();
                    return Result.Success;
                case GetResult.Cancel:
                    FinishOnce();
                    return Result.Cancel;
                // Other results such as option picks keep the loop running when the command result
                // is Success; any other command result ends the session with that result.
                default:
                    var commandResult = gp.CommandResult();
                    if (commandResult != Result.Success)
                    {
                        FinishOnce();
                        return commandResult;
                    }

                    break;
            }
        }

        // Reached when the loop condition fails or the loop breaks after Get.
        return Result.Success;
    }

    /// <summary>
    /// Idempotent teardown: the Closed handler and several loop exits can all reach it, but only
    /// the first call clears the preview and notifies the command.
    /// </summary>
    private void FinishOnce()
    {
        if (isFinishing)
            return;

        isFinishing = true;
        ResetTransientPreviewState(redraw: true);
        command.FinishFromSession();
    }

    /// <summary>
    /// Disables both conduits and clears the points, so that a later UpdatePreview starts fresh
    /// instead of comparing against a stale lastPreviewPoint.
    /// </summary>
    private void ResetTransientPreviewState(bool redraw = false)
    {
        previewConduit.PreviewCircle = Circle.Unset;
        previewConduit.CurrentTransform = Transform.Identity;
        previewConduit.Enabled = false;
        gizmoConduit.CurrentGem = null;
        gizmoConduit.HighlightedCircleIds.Clear();
        gizmoConduit.Enabled = false;
        currentSnapCircle = Circle.Unset;
        currentPoint = Point3d.Unset;
        lastPreviewPoint = Point3d.Unset;
        if (redraw)
            doc.Views.Redraw();
    }

    /// <summary>
    /// Builds a picker that accepts Enter with no point and is constrained by the osnap context to
    /// the referenced object.
    /// </summary>
    private GetPoint CreatePicker()
    {
        var pointPicker = new GetPoint();
        pointPicker.SetCommandPrompt(Localizer.Localize("{SelectPoint}"));
        pointPicker.AcceptNothing(true);
        osnapContext.ApplyTo(pointPicker, objRef);
        // Every cursor move updates the current point and the preview; a rejected point leaves the
        // last preview in place.
        pointPicker.DynamicDraw += (_, e) =>
        {
            if (!TryUpdateCurrentPoint(e.CurrentPoint))
                return;
            UpdatePreview(redraw: false);
        };
        return pointPicker;
    }

    private bool IsCircleCreationMode()
    {
        return settingsDialog.Settings.CreateMode == GemOnSurfaceSettings.CreateCircle;
    }

    /// <summary>
    /// Rebuilds all three lists from stored gem data. Placeholder circles go to both
    /// PreviousCircles and snapCircles with zero clearance, and every other record becomes a gem
    /// carrying its stored clearance.
    /// </summary>
    private void ReloadGems()
    {
        gizmoConduit.PreviousGems.Clear();
        gizmoConduit.PreviousCircles.Clear();
        snapCircles.Clear();
        foreach (var (rhinoObject, gemData) in GemDataStorage.IterateGems(doc))
        {
            if (gemData.GemKind == GemKind.GemPlaceholderCircle)
            {
                var circleInfo = new GemInfo(gemData.Origin, gemData.Normal, gemData.Diameter, 0)
                {
                    GemMeshId = rhinoObject.Id
                };
                gizmoConduit.PreviousCircles.Add(circleInfo);
                snapCircles.Add(new Circle(new Plane(circleInfo.Center, circleInfo.Normal), circleInfo.Diameter / 2));
                continue;
            }

            gizmoConduit.PreviousGems.Add(new GemInfo(gemData.Origin, gemData.Normal, gemData.Diameter,
                gemData.Clearance)
            {
                GemMeshId = rhinoObject.Id
            });
        }
    }

    /// <summary>
    /// Computes where the gem's reference point ends up: the normal is reversed when flipped, and
    /// the center moves along that normal by (multiplier + height) × diameter. For example, a mode
    /// other than GirdleToSurface with diameter 2 and height 0.1 gives offset -0.06, which moves
    /// the center -0.12 along the normal.
    /// </summary>
    private void GetPlacedGemPose(
        Point3d baseCenter,
        Vector3d baseNormal,
        double diameter,
        int placementMode,
        bool flipGem,
        double height,
        out Point3d placedCenter,
        out Vector3d placedNormal)
    {
        placedNormal = baseNormal;
        if (flipGem)
            placedNormal *= -1;

        var heightMultiplier = placementMode == GemOnSurfaceSettings.GirdleToSurface ? 0.0 : -0.16;
        var offset = heightMultiplier + height;
        placedCenter = baseCenter + placedNormal * offset * diameter;
    }

    /// <summary>
    /// Convenience overload that takes mode, flip and height from the current settings.
    /// </summary>
    private Guid AddGemAt(Point3d baseCenter, Vector3d baseNormal, double diameter)
    {
        return AddGemAt(baseCenter, baseNormal, diameter, settingsDialog.Settings.PlacementMode,
            settingsDialog.Settings.FlipGem,
            settingsDialog.Settings.Height);
    }

    private Guid AddGemAtCircleReference(Point3d baseCenter, Vector3d baseNormal, double diameter)
    {
        return AddGemAtCircleReference(
            baseCenter,
            baseNormal,
            diameter,
            settingsDialog.Settings.PlacementMode,
            settingsDialog.Settings.FlipGem,
            settingsDialog.Settings.Height);
    }

    /// <summary>
    /// Forwards to AddGemAt unchanged, so a gem placed on a circle is built exactly like a gem
    /// placed on the surface.
    /// </summary>
    private Guid AddGemAtCircleReference(
        Point3d baseCenter,
        Vector3d baseNormal,
        double diameter,
        int placementMode,
        bool flipGem,
        double height)
    {
        return AddGemAt(baseCenter, baseNormal, diameter, placementMode, flipGem, height);
    }

    /// <summary>
    /// Adds the gem geometry with a transform built from the base point, then records a round-gem
    /// entry using the placed pose from GetPlacedGemPose, so the stored data and the gizmo use the
    /// same center.
    /// </summary>
    private Guid AddGemAt(
        Point3d baseCenter,
        Vector3d baseNormal,
        double diameter,
        int placementMode,
        bool flipGem,
        double height)
    {
        var xform = GemTransform.CreateTransform(
            baseCenter,
            baseNormal,
            diameter,
            placementMode,
            flipGem,
            height);

        GetPlacedGemPose(
            baseCenter,
            baseNormal,
            diameter,
            placementMode,
            flipGem,
            height,
            out var placedCenter,
            out var placedNormal);

        var guid = doc.AddGeometry(gemGeometryCreator, xform, settingsDialog.Settings.BlockMode);
        var info = new GemInfo(placedCenter, placedNormal, diameter, settingsDialog.Settings.OffsetRadius)
        {
            GemMeshId = guid
        };
        // Added to the cache at once, because the tracker is suppressed during this edit and later
        // clicks and native evaluations must see the new gem.
        gizmoConduit.PreviousGems.Add(info);
        var gemData = new GemData
        {
            Origin = info.Center,
            Normal = info.Normal,
            GemKind = GemKind.Round,
            Diameter = diameter,
            Clearance = settingsDialog.Settings.OffsetRadius
        };
        // The object is looked up by the id AddGeometry just returned, and the null-forgiving
        // operator assumes that lookup succeeds.
        GemDataStorage.Save(doc.Objects.FindId(guid)!, gemData);
        return guid;
    }

    /// <summary>
    /// Tries the native evaluator. On a false return the outputs keep the source point and normal.
    /// Any exception is turned into false, and both unmanaged buffers are freed in finally whatever
    /// the outcome.
    /// </summary>
    private bool TryEvaluateNativePlacement(
        Point3d sourcePoint,
        Vector3d baseNormal,
        out Point3d baseCenter,
        out Point3d placedCenter,
        out Vector3d placedNormal)
    {
        baseCenter = sourcePoint;
        placedCenter = sourcePoint;
        placedNormal = baseNormal;
        var circlePtr = IntPtr.Zero;
        var existingGemPtr = IntPtr.Zero;
        try
        {
            // Buffers already allocated when marshalling fails are still returned through the out
            // parameters, so finally can free them.
            if (!TryMarshalNativePlacementInput(out circlePtr, out var circleCount, out existingGemPtr,
                    out var existingGemCount))
                return false;

            if (!TryExecuteNativePlacementEvaluation(
                    sourcePoint,
                    baseNormal,
                    circlePtr,
                    circleCount,
                    existingGemPtr,
                    existingGemCount,
                    out var resultCode,
                    out var snappedCircleIndex,
                    out var baseCenterX,
                    out var baseCenterY,
                    out var baseCenterZ,
                    out var placedCenterX,
                    out var placedCenterY,
                    out var placedCenterZ,
                    out var placedNormalX,
                    out var placedNormalY,
                    out var placedNormalZ))
                return false;

            if (!IsValidNativePlacementResult(resultCode))
                return false;

            return TryRestoreNativePlacementResult(
                snappedCircleIndex,
                baseCenterX,
                baseCenterY,
                baseCenterZ,
                placedCenterX,
                placedCenterY,
                placedCenterZ,
                placedNormalX,
                placedNormalY,
                placedNormalZ,
                out baseCenter,
                out placedCenter,
                out placedNormal);
        }
        catch
        {
            return false;
        }
        finally
        {
            FreeNativeBufferIfNeeded(circlePtr);
            FreeNativeBufferIfNeeded(existingGemPtr);
        }
    }

    /// <summary>
    /// Counts are taken from the lists at call time; an empty list yields a zero pointer with count
    /// 0 rather than an allocation.
    /// </summary>
    private bool TryMarshalNativePlacementInput(
        out IntPtr circlePtr,
        out int circleCount,
        out IntPtr existingGemPtr,
        out int existingGemCount)
    {
        circlePtr = IntPtr.Zero;
        existingGemPtr = IntPtr.Zero;
        circleCount = snapCircles.Count;
        existingGemCount = gizmoConduit.PreviousGems.Count;

        if (!TryMarshalNativePlacementCircles(circleCount, out circlePtr))
            return false;

        if (!TryMarshalNativePlacementExistingGems(existingGemCount, out existingGemPtr))
            return false;

        return true;
    }

    private bool TryMarshalNativePlacementCircles(int circleCount, out IntPtr circlePtr)
    {
        circlePtr = IntPtr.Zero;
        if (circleCount <= 0)
            return true;

        var circleStructSize = Marshal.SizeOf<NativePlacementCircle>();
        // One contiguous block holds all circles; if the allocation fails the exception propagates
        // to the catch in TryEvaluateNativePlacement.
        circlePtr = Marshal.AllocHGlobal(circleStructSize * circleCount);
        for (var i = 0; i < circleCount; i++)
        {
            var circle = snapCircles[i];
            var nativeCircle = new NativePlacementCircle
            {
                CenterX = circle.Center.X,
                CenterY = circle.Center.Y,
                CenterZ = circle.Center.Z,
                NormalX = circle.Normal.X,
                NormalY = circle.Normal.Y,
                NormalZ = circle.Normal.Z,
                Diameter = circle.Diameter
            };
            // Element i starts i × struct size bytes into the block.
            var elementPtr = IntPtr.Add(circlePtr, i * circleStructSize);
            // false because the block is freshly allocated and holds no earlier structure to
            // release.
            Marshal.StructureToPtr(nativeCircle, elementPtr, false);
        }

        return circlePtr != IntPtr.Zero;
    }

    /// <summary>
    /// Same layout scheme as the circle buffer, with each gem also carrying its offset radius.
    /// </summary>
    private bool TryMarshalNativePlacementExistingGems(int existingGemCount, out IntPtr existingGemPtr)
    {
        existingGemPtr = IntPtr.Zero;
        if (existingGemCount <= 0)
            return true;

        var gemStructSize = Marshal.SizeOf<NativePlacementGem>();
        existingGemPtr = Marshal.AllocHGlobal(gemStructSize * existingGemCount);
        for (var i = 0; i < existingGemCount; i++)
        {
            var gem = gizmoConduit.PreviousGems[i];
            var nativeGem = new NativePlacementGem
            {
                CenterX = gem.Center.X,
                CenterY = gem.Center.Y,
                CenterZ = gem.Center.Z,
                NormalX = gem.Normal.X,
                NormalY = gem.Normal.Y,
                NormalZ = gem.Normal.Z,
                Diameter = gem.Diameter,
                OffsetRadius = gem.OffsetRadius
            };
            var elementPtr = IntPtr.Add(existingGemPtr, i * gemStructSize);
            Marshal.StructureToPtr(nativeGem, elementPtr, false);
        }

        return existingGemPtr != IntPtr.Zero;
    }

    /// <summary>
    /// Sends the current diameter, height, mode and flip along with both arrays. It returns true
    /// once the native call returns, and a throw from that call reaches the caller's catch.
    /// </summary>
    private bool TryExecuteNativePlacementEvaluation(
        Point3d sourcePoint,
        Vector3d baseNormal,
        IntPtr circlePtr,
        int circleCount,
        IntPtr existingGemPtr,
        int existingGemCount,
        out int resultCode,
        out int snappedCircleIndex,
        out double baseCenterX,
        out double baseCenterY,
        out double baseCenterZ,
        out double placedCenterX,
        out double placedCenterY,
        out double placedCenterZ,
        out double placedNormalX,
        out double placedNormalY,
        out double placedNormalZ)
    {
        resultCode = NativeBridge.NG_EvaluateGemPlacement(
            sourcePoint.X,
            sourcePoint.Y,
            sourcePoint.Z,
            baseNormal.X,
            baseNormal.Y,
            baseNormal.Z,
            settingsDialog.Settings.Diameter,
            settingsDialog.Settings.Height,
            settingsDialog.Settings.PlacementMode,
            settingsDialog.Settings.FlipGem,
            SnapDistance,
            NonOverlapTolerance,
            circlePtr,
            circleCount,
            existingGemPtr,
            existingGemCount,
            out snappedCircleIndex,
            out baseCenterX,
            out baseCenterY,
            out baseCenterZ,
            out placedCenterX,
            out placedCenterY,
            out placedCenterZ,
            out placedNormalX,
            out placedNormalY,
            out placedNormalZ);
        return true;
    }

    /// <summary>
    /// Two codes are treated as success; only the restore step below decides whether the numbers
    /// themselves are usable.
    /// </summary>
    private bool IsValidNativePlacementResult(int resultCode)
    {
        return resultCode == NativePlacementSuccess || resultCode == NativePlacementSuccessNoSnap;
    }

    /// <summary>
    /// Rebuilds the points from native doubles and replaces currentSnapCircle with the native
    /// choice. An index outside the list, such as -1, clears the snap.
    /// </summary>
    private bool TryRestoreNativePlacementResult(
        int snappedCircleIndex,
        double baseCenterX,
        double baseCenterY,
        double baseCenterZ,
        double placedCenterX,
        double placedCenterY,
        double placedCenterZ,
        double placedNormalX,
        double placedNormalY,
        double placedNormalZ,
        out Point3d baseCenter,
        out Point3d placedCenter,
        out Vector3d placedNormal)
    {
        baseCenter = new Point3d(baseCenterX, baseCenterY, baseCenterZ);
        placedCenter = new Point3d(placedCenterX, placedCenterY, placedCenterZ);
        placedNormal = new Vector3d(placedNormalX, placedNormalY, placedNormalZ);

        if (snappedCircleIndex >= 0 && snappedCircleIndex < snapCircles.Count)
            currentSnapCircle = snapCircles[snappedCircleIndex];
        else
            currentSnapCircle = Circle.Unset;

        // RhinoCommon's IsValid is false for unset or non-finite coordinates, so such output falls
        // back to the local pose.
        return baseCenter.IsValid && placedCenter.IsValid && placedNormal.IsValid;
    }

    /// <summary>
    /// A zero pointer means no allocation was made for that list.
    /// </summary>
    private static void FreeNativeBufferIfNeeded(IntPtr ptr)
    {
        if (ptr == IntPtr.Zero)
            return;

        Marshal.FreeHGlobal(ptr);
    }

    /// <summary>
    /// Refreshes the conduits. An inactive session disables them, a missing point hides the gem,
    /// and otherwise circle mode shows a flat circle while gem mode shows the gem at a native or
    /// locally computed pose.
    /// </summary>
    private void UpdatePreview(bool redraw = true, bool force = false)
    {
        if (isFinishing || !dialogActive || !command.IsCommandRunning())
        {
            previewConduit.PreviewCircle = Circle.Unset;
            previewConduit.CurrentTransform = Transform.Identity;
            previewConduit.Enabled = false;
            gizmoConduit.CurrentGem = null;
            gizmoConduit.Enabled = false;
            return;
        }

        gizmoConduit.IsCircleMode = IsCircleCreationMode();

        if (currentPoint == Point3d.Unset)
        {
            previewConduit.PreviewCircle = Circle.Unset;
            previewConduit.CurrentTransform = Transform.Identity;
            previewConduit.Enabled = false;
            gizmoConduit.CurrentGem = null;
            if (redraw)
                doc.Views.Redraw();
            return;
        }

        // Skips recomputation when the point has moved 1e-6 or less, unless forced. Once
        // lastPreviewPoint is Unset, IsValid is false and the test is bypassed.
        if (!force && lastPreviewPoint.IsValid && lastPreviewPoint.DistanceToSquared(currentPoint) <= PreviewUpdateToleranceSquared)
            return;

        lastPreviewPoint = currentPoint;
        var baseNormal = pointProvider.NormalAt(currentPoint);
        // Circle mode draws only the outline at the cursor, with zero clearance, and never calls
        // native code.
        if (IsCircleCreationMode())
        {
            previewConduit.PreviewCircle = new Circle(new Plane(currentPoint, baseNormal),
                settingsDialog.Settings.Diameter / 2);
            gizmoConduit.CurrentGem = new GemInfo(currentPoint, baseNormal, settingsDialog.Settings.Diameter, 0);
            if (redraw)
                doc.Views.Redraw();
            return;
        }

        previewConduit.PreviewCircle = Circle.Unset;

        // The transform is built from the native base center, while the gizmo shows the native
        // placed pose.
        if (TryEvaluateNativePlacement(currentPoint, baseNormal, out var baseCenter, out var placedCenter, out var placedNormal))
        {
            var previewNormal = placedNormal;
            if (settingsDialog.Settings.FlipGem)
                previewNormal *= -1;
            previewConduit.CurrentTransform = GemTransform.CreateTransform(
                baseCenter,
                previewNormal,
                settingsDialog.Settings.Diameter,
                settingsDialog.Settings.PlacementMode,
                settingsDialog.Settings.FlipGem,
                settingsDialog.Settings.Height);
            gizmoConduit.CurrentGem = new GemInfo(placedCenter, placedNormal, settingsDialog.Settings.Diameter,
                settingsDialog.Settings.OffsetRadius);
        }
        else
        {
            previewConduit.CurrentTransform = GemTransform.CreateTransform(
                currentPoint,
                baseNormal,
                settingsDialog.Settings.Diameter,
                settingsDialog.Settings.PlacementMode,
                settingsDialog.Settings.FlipGem,
                settingsDialog.Settings.Height);
            GetPlacedGemPose(
                currentPoint,
                baseNormal,
                settingsDialog.Settings.Diameter,
                settingsDialog.Settings.PlacementMode,
                settingsDialog.Settings.FlipGem,
                settingsDialog.Settings.Height,
                out var fallbackPlacedCenter,
                out var fallbackPlacedNormal);
            gizmoConduit.CurrentGem = new GemInfo(fallbackPlacedCenter, fallbackPlacedNormal,
                settingsDialog.Settings.Diameter, settingsDialog.Settings.OffsetRadius);
        }

        if (redraw)
            doc.Views.Redraw();
    }

    /// <summary>
    /// Accepts a cursor point and, in gem mode, pulls it onto the nearest circle center within
    /// SnapDistance. For example, a center 0.8 away gives 0.64 ≤ 1, so it snaps, while one 1.2 away
    /// gives 1.44 and does not.
    /// </summary>
    private bool TryUpdateCurrentPoint(Point3d sourcePoint)
    {
        if (isFinishing || !dialogActive || !command.IsCommandRunning())
            return false;

        if (!sourcePoint.IsValid)
            return false;

        currentPoint = sourcePoint;

        if (IsCircleCreationMode())
        {
            currentSnapCircle = Circle.Unset;
            return true;
        }

        var snappedIndex = -1;
        var snappedDistanceSquared = double.MaxValue;
        // Linear search for the nearest center; with no circles the index stays -1 and no snap
        // happens.
        for (var i = 0; i < snapCircles.Count; i++)
        {
            var distanceSquared = snapCircles[i].Center.DistanceToSquared(currentPoint);
            if (distanceSquared < snappedDistanceSquared)
            {
                snappedDistanceSquared = distanceSquared;
                snappedIndex = i;
            }
        }

        if (snappedIndex >= 0 && snappedDistanceSquared <= SnapDistanceSquared)
        {
            currentSnapCircle = snapCircles[snappedIndex];
            currentPoint = currentSnapCircle.Center;
        }
        else
        {
            currentSnapCircle = Circle.Unset;
        }

        return true;
    }

    /// <summary>
    /// Handles a click. In circle mode it places a gem on, deletes, or adds a placeholder circle;
    /// in gem mode it deletes a clicked gem or adds a new one. Each document change is wrapped in
    /// an undo record.
    /// </summary>
    private void AddOrRemoveGemAtCurrentPoint()
    {
        if (isFinishing || !dialogActive || !command.IsCommandRunning())
            return;

        if (currentPoint == Point3d.Unset)
            return;

        if (IsCircleCreationMode())
        {
            // Suppresses the tracker while this code edits the document; finally restores it even
            // if an edit throws.
            suppressRhinoObjectTracker = true;
            try
            {
                GemInfo? snappedCircle = null;
                // A click counts as hitting a circle only when it lands strictly inside its
                // radius; the first hit in list order wins.
                for (var i = 0; i < gizmoConduit.PreviousCircles.Count; i++)
                {
                    var info = gizmoConduit.PreviousCircles[i];
                    var radius = info.Diameter * 0.5;
                    if (info.Center.DistanceToSquared(currentPoint) < radius * radius)
                    {
                        snappedCircle = info;
                        break;
                    }
                }

                if (snappedCircle != null)
                {
                    if (snappedCircle.GemMeshId.HasValue)
                    {
                        // With PlaceGemOnCircle the circle is kept and a gem is added at its
                        // center, unless some gem's center already lies within that gem's own
                        // radius of the circle center.
                        if (settingsDialog.Settings.PlaceGemOnCircle)
                        {
                            var circleCenter = snappedCircle.Center;
                            var hasOverlappingGem = false;
                            for (var i = 0; i < gizmoConduit.PreviousGems.Count; i++)
                            {
                                var existingGem = gizmoConduit.PreviousGems[i];
                                var radius = existingGem.Diameter * 0.5;
                                if (existingGem.Center.DistanceToSquared(circleCenter) < radius * radius)
                                {
                                    hasOverlappingGem = true;
                                    break;
                                }
                            }

                            if (!hasOverlappingGem)
                            {
                                var gemUndoRecordSerialNumber = doc.BeginUndoRecord("Placing Gem On Circle");
                                AddGemAtCircleReference(
                                    snappedCircle.Center,
                                    snappedCircle.Normal,
                                    snappedCircle.Diameter);
                                doc.EndUndoRecord(gemUndoRecordSerialNumber);
                            }

                            doc.Views.Redraw();
                            return;
                        }

                        // Otherwise clicking an existing circle deletes it and drops it from both
                        // caches.
                        var undoRecordSerialNumber = doc.BeginUndoRecord("Deleting Circle");
                        doc.Objects.Delete(new ObjRef(doc, snappedCircle.GemMeshId.Value), quiet: true);
                        gizmoConduit.PreviousCircles.Remove(snappedCircle);
                        // Finds the snap entry by center within 1e-6 and diameter within 1e-9 and
                        // removes only the first match.
                        for (var i = 0; i < snapCircles.Count; i++)
                        {
                            var snapCircle = snapCircles[i];
                            if (snapCircle.Center.DistanceToSquared(snappedCircle.Center) < PreviewUpdateToleranceSquared &&
                                Math.Abs(snapCircle.Diameter - snappedCircle.Diameter) < 1e-9)
                            {
                                snapCircles.RemoveAt(i);
                                break;
                            }
                        }

                        doc.EndUndoRecord(undoRecordSerialNumber);
                        doc.Views.Redraw();
                        return;
                    }
                }

                // A hit circle without an object id falls through to this point, where the overlap
                // test rejects it because the click lies inside that circle.
                var newRadius = settingsDialog.Settings.Diameter * 0.5;
                var canPlaceCircle = true;
                for (var i = 0; i < gizmoConduit.PreviousCircles.Count; i++)
                {
                    var info = gizmoConduit.PreviousCircles[i];
                    // Centers must be at least both radii plus the tolerance apart. For example,
                    // an existing diameter of 2 and a new diameter of 1 give 1.505, so a click 1.4
                    // away is refused.
                    var minimumDistance = info.Diameter * 0.5 + newRadius + NonOverlapTolerance;
                    if (info.Center.DistanceToSquared(currentPoint) < minimumDistance * minimumDistance)
                    {
                        canPlaceCircle = false;
                        break;
                    }
                }

                if (!canPlaceCircle)
                {
                    doc.Views.Redraw();
                    return;
                }

                var addCircleUndoRecordSerialNumber = doc.BeginUndoRecord("Adding Circle");
                // The circle lies in the surface's tangent plane at the click.
                var circleNormal = pointProvider.NormalAt(currentPoint);
                var circle = new Circle(new Plane(currentPoint, circleNormal), settingsDialog.Settings.Diameter / 2);
                var circleGuid = doc.Objects.AddCircle(circle);
                var placeholderData = new GemData
                {
                    GemKind = GemKind.GemPlaceholderCircle,
                    Clearance = 0,
                    Diameter = circle.Diameter,
                    Normal = circle.Normal,
                    Origin = circle.Center
                };
                // Tagged as a placeholder so ReloadGems and later sessions treat it as a snap
                // target and not as a gem.
                GemDataStorage.Save(doc.Objects.FindId(circleGuid)!, placeholderData);
                gizmoConduit.PreviousCircles.Add(new GemInfo(circle.Center, circle.Normal, circle.Diameter, 0)
                {
                    GemMeshId = circleGuid
                });
                snapCircles.Add(circle);

                doc.EndUndoRecord(addCircleUndoRecordSerialNumber);
                doc.Views.Redraw();
            }
            finally
            {
                suppressRhinoObjectTracker = false;
            }

            return;
        }

        // In gem mode a click strictly inside an existing gem's radius selects that gem; the first
        // hit in list order wins.
        GemInfo? gem = null;
        for (var i = 0; i < gizmoConduit.PreviousGems.Count; i++)
        {
            var candidate = gizmoConduit.PreviousGems[i];
            var radius = candidate.Diameter * 0.5;
            if (candidate.Center.DistanceToSquared(currentPoint) < radius * radius)
            {
                gem = candidate;
                break;
            }
        }

        if (gem != null)
        {
            if (gem.GemMeshId.HasValue)
            {
                suppressRhinoObjectTracker = true;
                try
                {
                    var undoRecordSerialNumber = doc.BeginUndoRecord("Deleting Gem");
                    doc.Objects.Delete(new ObjRef(doc, gem.GemMeshId.Value), quiet: true);
                    // Removed from the cache by hand, since the tracker that would reload it is
                    // suppressed.
                    gizmoConduit.PreviousGems.Remove(gem);
                    doc.Views.Redraw();
                    doc.EndUndoRecord(undoRecordSerialNumber);
                }
                finally
                {
                    suppressRhinoObjectTracker = false;
                }

                return;
            }
        }

        // A click on empty surface adds a gem using the surface normal there.
        suppressRhinoObjectTracker = true;
        try
        {
            var undoRecordSerialNumber = doc.BeginUndoRecord("Adding Gem");
            var baseNormal = pointProvider.NormalAt(currentPoint);
            AddGemAt(currentPoint, baseNormal, settingsDialog.Settings.Diameter);
            // The optional girdle circle is placed at the gem's placed pose and registered as a
            // placeholder, so it becomes a snap target right away.
            if (settingsDialog.Settings.CreateGirdle)
            {
                GetPlacedGemPose(
                    currentPoint,
                    baseNormal,
                    settingsDialog.Settings.Diameter,
                    settingsDialog.Settings.PlacementMode,
                    settingsDialog.Settings.FlipGem,
                    settingsDialog.Settings.Height,
                    out var placedCenter,
                    out var placedNormal);

                var plane = new Plane(placedCenter, placedNormal);
                var girdle = new Circle(plane, settingsDialog.Settings.Diameter / 2);
                var circleGuid = doc.Objects.AddCircle(girdle);
                var placeholderData = new GemData
                {
                    GemKind = GemKind.GemPlaceholderCircle,
                    Clearance = 0,
                    Diameter = girdle.Diameter,
                    Normal = girdle.Normal,
                    Origin = girdle.Center
                };
                GemDataStorage.Save(doc.Objects.FindId(circleGuid)!, placeholderData);
                gizmoConduit.PreviousCircles.Add(new GemInfo(girdle.Center, girdle.Normal, girdle.Diameter, 0)
                {
                    GemMeshId = circleGuid
                });
                snapCircles.Add(girdle);
            }

            doc.EndUndoRecord(undoRecordSerialNumber);
            doc.Views.Redraw();
        }
        finally
        {
            suppressRhinoObjectTracker = false;
        }
    }
}
