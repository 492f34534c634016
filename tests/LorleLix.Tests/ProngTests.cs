/*
 * Tests the prong command on a flat surface. Clicks place prong meshes tagged with user strings
 * giving the object type, the command and the source surface id. A click on an existing prong
 * picks it up and the next click moves it. Escape while carrying one puts it back, and flip turns
 * a prong below the surface. MeshGenerator.CreateProng is also checked directly for its minimum
 * sizes and cap scaling.
 */
using Eto.Forms;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.Cutter;
using LorleLix.Subcommands.Prong;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LorleLix.Tests.GemCommandTests;

namespace LorleLix.Tests;

public class ProngTests
{
    /// <summary>An empty document holding a flat 10 by 10 surface lofted between two lines, facing up.</summary>
    internal static Rhino.RhinoDoc FlatSurfaceDoc()
    {
        var doc = TestHost.EmptyDoc();
        var edges = new Curve[]
        {
            new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0) }),
            new PolylineCurve(new[] { new Point3d(0, 10, 0), new Point3d(10, 10, 0) }),
        };
        // Lofting two parallel lines gives a planar 10 by 10 face at z 0.
        doc.Objects.AddBrep(Brep.CreateFromLoft(edges, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0]);
        return doc;
    }

    /// <summary>
    /// Uses steppers 2 to 4 for diameter, top length and bottom length. Single requires exactly one
    /// check box, the flip option.
    /// </summary>
    private static Action<SettingsDialog<ProngSettings>> Settings(double diameter, double topLength, double bottomLength, bool flip = false) => dialog =>
    {
        var steppers = dialog.Children.OfType<NumericStepper>().ToList();
        steppers[2].Value = diameter;
        steppers[3].Value = topLength;
        steppers[4].Value = bottomLength;
        dialog.Children.OfType<CheckBox>().Single().Checked = flip;
    };

    /// <summary>
    /// Prongs are told apart from the surface only by this user string.
    /// </summary>
    private static List<RhinoObject> Prongs(Rhino.RhinoDoc doc) =>
        doc.Objects.Where(o => o.Attributes.GetUserString("LorleLix.ObjectType") == "Prong").ToList();

    [Fact]
    public void ClicksPlaceTaggedProngsAndAClickOnOneMovesIt()
    {
        var doc = FlatSurfaceDoc();
        var surfaceId = doc.Objects.First().Id;

        // Traced: 2,2 and 6,6 each place a prong. A second 2,2 hits the first prong and picks it
        // up, and 8,2 drops it there, so the two prongs end at 6,6 and 8,2.
        TestHost.RunBehindLicence(new ProngCommand(), Settings(0.8, 1, 0.2), "1", "2,2,0", "6,6,0", "2,2,0", "8,2,0", "Escape");

        var prongs = Prongs(doc);
        Assert.Equal(2, prongs.Count);
        Assert.All(prongs, p =>
        {
            Assert.Equal("JTProng", p.Attributes.GetUserString("LorleLix.Command"));
            Assert.Equal(surfaceId.ToString(), p.Attributes.GetUserString("LorleLix.SourceObjectId"));
        });
        var boxes = prongs.Select(p => p.Geometry.GetBoundingBox(true)).OrderBy(b => b.Center.X).ToList();
        // Diameter 0.8, from 0.2 below the surface to 1 above it, topped by a cap of the radius.
        AssertNear(new Vector3d(6, 6, 0), new Vector3d(boxes[0].Center.X, boxes[0].Center.Y, 0), 1e-3);
        AssertNear(new Vector3d(8, 2, 0), new Vector3d(boxes[1].Center.X, boxes[1].Center.Y, 0), 1e-3);
        // Height 1.6 is 0.2 below the surface, plus 1 above it, plus a cap of radius 0.4.
        AssertNear(new Vector3d(0.8, 0.8, 1.6), boxes[0].Max - boxes[0].Min, 1e-3);
        Assert.Equal(-0.2, boxes[0].Min.Z, 6);
    }

    [Fact]
    public void EscapeWhileCarryingAProngShowsItAgainWhereItWas()
    {
        var doc = FlatSurfaceDoc();

        // The second 2,2 picks up the prong just placed. Escape must leave it visible at its old
        // spot.
        TestHost.RunBehindLicence(new ProngCommand(), null, "1", "2,2,0", "2,2,0", "Escape");

        var prong = Assert.Single(Prongs(doc));
        var box = prong.Geometry.GetBoundingBox(true);
        Assert.False(prong.IsHidden);
        AssertNear(new Vector3d(2, 2, 0), new Vector3d(box.Center.X, box.Center.Y, 0), 1e-3);
    }

    [Fact]
    public void FlipProngTurnsTheProngBelowTheSurface()
    {
        var doc = FlatSurfaceDoc();

        TestHost.RunBehindLicence(new ProngCommand(), Settings(0.5, 0.5, 0.1, flip: true), "1", "3,3,0", "Escape");

        var box = Assert.Single(Prongs(doc)).Geometry.GetBoundingBox(true);
        // Flipped, the 0.1 bottom length now rises above the surface, and the 0.5 top plus a 0.25
        // cap hang below it, to -0.75.
        Assert.Equal(0.1, box.Max.Z, 6);
        Assert.Equal(-0.75, box.Min.Z, 6);
    }

    [Fact]
    public void APickedProngReopensItsSourceSurface()
    {
        var doc = FlatSurfaceDoc();
        TestHost.RunBehindLicence(new ProngCommand(), null, "1", "2,2,0", "Escape");

        // The second run answers its first prompt differently and clicks 5,5. Afterwards there is
        // still one prong, now at 5,5.
        TestHost.RunBehindLicence(new ProngCommand(), null, "2", "5,5,0", "Escape");

        var box = Assert.Single(Prongs(doc)).Geometry.GetBoundingBox(true);
        AssertNear(new Vector3d(5, 5, 0), new Vector3d(box.Center.X, box.Center.Y, 0), 1e-3);
    }

    [Fact]
    public void CreateProngRaisesSizesToTheMinimumAndScalesTheCap()
    {
        TestHost.Load();

        // Zero sizes are raised to minimums of 0.01 across and 0.025 in height.
        var thin = MeshGenerator.CreateProng(Point3d.Origin, Vector3d.ZAxis, new ProngSettings { Diameter = 0, TopLength = 0, BottomLength = 0, CapHeight = 1 }).GetBoundingBox(true);
        var halfCap = MeshGenerator.CreateProng(Point3d.Origin, Vector3d.ZAxis, new ProngSettings { Diameter = 2, TopLength = 3, BottomLength = 1, CapHeight = 0.5 }).GetBoundingBox(true);

        AssertNear(new Vector3d(0.01, 0.01, 0.025), thin.Max - thin.Min, 1e-9);
        // CapHeight 0.5 halves the cap of radius 1, so the top reaches 3 + 0.5 and the bottom -1.
        Assert.Equal(3 + 1 * 0.5, halfCap.Max.Z, 6);
        Assert.Equal(-1, halfCap.Min.Z, 6);
    }
}
