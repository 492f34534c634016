/*
 * Tests the gem report. GemReportBuilder groups stored gem data into rows by kind and diameter,
 * GemReportWindow lists those rows, and GemReportConduit shades the meshes of the selected row's
 * gems. The first test wires the window's ReportEntrySelected event to the conduit by hand and
 * redraws, so that selecting or clearing a row changes what the views draw.
 */
using Eto.Forms;
using LorleLix.Common.Storage;
using LorleLix.Common.Utils;
using LorleLix.Subcommands.GemCreator.Gems;
using LorleLix.Subcommands.GemReport;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static LorleLix.Tests.GemCommandTests;

namespace LorleLix.Tests;

public class GemReportTests
{
    /// <summary>
    /// Adds an oval translated along X, as a block instance or a plain object, and saves GemData on
    /// it so that IterateGems will find it.
    /// </summary>
    private static RhinoObject AddGem(Rhino.RhinoDoc doc, GemKind kind, double diameter, double x, bool blockMode)
    {
        var id = doc.AddGeometry(new GemOvalGenerator(), Transform.Translation(x, 0, 0), blockMode);
        var obj = doc.Objects.FindId(id);
        GemDataStorage.Save(obj, new GemData { GemKind = kind, Diameter = diameter, Origin = new Point3d(x, 0, 0), Normal = Vector3d.ZAxis });
        return obj;
    }

    private static GemData Gem(double diameter, GemKind kind = GemKind.Round) => new() { GemKind = kind, Diameter = diameter };

    [Fact]
    public void SelectingARowHighlightsThatGroupsGems()
    {
        var doc = TestHost.EmptyDoc();
        // 2 and 2.00005 fall into one group and 3 forms its own. The placeholder circle appears in
        // no listed row.
        var small = new[] { AddGem(doc, GemKind.Round, 2, 0, false), AddGem(doc, GemKind.Round, 2.00005, 10, false) };
        AddGem(doc, GemKind.Round, 3, 20, false);
        AddGem(doc, GemKind.GemPlaceholderCircle, 2, 30, false);

        // As the command does once its licence check has passed.
        var window = new GemReportWindow(GemReportBuilder.Build(GemDataStorage.IterateGems(doc)));
        var conduit = new GemReportConduit { Enabled = true };
        window.ReportEntrySelected += (_, e) =>
        {
            // e is null when the selection is cleared. A null Highlight then leaves nothing shaded
            // on the next redraw.
            conduit.Highlight = e?.Gems;
            doc.Views.Redraw();
        };
        window.Show();
        var list = window.Children.OfType<ListBox>().Single();
        list.SelectedIndex = 0;
        // The shaded meshes are captured while row 0 is selected, before index -1 clears the
        // selection.
        var drawn = doc.Views.LastDrawn.Drawn.Where(d => d.Kind == "MeshShaded").Select(d => d.Geometry).ToList();
        list.SelectedIndex = -1;
        conduit.Enabled = false;

        // Each row reads kind, diameter to two decimals, and count, separated by tabs.
        Assert.Equal(new[] { "Round\t2.00\t2", "Round\t3.00\t1" }, list.Items.Select(i => i.Text));
        Assert.Equal(small.Select(o => o.Geometry.GetBoundingBox(true).Center), drawn.Select(m => ((Mesh)m).GetBoundingBox(true).Center));
        Assert.Empty(doc.Views.LastDrawn.Drawn);
    }

    [Fact]
    public void GroupsAreMatchedAgainstTheirFirstGemAndSortedByDiameter()
    {
        // Traced: 1.5 opens a group and 3 opens another. 1.50008 joins 1.5. 1.50015 is only
        // 0.00007 from 1.50008 yet opens a new group, because it is compared with the group's
        // first gem, 1.5. The placeholder circle and the null data add to no group.
        var entries = GemReportBuilder.Build(new (RhinoObject, GemData)[]
        {
            (null, Gem(1.5)), (null, Gem(3)), (null, Gem(1.50008)), (null, Gem(1.50015)),
            (null, Gem(1, GemKind.GemPlaceholderCircle)), (null, null),
        });

        Assert.Equal(new[] { 1.5, 1.50015, 3 }, entries.Select(e => e.Diameter));
        Assert.Equal(new[] { 2, 1, 1 }, entries.Select(e => e.Gems.Count));
    }

    [Fact]
    public void ABlockInstanceIsHighlightedAtItsInstanceTransform()
    {
        var doc = TestHost.EmptyDoc();
        var instance = (InstanceObject)AddGem(doc, GemKind.Round, 2, 7, true);
        // Highlight is handed the stored gems directly, skipping the window.
        var conduit = new GemReportConduit { Enabled = true, Highlight = GemDataStorage.IterateGems(doc).ToList() };

        doc.Views.Redraw();
        conduit.Enabled = false;

        var mesh = (Mesh)Assert.Single(doc.Views.LastDrawn.Drawn, d => d.Kind == "MeshShaded").Geometry;
        // Z is removed from the centre before comparing, so only the plan position at x 7 is
        // checked. Matching Max with the instance's own box shows the mesh is drawn at the
        // instance transform.
        AssertNear(new Vector3d(7, 0, 0), new Vector3d(mesh.GetBoundingBox(true).Center) - new Vector3d(0, 0, mesh.GetBoundingBox(true).Center.Z));
        Assert.Equal(instance.Geometry.GetBoundingBox(true).Max, mesh.GetBoundingBox(true).Max);
    }
}
