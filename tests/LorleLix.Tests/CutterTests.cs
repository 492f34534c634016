/*
 * Tests for the cutter command and the code behind it. The command tests build a document through
 * TestHost, answer the pick prompt with 1-based object positions, and close the settings dialog
 * with OK or with a right click; they then check the solids that were added. The other tests give
 * an oval gem mesh centred at the origin to GemAnalyzer, or a GemInfo and CutterSettings to
 * MeshGenerator, and check the measurements, the clamping of settings and the shape of the Brep.
 */
using System.Reflection;
using Eto.Forms;
using LorleLix.Common.Analysis;
using LorleLix.Common.Blocks;
using LorleLix.Common.Settings;
using LorleLix.Common.Utils;
using LorleLix.Subcommands.Cutter;
using LorleLix.Subcommands.GemCreator.Gems;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;
using static LorleLix.Tests.GemCommandTests;

namespace LorleLix.Tests;

public class CutterTests
{
    /// <summary>An oval gem mesh 8 long, 6 wide and 3.3 deep, its girdle centred at the point.</summary>
    private static Mesh OvalMesh(double x, double y)
    {
        var generator = new GemOvalGenerator();
        var mesh = generator.GenerateGem().Mesh;
        mesh.Transform(generator.CreateTransform(new Vector3d(x, y, 0), Vector3d.ZAxis, 8, 6, 3.3));
        return mesh;
    }

    private static GemInfo OvalGem() => GemAnalyzer.InferGemFromMesh(OvalMesh(0, 0));

    [Fact]
    public void OkAddsAClosedCutterAroundEachGem()
    {
        var doc = TestHost.EmptyDoc();
        TestHost.RunBehindLicence(new GemPearshapeCommand(), Size(9, 6, 4, true), "0,0,0", "");
        doc.Objects.Add(OvalMesh(20, 0));
        // The boxes are taken before the command runs and in document order: the pear-shaped block
        // instance first, the oval mesh last. The loop below zips them with the cutters, so it
        // needs the cutters in that same order.
        var girdles = new[]
        {
            ((Rhino.DocObjects.InstanceObject)doc.Objects.First()).Geometry.GetBoundingBox(true),
            doc.Objects.Last().Geometry.GetBoundingBox(true),
        };
        SettingsDialog<CutterSettings> shown = null;

        // "1 2" picks the first two objects by position. The captured dialog is closed with OK
        // only after the command has returned, and the solids are checked after that.
        var result = TestHost.RunBehindLicence(new CutterCommand(), dialog => shown = dialog, "1 2");
        shown.Close(DialogResult.Ok);

        Assert.Equal(Result.Success, result);
        var cutters = doc.Objects.Select(o => o.Geometry).OfType<Brep>().ToList();
        Assert.Equal(2, cutters.Count);
        Assert.All(cutters, c => Assert.True(c.IsSolid));
        foreach (var (cutter, gem) in cutters.Zip(girdles))
        {
            var box = cutter.GetBoundingBox(true);
            var girdleCentre = new Point3d(gem.Center.X, gem.Center.Y, 0);
            // Each cutter must surround the girdle centre at height 0, reach lower than 0.5 above
            // the gem's lowest point, and rise above 0.
            Assert.True(box.Contains(girdleCentre) && box.Min.Z < gem.Min.Z + 0.5 && box.Max.Z > 0);
        }
    }

    [Fact]
    public void ARightClickClosesWithOkAndAnObjectWithoutAMeshIsSkipped()
    {
        var doc = TestHost.EmptyDoc();
        doc.Objects.Add(OvalMesh(0, 0));
        // A block that holds only a curve has no mesh, so the second pick is the one expected to
        // be skipped.
        BlockManager.AddOrRegisterBlock(doc, "curve_only", new GeometryBase[] { new Circle(Plane.WorldXY, 1).ToNurbsCurve() }, Transform.Identity);

        // No dialog callback is given, and output is captured only while the command runs, so the
        // skip message is written before the right click.
        var (result, output) = TestHost.Capture(() => TestHost.RunBehindLicence(new CutterCommand(), null, "1 2"));
        // A right button down then up in the active view goes to each enabled mouse callback and
        // is expected to close the dialog with OK.
        MouseCallback.Send(MouseCallback.Kind.Down, MouseButton.Right, doc.Views.ActiveView, new System.Drawing.Point(10, 10));
        MouseCallback.Send(MouseCallback.Kind.Up, MouseButton.Right, doc.Views.ActiveView, new System.Drawing.Point(10, 10));

        Assert.Equal(Result.Success, result);
        Assert.Contains("skipped 1 unsupported", output);
        Assert.Single(doc.Objects.Select(o => o.Geometry).OfType<Brep>());
    }

    [Fact]
    public void AnalyzerFindsTheAxisDiameterAndDepths()
    {
        TestHost.Load();

        var gem = OvalGem();

        AssertNear(Vector3d.ZAxis, gem.Normal);
        // A diameter of 7 is the mean of the oval's length 8 and width 6.
        Assert.Equal(7, gem.Diameter, 6);
        // The two depths add up to the full 3.3. Below, 3.3 * 0.44 / 0.6 is 2.42, and with
        // precision 1 both sides are rounded to one decimal before they are compared.
        Assert.Equal(3.3, gem.DepthUp + gem.DepthDown, 6);
        // The girdle is searched in steps of 0.01 and lies at 0.44 of the unit depth below the table.
        Assert.Equal(3.3 * 0.44 / 0.6, gem.DepthDown, 1);
    }

    [Fact]
    public void SanitizeSettingsClampsEachValue()
    {
        var sanitize = typeof(MeshGenerator).GetMethod("SanitizeSettings", BindingFlags.NonPublic | BindingFlags.Static);
        var settings = new CutterSettings { GirdleThickness = 3, TopScale = 0, TopLength = 0.5, TopOffset = 2, BottomScale = -1, BottomLength = 5, BottomOffset = 4 };

        var clamped = (CutterSettings)sanitize.Invoke(null, new object[] { settings });

        // In order: thickness 3 becomes 1, top scale 0 becomes 0.01, top offset 2 becomes 0.5,
        // bottom scale -1 becomes 0, bottom length 5 stays 5, and bottom offset 4 becomes 1. Top
        // length is not checked.
        Assert.Equal(new[] { 1.0, 0.01, 0.5, 0.0, 5.0, 1.0 },
            new[] { clamped.GirdleThickness, clamped.TopScale, clamped.TopOffset, clamped.BottomScale, clamped.BottomLength, clamped.BottomOffset });
    }

    [Fact]
    public void ABottomScaleOfZeroEndsInOnePointOnTheAxis()
    {
        TestHost.Load();
        var gem = OvalGem();

        var cutter = MeshGenerator.CreateCutter(gem, new CutterSettings { BottomScale = 0, BottomLength = 2 });

        var points = Mesh.CreateFromBrep(cutter, MeshingParameters.FastRenderMesh).SelectMany(m => Enumerable.Range(0, m.Vertices.Count).Select(i => new Point3d(m.Vertices[i].X, m.Vertices[i].Y, m.Vertices[i].Z))).ToList();
        var lowest = points.Min(p => p.Z);
        Assert.Equal(gem.Origin.Z - gem.DepthDown - 2, lowest, 4);
        // A bottom scale of 0 ends in a tip 2 below the gem's lower depth. Every vertex at that
        // height lies on the Z axis, within 1e-4 as |x|+|y|.
        Assert.All(points.Where(p => p.Z < lowest + 1e-6), p => Assert.True(Math.Abs(p.X) + Math.Abs(p.Y) < 1e-4));
        Assert.True(cutter.IsSolid);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void PolygonBottomsStartWhereTheGirdleStarts(int bottomShape)
    {
        TestHost.Load();

        var cutter = MeshGenerator.CreateCutter(OvalGem(), new CutterSettings { BottomShape = bottomShape });

        // The bottom shell runs from the lower girdle ring through the two bottom rings.
        var bottomShell = Mesh.CreateFromBrep(cutter, MeshingParameters.FastRenderMesh)[1];
        // The shell is read as three rings of equal size stored one after another. For example, 99
        // vertices give 33 columns, and a vertex sits at index row * 33 + column.
        var columns = bottomShell.Vertices.Count / 3;
        double Angle(int row, int column)
        {
            var p = bottomShell.Vertices[row * columns + column];
            return Math.Atan2(p.Y, p.X);
        }

        // Columns 0, a quarter and a half of the way round are checked (0, 8 and 16 when there are
        // 33). Each must sit at the same angle on the girdle ring and on the last bottom ring.
        foreach (var column in new[] { 0, (columns - 1) / 4, (columns - 1) / 2 })
        {
            Assert.Equal(Angle(0, column), Angle(2, column), 4);
        }
    }
}
