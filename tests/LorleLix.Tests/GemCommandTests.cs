/*
 * Tests the gem creator commands, block registration, generator transforms and the gem preview
 * conduit, each against a fresh empty document. A command test runs through
 * TestHost.RunBehindLicence with two inputs: a callback that sets the settings dialog's controls,
 * and the scripted answers to the command's prompts. The test then inspects what landed in
 * doc.Objects. Size and AssertNear are imported statically by the other test classes, so changing
 * their signatures or the control order they rely on breaks those files too.
 */
using Eto.Forms;
using LorleLix.Common.Blocks;
using LorleLix.Common.Geometry;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.GemCreator.Base;
using LorleLix.Subcommands.GemCreator.Gems;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace LorleLix.Tests;

public class GemCommandTests
{
    /// <summary>Sets length, width, depth and block mode through the dialog's own controls.</summary>
    internal static Action<SettingsDialog<GemSettings>> Size(double length, double width, double depth, bool blockMode) => dialog =>
    {
        var steppers = dialog.Children.OfType<NumericStepper>().ToList();
        steppers[0].Value = length;
        steppers[1].Value = width;
        steppers[2].Value = depth;
        dialog.Children.OfType<CheckBox>().Single().Checked = blockMode;
    };

    [Fact]
    public void PearshapeIsPlacedAsABlockAtTheLastPointWithTheAskedSize()
    {
        var doc = TestHost.EmptyDoc();

        // Two points are picked before the empty answer ends input, and the assertions expect the
        // stone at the second pick, 5,7,0.
        var result = TestHost.RunBehindLicence(new GemPearshapeCommand(), Size(10, 6, 4, true), "1,2,0", "5,7,0", "");

        Assert.Equal(Result.Success, result);
        // In block mode the whole gem is a single instance object, so its mesh is found inside the
        // instance definition.
        var instance = Assert.IsType<InstanceObject>(Assert.Single(doc.Objects));
        var mesh = instance.InstanceDefinition.GetObjects().Select(o => o.Geometry).OfType<Mesh>().Single();
        // Taking the definition mesh's box through InstanceXform gives its placed, world-space
        // extent: width on X, length on Y, depth on Z.
        var box = mesh.GetBoundingBox(instance.InstanceXform);
        AssertNear(new Vector3d(6, 10, 4), box.Max - box.Min);
        // The unit stone's length runs from -0.5 to 1.1, so the pick point sits 0.5/1.6 of the way along.
        AssertNear(new Vector3d(5, 7 - 10 * 0.5 / 1.6, 0), new Vector3d(box.Min.X + 3, box.Min.Y, 0));
    }

    [Fact]
    public void WithoutBlockModeTheGemIsAMeshAndACurve()
    {
        var doc = TestHost.EmptyDoc();

        var result = TestHost.RunBehindLicence(new GemOvalCommand(), Size(8, 5, 3, false), "2,3,0", "");

        Assert.Equal(Result.Success, result);
        // Without block mode the gem arrives as exactly one loose mesh and one curve, the girdle
        // outline.
        var mesh = doc.Objects.Select(o => o.Geometry).OfType<Mesh>().Single();
        var girdle = doc.Objects.Select(o => o.Geometry).OfType<Curve>().Single();
        var box = mesh.GetBoundingBox(true);
        AssertNear(new Vector3d(5, 8, 3), box.Max - box.Min);
        // The girdle curve's box centre equals the pick point 2,3,0, so the stone is centred on
        // the click in plan.
        AssertNear(new Vector3d(2, 3, 0), new Vector3d(girdle.GetBoundingBox(true).Center));
    }

    [Fact]
    public void EscapeAddsNothing()
    {
        var doc = TestHost.EmptyDoc();

        // A null callback leaves the dialog untouched. Answering Escape after the first point
        // cancels the whole run, so nothing may be left behind.
        var result = TestHost.RunBehindLicence(new GemHeartCommand(), null, "1,1,0", "Escape");

        Assert.Equal(Result.Cancel, result);
        Assert.Empty(doc.Objects);
    }

    [Fact]
    public void BlockDefinitionsAreReusedByNameExceptForGemOnSurface()
    {
        var doc = TestHost.EmptyDoc();
        var gem = new GemOvalGenerator();
        var onSurface = new NamedCreator("gem_on_surface");

        // Both oval calls share a geometry name, so the second call reuses the first definition.
        // The creator named gem_on_surface gets a new definition each time, and its member objects
        // take their colour from the parent instance.
        var first = (InstanceObject)doc.Objects.FindId(BlockManager.AddOrRegisterBlock(doc, gem, Transform.Identity));
        var second = (InstanceObject)doc.Objects.FindId(BlockManager.AddOrRegisterBlock(doc, gem, Transform.Translation(5, 0, 0)));
        var third = (InstanceObject)doc.Objects.FindId(BlockManager.AddOrRegisterBlock(doc, onSurface, Transform.Identity));
        var fourth = (InstanceObject)doc.Objects.FindId(BlockManager.AddOrRegisterBlock(doc, onSurface, Transform.Identity));

        Assert.Same(first.InstanceDefinition, second.InstanceDefinition);
        Assert.NotSame(third.InstanceDefinition, fourth.InstanceDefinition);
        Assert.All(third.InstanceDefinition.GetObjects(), o => Assert.Equal(ObjectColorSource.ColorFromParent, o.Attributes.ColorSource));
    }

    [Fact]
    public void AGemOnATiltedUpKeepsItsWidthLengthAndDepthAlongTheTiltedAxes()
    {
        var up = new Vector3d(0, -1, 1);
        up.Unitize();
        var generator = new GemOvalGenerator();
        // CreateGeometry yields the unit stone, before any sizing transform.
        var mesh = generator.CreateGeometry(TestHost.EmptyDoc()).OfType<Mesh>().Single();

        // Turning the placed gem back from up onto Z must show the asked 4 wide, 8 long, 2 deep.
        var box = mesh.GetBoundingBox(Transform.Rotation(up, Vector3d.ZAxis, Point3d.Origin) * generator.CreateTransform(new Vector3d(10, 0, 0), up, 8, 4, 2));
        AssertNear(new Vector3d(4, 8, 2), box.Max - box.Min);
    }

    [Fact]
    public void APreviewOfAGemWithoutAGirdleDrawsItsMesh()
    {
        var doc = TestHost.EmptyDoc();
        // The girdle is null, so the preview can only draw the mesh. The conduit is disabled right
        // after the redraw so it does not draw into later tests.
        var conduit = new Subcommands.GemCreator.GemPreviewConduit { Gem = new GemModel(new GemOvalGenerator().GenerateGem().Mesh, null), Enabled = true };

        doc.Views.Redraw();
        conduit.Enabled = false;

        // Exactly one drawn item, of kind MeshWires, means a null girdle is skipped rather than
        // drawn or thrown on.
        Assert.Equal("MeshWires", Assert.Single(doc.Views.LastDrawn.Drawn).Kind);
    }

    internal static void AssertNear(Vector3d expected, Vector3d actual, double tolerance = 1e-6)
    {
        // Compares squared lengths to avoid a square root: with the default 1e-6, a distance of up
        // to 1e-6 passes.
        Assert.True((expected - actual).SquareLength <= tolerance * tolerance, $"expected {expected}, found {actual}");
    }

    /// <summary>
    /// Produces the same oval geometry under any name, so the block test shows that reuse is
    /// decided by GeometryName alone.
    /// </summary>
    private sealed class NamedCreator(string name) : IGeometryCreator
    {
        public string GeometryName => name;

        public GeometryBase[] CreateGeometry(RhinoDoc doc) => new GemOvalGenerator().CreateGeometry(doc);
    }
}
