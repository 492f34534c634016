/*
 * Tests the normal move command, which moves each selected object along the surface normal found
 * under its centre. SphereDoc supplies a faceted sphere and two circles; the command is answered
 * with "1" and "2 3", and the dialog is kept through the callback. While the preview runs the
 * originals are hidden. Ok, a right click or Cancel then applies the move or restores the objects.
 * MovedObject and PointProviders are also tested directly.
 */
using Eto.Forms;
using LorleLix.Common.Analysis;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.NormalMove;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;
using static LorleLix.Tests.GemCommandTests;

namespace LorleLix.Tests;

public class NormalMoveTests
{
    /// <summary>
    /// A document holding a faceted sphere of radius 10 at the origin and two small circles just
    /// outside it: one above the north pole, one beside the sphere on +X.
    /// </summary>
    private static Rhino.RhinoDoc SphereDoc()
    {
        var doc = TestHost.EmptyDoc();
        var sphere = new Mesh();
        // Rings run from the north pole (phi 0) to the south pole (phi π), giving 25 rows of 48
        // vertices; each pole row collapses onto one point.
        const int rings = 24, segments = 48;
        for (int r = 0; r <= rings; r++)
        {
            for (int s = 0; s < segments; s++)
            {
                double phi = Math.PI * r / rings, theta = 2 * Math.PI * s / segments;
                sphere.Vertices.Add(10 * Math.Sin(phi) * Math.Cos(theta), 10 * Math.Sin(phi) * Math.Sin(theta), 10 * Math.Cos(phi));
            }
        }

        for (int r = 0; r < rings; r++)
        {
            for (int s = 0; s < segments; s++)
            {
                // (s + 1) % segments wraps the last column back to the first so the sphere closes
                // around its seam.
                int a = r * segments + s, b = r * segments + (s + 1) % segments;
                sphere.Faces.AddFace(a, a + segments, b + segments, b);
            }
        }

        doc.Objects.Add(sphere);
        // Each circle sits 1 unit off the sphere of radius 10: one at z 11 facing +Z, one at x 11
        // facing +X.
        doc.Objects.AddCircle(new Circle(new Plane(new Point3d(0, 0, 11), Vector3d.ZAxis), 0.5));
        doc.Objects.AddCircle(new Circle(new Plane(new Point3d(11, 0, 0), new Vector3d(1, 0, 0)), 0.5));
        return doc;
    }

    /// <summary>
    /// Skip(1) assumes the sphere is enumerated first, in insertion order.
    /// </summary>
    private static Point3d[] Centres(Rhino.RhinoDoc doc) =>
        doc.Objects.Skip(1).Select(o => o.Geometry.GetBoundingBox(true).Center).ToArray();

    private static void Click(MouseButton button, System.Drawing.Point at)
    {
        var view = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView;
        // A down then an up at the same pixel counts as one click.
        MouseCallback.Send(MouseCallback.Kind.Down, button, view, at);
        MouseCallback.Send(MouseCallback.Kind.Up, button, view, at);
    }

    [Fact]
    public void TheOffsetMovesEachObjectAlongItsOwnNormal()
    {
        var doc = SphereDoc();
        SettingsDialog<NormalMoveSettings> shown = null;

        TestHost.RunBehindLicence(new NormalMoveCommand(), dialog =>
        {
            shown = dialog;
            dialog.Children.OfType<NumericStepper>().Single().Value = 2;
        }, "1", "2 3");
        // Read before Ok, because the preview hides the originals only while it runs.
        var hiddenWhilePreviewing = doc.Objects.Skip(1).All(o => o.IsHidden);
        shown.Children.OfType<Button>().First(b => b.Text == StringLocalizer.Localize("{Ok}")).PerformClick();

        Assert.True(hiddenWhilePreviewing);
        var centres = Centres(doc);
        // 11 plus the offset 2 gives 13 along each circle's normal; the 0.3 tolerance absorbs the
        // faceting.
        AssertNear(new Vector3d(0, 0, 13), new Vector3d(centres[0]), 0.3);
        AssertNear(new Vector3d(13, 0, 0), new Vector3d(centres[1]), 0.3);
        Assert.All(doc.Objects, o => Assert.False(o.IsHidden));
    }

    [Fact]
    public void DraggingAlongTheConstructionPlanesYAxisSetsTheOffsetAndARightClickAppliesIt()
    {
        var doc = SphereDoc();
        SettingsDialog<NormalMoveSettings> shown = null;
        TestHost.RunBehindLicence(new NormalMoveCommand(), dialog => shown = dialog, "1", "2 3");
        var view = doc.Views.ActiveView;
        var anchor = new System.Drawing.Point(400, 300);

        // 30 pixels up the view is 3 units along the construction plane's Y axis.
        MouseCallback.Send(MouseCallback.Kind.Down, MouseButton.Left, view, anchor);
        MouseCallback.Send(MouseCallback.Kind.Move, MouseButton.Left, view, new System.Drawing.Point(400, 270));
        MouseCallback.Send(MouseCallback.Kind.Up, MouseButton.Left, view, new System.Drawing.Point(400, 270));
        // The offset is read before the right click that applies it.
        var dialogOffset = shown.Settings.Offset;
        Click(MouseButton.Right, anchor);

        Assert.Equal(3, dialogOffset, 4);
        var centres = Centres(doc);
        // 11 plus the dragged offset of 3 gives 14.
        AssertNear(new Vector3d(0, 0, 14), new Vector3d(centres[0]), 0.3);
        AssertNear(new Vector3d(14, 0, 0), new Vector3d(centres[1]), 0.3);
    }

    [Fact]
    public void EachObjectTakesTheSurfacePointAndNormalUnderItsCentre()
    {
        var doc = SphereDoc();
        var surface = PointProviders.CreateProvider(new Rhino.DocObjects.ObjRef(doc.Objects.First()));
        var beside = new Rhino.DocObjects.ObjRef(doc.Objects.Last());
        // The circle at 11,0,0 projects to about 10,0,0 on the sphere, where the normal is +X.
        var basePoint = surface.ClosestPoint(beside.Geometry().GetBoundingBox(true).Center);

        var moved = new MovedObject(beside, basePoint, surface.NormalAt(basePoint));

        AssertNear(new Vector3d(10, 0, 0), new Vector3d(moved.BasePoint), 0.01);
        AssertNear(new Vector3d(1, 0, 0), moved.Normal, 0.01);
        // GetTransform(2.5) moves the origin 2.5 along that normal, to 2.5,0,0.
        AssertNear(new Vector3d(2.5, 0, 0), new Vector3d(moved.GetTransform(2.5f) * Point3d.Origin), 0.01);
    }

    [Fact]
    public void ARefreshMovesThePreviewMeshesWithTheObject()
    {
        var doc = SphereDoc();
        var sphere = doc.Objects.First();
        var moved = new MovedObject(new Rhino.DocObjects.ObjRef(sphere), Point3d.Origin, Vector3d.ZAxis);

        // A +5 Z translation lifts the sphere's top from 10 to 15, and the preview mesh must
        // follow it.
        moved.RefreshAfterTransform(doc, sphere.Id, PointProviders.CreateProvider(new Rhino.DocObjects.ObjRef(sphere)), Transform.Translation(0, 0, 5));

        Assert.Equal(15, moved.PreviewMeshes.Single().GetBoundingBox(true).Max.Z, 6);
    }

    [Fact]
    public void CancelPutsTheObjectsBackUnmoved()
    {
        var doc = SphereDoc();
        var before = Centres(doc);
        SettingsDialog<NormalMoveSettings> shown = null;

        TestHost.RunBehindLicence(new NormalMoveCommand(), dialog =>
        {
            shown = dialog;
            dialog.Children.OfType<NumericStepper>().Single().Value = 4;
        }, "1", "2 3");
        // Cancelling must leave every centre unmoved and nothing hidden.
        shown.Close(DialogResult.Cancel);

        Assert.Equal(before, Centres(doc));
        Assert.All(doc.Objects, o => Assert.False(o.IsHidden));
    }
}
