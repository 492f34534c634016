/*
 * Checks that the princess command places a block of the requested size centred on the pick point.
 * It also checks that each of four generators builds a closed mesh whose faces point outward.
 * Transformed by the generator's own CreateTransform at its default sizes, that mesh must have
 * exactly those sizes.
 */
using LorleLix.Subcommands.GemCreator.Base;
using LorleLix.Subcommands.GemCreator.Gems;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LorleLix.Tests.GemCommandTests;

namespace LorleLix.Tests;

public class KernelGemTests
{
    [Fact]
    public void PrincessIsPlacedWithTheAskedSize()
    {
        var doc = TestHost.EmptyDoc();

        var result = TestHost.RunBehindLicence(new GemPrincessCommand(), Size(7, 6, 5, true), "3,4,0", "");

        Assert.Equal(Result.Success, result);
        var instance = Assert.IsType<InstanceObject>(Assert.Single(doc.Objects));
        var box = instance.Geometry.GetBoundingBox(true);
        // Width 6 lies along X and length 7 along Y.
        AssertNear(new Vector3d(6, 7, 5), box.Max - box.Min);
        AssertNear(new Vector3d(3, 4, 0), new Vector3d(box.Center.X, box.Center.Y, 0));
    }

    /// <summary>
    /// Each generator listed here becomes one run of the theory below.
    /// </summary>
    public static TheoryData<IGemGenerator> Generators => new()
    {
        new GemCushionGenerator(), new GemEmeraldGenerator(), new GemMarquiseGenerator(), new GemPrincessGenerator(),
    };

    [Theory]
    [MemberData(nameof(Generators))]
    public void ManagedStoneIsClosedFacesOutAndHasTheDefaultSize(IGemGenerator generator)
    {
        // The plugin is loaded before any mesh is generated.
        TestHost.Load();
        var mesh = generator.GenerateGem().Mesh;
        mesh.Transform(generator.CreateTransform(Vector3d.Zero, Vector3d.ZAxis, generator.DefaultLength, generator.DefaultWidth, generator.DefaultDepth));

        // Null from GetNakedEdges means the mesh has no open edges.
        Assert.Null(mesh.GetNakedEdges());
        var box = mesh.GetBoundingBox(true);
        AssertNear(new Vector3d(generator.DefaultWidth, generator.DefaultLength, generator.DefaultDepth), box.Max - box.Min);
        foreach (var direction in new[] { new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1) })
        {
            foreach (var sign in new[] { 1.0, -1.0 })
            {
                // A point 100 units out along each signed axis must see an outward normal at the
                // closest mesh point. An inward face gives a negative dot product.
                var far = box.Center + direction * (100 * sign);
                var normal = mesh.NormalAt(mesh.ClosestMeshPoint(far, 0));
                Assert.True(normal * (far - box.Center) > 0, $"{generator.GeometryName} faces inward towards {direction * sign}");
            }
        }
    }
}
