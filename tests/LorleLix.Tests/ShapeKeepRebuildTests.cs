/*
 * Tests the shape-keeping rebuild: the command replacing curves, and each CurveRebuilder step on
 * its own. The steps are finding defining points such as corners, decimating points that lie close
 * together, populating spans with evenly spaced points, and the full rebuild. A two-segment
 * polyline with a right angle at Corner serves as the shared input, and several tests compare the
 * rebuilt curve with the original by distance.
 */
using Eto.Forms;
using LorleLix.Common.Localization;
using LorleLix.Common.Settings;
using LorleLix.Subcommands.ShapeKeepRebuild;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace LorleLix.Tests;

public class ShapeKeepRebuildTests
{
    private static readonly Point3d Corner = new(5, 0, 0);

    /// <summary>
    /// A PolylineCurve takes its vertex index as parameter, so this one spans 0 to 2 and the corner
    /// lies at t = 1.
    /// </summary>
    private static Curve CornerPolyline() => new PolylineCurve(new[] { new Point3d(0, 0, 0), Corner, new Point3d(5, 5, 0) });

    [Fact]
    public void OkReplacesTheCurvesWithRebuiltOnesThatKeepTheCorner()
    {
        var doc = TestHost.EmptyDoc();
        // The polyline lies at z = 0 and the sine curve at z = 3, which later tells their rebuilt
        // versions apart.
        var originals = new[]
        {
            doc.Objects.Add(CornerPolyline()),
            doc.Objects.Add(Curve.CreateInterpolatedCurve(Enumerable.Range(0, 7).Select(i => new Point3d(i, Math.Sin(i), 3)), 3)),
        };
        SettingsDialog<RebuildSettings> shown = null;

        var result = TestHost.RunBehindLicence(new ShapeKeepRebuildCommand(), dialog => shown = dialog, "1 2");
        // OK is clicked after the run returns, since TestHost idles after the command and only
        // then is the modeless dialog shown and captured.
        shown.Children.OfType<Button>().First(b => b.Text == StringLocalizer.Localize("{Ok}")).PerformClick();

        Assert.Equal(Result.Success, result);
        var rebuilt = doc.Objects.ToList();
        Assert.Equal(2, rebuilt.Count);
        // No object with an original id remains, so the curves were replaced rather than added
        // beside.
        Assert.DoesNotContain(rebuilt, o => originals.Contains(o.Id));
        var polylineLike = (Curve)rebuilt.Single(o => o.Geometry.GetBoundingBox(true).Max.Z < 1).Geometry;
        polylineLike.ClosestPoint(Corner, out var t);
        // The closest point to the old corner must lie within 0.1 of it.
        Assert.True(polylineLike.PointAt(t).DistanceTo(Corner) < 0.1);
    }

    [Fact]
    public void TheSecondBuildComesCloserToTheOriginalThanTheFirst()
    {
        var original = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 8, 0), new Point3d(16, 8, 0) });
        var settings = new RebuildSettings { Degree = 3, NumExtraPoints = 4 };
        // A single pass: a degree-3 curve through the control points that RebuildCurvePoints gives
        // for this curve.
        var firstBuild = NurbsCurve.Create(false, 3, CurveRebuilder.RebuildCurvePoints(original, settings, 4).Select(p => p.Point));

        var rebuilt = CurveRebuilder.RebuildCurve(original, settings);

        // The full rebuild must deviate less from the original than that single pass.
        Assert.True(LargestDistance(rebuilt, original) < LargestDistance(firstBuild, original));
    }

    /// <summary>
    /// Samples 201 evenly spaced parameters from T0 to T1, both ends included, and returns the
    /// largest gap to the closest point of the original.
    /// </summary>
    private static double LargestDistance(Curve curve, Curve original) => Enumerable.Range(0, 201).Max(i =>
    {
        var point = curve.PointAt(curve.Domain.T0 + (curve.Domain.T1 - curve.Domain.T0) * i / 200);
        original.ClosestPoint(point, out var t);
        return original.PointAt(t).DistanceTo(point);
    });

    [Fact]
    public void DefiningPointsIncludeTheCorner()
    {
        var points = new List<RebuiltPoint>();

        CurveRebuilder.FindDefiningPoints(points, CornerPolyline());

        Assert.Contains(points, p => p.Kind == PointKind.Corner && p.Point.DistanceTo(Corner) < 0.01);
        Assert.Contains(points, p => p.Kind == PointKind.First);
        Assert.Contains(points, p => p.Kind == PointKind.Last);
    }

    [Fact]
    public void DecimationKeepsTheLowerRankedKindOfTwoClosePoints()
    {
        // The first two points are 0.01 apart and the third is 4 units from them.
        var points = new List<RebuiltPoint>
        {
            new(1.0, new Point3d(1, 0, 0), PointKind.Generic),
            new(1.01, new Point3d(1.01, 0, 0), PointKind.Corner),
            new(5.0, new Point3d(5, 0, 0), PointKind.Generic),
        };

        CurveRebuilder.DecimatePoints(ref points, 0.1, 0.5, 10);

        // Of the close pair only the corner survives, and the far generic point stays.
        Assert.Equal(new[] { PointKind.Corner, PointKind.Generic }, points.Select(p => p.Kind).OrderBy(k => k));
        // The kept point keeps its own parameter rather than a merged one.
        Assert.Equal(1.01, points.First(p => p.Kind == PointKind.Corner).T);
    }

    [Fact]
    public void PopulateAddsEvenlySpacedPointsOnEverySpan()
    {
        var curve = CornerPolyline();
        // Only the two end points are given, at t = 0 and t = 2.
        var points = new List<RebuiltPoint> { RebuiltPoint.OnCurve(curve, 0, PointKind.First), RebuiltPoint.OnCurve(curve, 2, PointKind.Last) };

        CurveRebuilder.PopulatePoints(points, curve, 4);

        // Both ends of the span are added again along with the three points between them.
        Assert.Equal(2 + 5, points.Count);
        // The span from 0 to 2 split into 4 steps of 0.5 puts one generic point at t = 1, exactly
        // on the corner.
        Assert.Contains(points, p => p.Kind == PointKind.Generic && p.T == 1.0 && p.Point == Corner);
    }

    [Fact]
    public void AClosedCurveBecomesPeriodicAndTheDegreeIsCappedByThePoints()
    {
        TestHost.Load();
        var square = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 4, 0), new Point3d(0, 4, 0), new Point3d(0, 0, 0) });
        var line = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(0.5, 0, 0) });

        var closed = CurveRebuilder.RebuildCurve(square, new RebuildSettings { Degree = 3 });
        // Corner control is off so that only the degree is tested.
        var short_ = CurveRebuilder.RebuildCurve(line, new RebuildSettings { Degree = 20, CornerControl = false });

        Assert.True(closed.IsPeriodic);
        // Degree 20 with too few points must still give a curve, and the ends must stay 0.5 apart.
        Assert.NotNull(short_);
        Assert.Equal(0.5, short_.PointAtStart.DistanceTo(short_.PointAt(short_.Domain.Max)), 2);
    }

    [Fact]
    public void CornerSmoothnessIsEnabledOnlyWithCornerControl()
    {
        TestHost.Load();
        var dialog = new SettingsDialog<RebuildSettings>("Smoothness test");
        // The first check box is taken to be corner control and the only slider to be corner
        // smoothness.
        var cornerControl = dialog.Children.OfType<CheckBox>().First();
        var smoothness = dialog.Children.OfType<Slider>().Single();

        cornerControl.Checked = false;
        var disabled = smoothness.Enabled;
        cornerControl.Checked = true;

        Assert.False(disabled);
        Assert.True(smoothness.Enabled);
    }
}
