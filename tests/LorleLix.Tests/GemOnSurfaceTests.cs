/*
 * Tests the gem-on-surface command on a flat mesh. The command places round gems or placeholder
 * circles at picked points, removes one when a click falls inside it, and refuses overlapping
 * circles. Each gem's data is stored in the object's user dictionary, and GemTransform seats a
 * stone by its girdle or its table. Stored reads that data back through
 * GemDataStorage.IterateGems, so most checks look at the stored GemData rather than at the
 * geometry.
 */
using Eto.Forms;
using LorleLix.Common.Settings;
using LorleLix.Common.Storage;
using LorleLix.Subcommands.GemOnSurface;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;
using static LorleLix.Tests.GemCommandTests;

namespace LorleLix.Tests;

public class GemOnSurfaceTests
{
    /// <summary>An empty document holding one flat 20 by 20 mesh on world XY, facing up.</summary>
    private static Rhino.RhinoDoc FlatMeshDoc()
    {
        var doc = TestHost.EmptyDoc();
        var mesh = new Mesh();
        mesh.Vertices.Add(-10, -10, 0);
        mesh.Vertices.Add(10, -10, 0);
        mesh.Vertices.Add(10, 10, 0);
        mesh.Vertices.Add(-10, 10, 0);
        mesh.Faces.AddFace(0, 1, 2, 3);
        doc.Objects.Add(mesh);
        return doc;
    }

    /// <summary>
    /// Depends on control order: the first combo box is the creation mode, the first check box
    /// places a gem on a clicked circle, and the third stepper is the diameter.
    /// </summary>
    private static Action<SettingsDialog<GemOnSurfaceSettings>> Settings(double diameter, bool circleMode = false, bool placeGemOnCircle = false) => dialog =>
    {
        dialog.Children.OfType<ComboBox>().First().SelectedIndex = circleMode ? GemOnSurfaceSettings.CreateCircle : GemOnSurfaceSettings.CreateGem;
        dialog.Children.OfType<CheckBox>().First().Checked = placeGemOnCircle;
        dialog.Children.OfType<NumericStepper>().ElementAt(2).Value = diameter;
    };

    /// <summary>
    /// Entries of any other kind are dropped, so round gems and placeholder circles can be counted
    /// separately.
    /// </summary>
    private static List<GemData> Stored(Rhino.RhinoDoc doc, GemKind kind) =>
        GemDataStorage.IterateGems(doc).Select(g => g.gemData).Where(g => g.GemKind == kind).ToList();

    [Fact]
    public void PicksAddGemsOnTheSurfaceAndAClickInsideOneRemovesIt()
    {
        var doc = FlatMeshDoc();

        // Traced with diameter 3, so radius 1.5: picks at 2,2 and 9,9 add gems. The pick at 2.5,2
        // lies 0.5 from the first gem, inside its radius, and removes it, leaving only the gem at
        // 9,9.
        var result = TestHost.RunBehindLicence(new GemOnSurfaceCommand(), Settings(3), "1", "2,2,1", "9,9,0", "2.5,2,0", "");

        Assert.Equal(Result.Success, result);
        var gem = Assert.Single(Stored(doc, GemKind.Round));
        AssertNear(new Vector3d(9, 9, 0), new Vector3d(gem.Origin));
        Assert.Equal(Vector3d.ZAxis, gem.Normal);
        Assert.Equal(3, gem.Diameter);
        // Settings never sets clearance, so 0.1 is the value the dialog starts with.
        Assert.Equal(0.1, gem.Clearance);
        // Two objects remain: the surface mesh and the surviving gem.
        Assert.Equal(2, doc.Objects.Count());
    }

    [Fact]
    public void CircleModeRefusesOverlapsAndRemovesACircleClickedInside()
    {
        var doc = FlatMeshDoc();

        // Circle radii are 1.5 each. The circle at 0,0 is placed; 0.5,0 later falls inside it and
        // removes it, so the circle at 3.01 is the only one left.
        TestHost.RunBehindLicence(new GemOnSurfaceCommand(), Settings(3, circleMode: true), "1", "0,0,0", "3,0,0", "3.01,0,0", "0.5,0,0", "Escape");

        // 3 is closer than the two radii plus 0.005 and is refused; 3.01 is just far enough.
        var circle = Assert.Single(Stored(doc, GemKind.GemPlaceholderCircle));
        AssertNear(new Vector3d(3.01, 0, 0), new Vector3d(circle.Origin));
        Assert.Empty(Stored(doc, GemKind.Round));
    }

    [Fact]
    public void PlaceGemOnCircleAddsAGemAtTheClickedCirclesCentre()
    {
        var doc = FlatMeshDoc();

        // With diameter 2 the circle at 4,4 has radius 1, so 4.5,4 lies inside it. With
        // placeGemOnCircle set, that click adds a round gem at the circle's centre and keeps the
        // circle instead of removing it.
        TestHost.RunBehindLicence(new GemOnSurfaceCommand(), Settings(2, circleMode: true, placeGemOnCircle: true), "1", "4,4,0", "4.5,4,0", "Escape");

        Assert.Single(Stored(doc, GemKind.GemPlaceholderCircle));
        AssertNear(new Vector3d(4, 4, 0), new Vector3d(Assert.Single(Stored(doc, GemKind.Round)).Origin));
    }

    [Fact]
    public void GemDataRoundTripsAndUnreadableDataIsSkipped()
    {
        var doc = TestHost.EmptyDoc();
        var data = new GemData { Origin = new Point3d(1, 2, 3), Normal = new Vector3d(0, 1, 0), GemKind = GemKind.Round, Diameter = 2.5, Clearance = 0.2 };
        // Three circles: one saved properly, one holding malformed XML text under the gem data
        // key, and one holding an integer under that key.
        var good = doc.Objects.FindId(doc.Objects.AddCircle(new Circle(Plane.WorldXY, 1)));
        var bad = doc.Objects.FindId(doc.Objects.AddCircle(new Circle(Plane.WorldXY, 2)));
        var notText = doc.Objects.FindId(doc.Objects.AddCircle(new Circle(Plane.WorldXY, 3)));

        GemDataStorage.Save(good, data);
        bad.Attributes.UserDictionary["jt_gem_data"] = "<GemData><Diameter>x</Diameter>";
        notText.Attributes.UserDictionary["jt_gem_data"] = 42;
        // Capture returns the enumerated gems together with the console output, so the warning
        // text can be checked.
        var (gems, output) = TestHost.Capture(() => GemDataStorage.IterateGems(doc).ToList());

        var loaded = Assert.Single(gems).gemData;
        // Comparing tuples checks all five stored fields in one assertion.
        Assert.Equal((data.Origin, data.Normal, data.GemKind, data.Diameter, data.Clearance), (loaded.Origin, loaded.Normal, loaded.GemKind, loaded.Diameter, loaded.Clearance));
        Assert.Contains("Failed to load gem data", output);
    }

    [Fact]
    public void TableToSurfaceSinksTheGemAndFlipTurnsIt()
    {
        // For a diameter 2 stone in these tests, the table lies 0.16 above the girdle centre.
        var table = new Point3d(0, 0, 0.16);
        var girdleCentre = Point3d.Origin;

        var onGirdle = GemTransform.CreateTransform(Point3d.Origin, Vector3d.ZAxis, 2, GemOnSurfaceSettings.GirdleToSurface, false, 0);
        var onTable = GemTransform.CreateTransform(Point3d.Origin, Vector3d.ZAxis, 2, GemOnSurfaceSettings.TableToSurface, false, 0);
        var flipped = GemTransform.CreateTransform(Point3d.Origin, Vector3d.ZAxis, 2, GemOnSurfaceSettings.TableToSurface, true, 0);

        // In girdle mode the girdle centre lands on the surface point. In table mode the table
        // does. Flipped, the table still lands on the point but the girdle centre ends 0.32 above
        // it.
        AssertNear(Vector3d.Zero, new Vector3d(onGirdle * girdleCentre));
        AssertNear(Vector3d.Zero, new Vector3d(onTable * table));
        AssertNear(Vector3d.Zero, new Vector3d(flipped * table));
        AssertNear(new Vector3d(0, 0, 0.32), new Vector3d(flipped * girdleCentre));
    }
}
