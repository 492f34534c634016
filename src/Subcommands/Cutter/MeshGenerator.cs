/*
 * Builds Rhino Brep solids for gem settings: a cutter lofted from stacked rings around a gem's
 * girdle, and a prong swept as a pipe with a rescaled domed end. CreateCutter first clamps the
 * CutterSettings into a new object. CreateRegularCutter then derives a girdle circle and either
 * lofts a top shell plus a bottom shell that share the lower girdle ring, or, when BottomScale is
 * zero, closes the top shell with a cone to one point. JoinAndCapBreps joins the parts and caps
 * the planar openings. CreateProng clamps its sizes and takes height and radius samples from a
 * native library, or from a managed builder if that fails, then sweeps a pipe along points placed
 * on the normal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.Geometry;
using LorleLix.Common.Analysis;
using LorleLix.Extensions;
using LorleLix.Licensing;

namespace LorleLix.Subcommands.Cutter;

internal class MeshGenerator
{
	/// <summary>
	/// Holds the curve stacks for the two lofts of a cutter with a rounded or polygon bottom. The
	/// top list ends with the lower girdle ring and the bottom list starts with it, so the two
	/// lofted shells share that edge and can be joined.
	/// </summary>
	private sealed class RegularCutterLoftInput
	{
		public RegularCutterLoftInput(List<Curve> topShellCurves, List<Curve> bottomShellCurves)
		{
			TopShellCurves = topShellCurves;
			BottomShellCurves = bottomShellCurves;
		}

		public List<Curve> TopShellCurves { get; }

		public List<Curve> BottomShellCurves { get; }
	}
	/// <summary>
	/// Lower bounds that CreateProng applies to the diameter and both lengths, so a zero or
	/// negative input still yields a pipe of nonzero size.
	/// </summary>
	private const double MinProngDiameter = 0.01;
    private const double MinProngLength = 0.01;
    private const double MinScale = 0.01;
    private const double MaxTopScale = 1.0;
    private const double MaxBottomScale = 1.0;
    /// <summary>
    /// Caps BottomOffset through a clipped copy of BottomLength; BottomLength itself is passed on
    /// unchanged.
    /// </summary>
    private const double MaxBottomOffset = 1.0;
    private const double MaxGirdleThickness = 1.0;

    public static Brep CreateProng(Point3d center, Vector3d normal, Prong.ProngSettings prong)
    {
        // Each size below 0.01 is raised to 0.01; a diameter of 0 becomes 0.01, giving a pipe
        // radius of 0.005.
        var diameter = prong.Diameter < MinProngDiameter ? MinProngDiameter : prong.Diameter;
        var topLength = prong.TopLength < MinProngLength ? MinProngLength : prong.TopLength;
        var bottomLength = prong.BottomLength < MinProngLength ? MinProngLength : prong.BottomLength;

        // A new settings object is built only when a value was clamped, leaving the caller's
        // settings untouched; the other fields are carried over as given.
        if (diameter != prong.Diameter
            || topLength != prong.TopLength
            || bottomLength != prong.BottomLength)
        {
            prong = new Prong.ProngSettings
            {
                Diameter = diameter,
                VerticalOffset = prong.VerticalOffset,
                CapHeight = prong.CapHeight,
                TopLength = topLength,
                BottomLength = bottomLength,
                FlipProng = prong.FlipProng
            };
        }

        var basePlane = new Plane(center, normal);
        // The native profile is preferred; any failure there, including an exception, falls back
        // to the managed profile.
        var profile = TryBuildProngProfileNative(prong, out var nativeProfile)
            ? nativeProfile!
            : BuildProngProfileManaged(prong);

        // The rail runs up to the tip, so the end cap that PipeFromPoints keeps is the top one.
        var points = BuildProngPoints(basePlane, profile.OrderBy(p => p.OffsetZ).ToList());

        // The highest profile offset is where the rail ends and the cap plane is placed. With
        // VerticalOffset 0, TopLength 2 and BottomLength 1, the managed rail points lie at heights
        // -1, 0 and 2, and top is 2.
        var top = profile.Count > 0
            ? profile.Max(p => p.OffsetZ)
            : prong.VerticalOffset + prong.TopLength;
        // The radius is read from the first profile entry as returned, before sorting; every
        // managed entry has the same radius.
        var radius = profile.Count > 0
            ? profile[0].Radius
            : prong.Diameter / 2.0;

        // The cap mode is round, and CapHeight is the factor that scales that dome along the
        // normal.
        return PipeFromPoints(points, basePlane, top, radius, true, prong.CapHeight);
    }

    public static Brep CreateCutter(GemInfo gem, CutterSettings cutter)
    {
        // Clamping happens only on this entry point; calling CreateRegularCutter directly skips
        // it.
        cutter = SanitizeSettings(cutter);
        return CreateRegularCutter(gem, cutter);
    }

    /// <summary>
    /// Clamps GirdleThickness to 0..1, TopScale to 0.01..1, TopOffset to 0..TopLength, BottomScale
    /// to 0..1 and BottomOffset to 0..min(BottomLength, 1); a negative TopLength forces TopOffset
    /// to 0. All other fields are copied unchanged.
    /// </summary>
    private static CutterSettings SanitizeSettings(CutterSettings settings)
    {
        var girdleThickness = Math.Max(0.0, Math.Min(settings.GirdleThickness, MaxGirdleThickness));
        // With BottomLength 2 and BottomOffset 1.5, this cap is 1, so BottomOffset becomes 1.
        var bottomLength = Math.Min(settings.BottomLength, MaxBottomOffset);

        return new CutterSettings
        {
            GirdleThickness = girdleThickness,
            VerticalOffset = settings.VerticalOffset,
            TopLength = settings.TopLength,
            TopScale = Math.Max(MinScale, Math.Min(settings.TopScale, MaxTopScale)),
            TopOffset = Math.Max(0.0, Math.Min(settings.TopOffset, settings.TopLength)),
            BottomScale = Math.Max(0.0, Math.Min(settings.BottomScale, MaxBottomScale)),
            BottomLength = settings.BottomLength,
            BottomOffset = Math.Max(0.0, Math.Min(settings.BottomOffset, bottomLength)),
            BottomShape = settings.BottomShape,
        };
    }

    public static Brep CreateRegularCutter(GemInfo gem, CutterSettings cutter)
    {
        // Every other ring of the cutter is an offset of this circle, which is the gem's circle
        // offset by VerticalOffset.
        var girdleCircle = ResolveGirdleCircle(gem, cutter);
        // A zero BottomScale would shrink the bottom rings to nothing, so the bottom is closed
        // with a cone to a point instead. After SanitizeSettings, negative scales have already
        // become zero.
        if (cutter.BottomScale == 0.0)
            return CreateRegularCutterPointBottom(gem, cutter, girdleCircle);

        var loftInput = BuildLoftInputCurves(gem, cutter, girdleCircle);
        return BuildRegularCutterGeometry(loftInput);
    }

    private static Brep CreateRegularCutterPointBottom(
        GemInfo gem,
        CutterSettings cutter,
        Circle girdleCircle)
    {
        var topShellCurves = BuildTopShellCurves(gem, cutter, girdleCircle);
        var (girdleCurve1, girdleCurve2) = BuildGirdleShellCurves(cutter, girdleCircle);

        var shellCurves = new List<Curve>(4)
        {
            topShellCurves[0],
            topShellCurves[1],
            girdleCurve1,
            girdleCurve2
        };

        // The apex sits at DepthDown plus BottomLength below the girdle circle, the same depth as
        // the lowest ring on the lofted path.
        var bottomCenter = girdleCircle
            .CreateOffset(-(gem.DepthDown + cutter.BottomLength))
            .Center;

        // Lofts the lower girdle ring to the apex, giving a cone whose rim matches the shell's
        // bottom edge. A null loft result becomes an empty array, and the cutter is then built
        // from the top shell alone.
        var apexHelpers = Brep.CreateFromLoft(
            new[] { girdleCurve2 },
            Point3d.Unset,
            bottomCenter,
            LoftType.Straight,
            false) ?? Array.Empty<Brep>();

        var breps = new List<Brep>
        {
            LoftShellFromCurves(shellCurves),
        };

        if (apexHelpers.Length > 0)
            breps.Add(apexHelpers[0]);

        return JoinAndCapBreps(breps);
    }

    private static Circle ResolveGirdleCircle(GemInfo gem, CutterSettings cutter)
    {
        return gem.Circle.CreateOffset(cutter.VerticalOffset);
    }

    private static double CalculateBottomOffset(GemInfo gem, CutterSettings cutter)
    {
        return CalculateAppropriateBottomOffsetForGem(gem, cutter);
    }

    private static RegularCutterLoftInput BuildLoftInputCurves(
        GemInfo gem,
        CutterSettings cutter,
        Circle girdleCircle)
    {
        var bottomOffset = CalculateBottomOffset(
            gem,
            cutter);

        var topShellCurves = BuildTopShellCurves(gem, cutter, girdleCircle);
        var (girdleCurve1, girdleCurve2) = BuildGirdleShellCurves(cutter, girdleCircle);
        var (bottomCircle1, bottomCircle2) = BuildBottomCircles(gem, cutter, girdleCircle, bottomOffset);
        var bottomShellCurves = BuildBottomShellCurves(cutter, girdleCurve2, bottomCircle1, bottomCircle2);

        return BuildRegularCutterLoftInput(
            topShellCurves,
            girdleCurve1,
            girdleCurve2,
            bottomShellCurves);
    }

    private static List<Curve> BuildTopShellCurves(
        GemInfo gem,
        CutterSettings cutter,
        Circle girdleCircle)
    {
        // Both top rings sit DepthUp plus a length above the girdle circle and pass through
        // CreateScaled with TopScale. DepthUp 1, TopLength 3 and TopOffset 0.5 place the outer
        // ring at 4 and the inner ring at 1.5. Listing the outer ring first makes the loft run
        // from the top down toward the girdle.
        var outer = girdleCircle
            .CreateOffset(gem.DepthUp + cutter.TopLength)
            .CreateScaled(cutter.TopScale)
            .ToNurbsCurve();

        var inner = girdleCircle
            .CreateOffset(gem.DepthUp + cutter.TopOffset)
            .CreateScaled(cutter.TopScale)
            .ToNurbsCurve();

        return new List<Curve> { outer, inner };
    }

    private static (Curve GirdleCurve1, Curve GirdleCurve2) BuildGirdleShellCurves(
        CutterSettings cutter,
        Circle girdleCircle)
    {
        // The girdle band is split evenly about the girdle circle; a thickness of 0.4 gives rings
        // at +0.2 and -0.2.
        var halfGirdle = cutter.GirdleThickness / 2.0;
        var girdleCurve1 = girdleCircle
            .CreateOffset(halfGirdle)
            .ToNurbsCurve();

        var girdleCurve2 = girdleCircle
            .CreateOffset(-halfGirdle)
            .ToNurbsCurve();

        return (girdleCurve1, girdleCurve2);
    }

    private static (Circle BottomCircle1, Circle BottomCircle2) BuildBottomCircles(
        GemInfo gem,
        CutterSettings cutter,
        Circle girdleCircle,
        double bottomOffset)
    {
        // The upper bottom ring is raised above DepthDown plus BottomOffset by the computed
        // bottomOffset. DepthDown 4, BottomOffset 1 and a computed 2 give an offset of -3. The
        // lower ring sits at DepthDown plus BottomLength below.
        var bottomCircle1 = girdleCircle
            .CreateOffset(-(gem.DepthDown + cutter.BottomOffset - bottomOffset))
            .CreateScaled(cutter.BottomScale);

        var bottomCircle2 = girdleCircle
            .CreateOffset(-(gem.DepthDown + cutter.BottomLength))
            .CreateScaled(cutter.BottomScale);

        return (bottomCircle1, bottomCircle2);
    }

    private static List<Curve> BuildBottomShellCurves(
        CutterSettings cutter,
        Curve girdleCurve2,
        Circle bottomCircle1,
        Circle bottomCircle2)
    {
        // Both bottom rings take their seam and direction from the lower girdle ring, so a polygon
        // bottom lofts against it from a matching start.
        var bottomCurve1 = BuildBottomCurve(bottomCircle1, cutter.BottomShape, referenceCurve: girdleCurve2);
        var bottomCurve2 = BuildBottomCurve(bottomCircle2, cutter.BottomShape, referenceCurve: girdleCurve2);

        // The lower girdle ring comes first, so this loft starts at the edge where the top shell's
        // loft ends.
        return new List<Curve> { girdleCurve2, bottomCurve1, bottomCurve2 };
    }

    private static RegularCutterLoftInput BuildRegularCutterLoftInput(
        List<Curve> topShellCurves,
        Curve girdleCurve1,
        Curve girdleCurve2,
        List<Curve> bottomShellCurves)
    {
        var shellCurves = new List<Curve>(4)
        {
            topShellCurves[0],
            topShellCurves[1],
            girdleCurve1,
            girdleCurve2
        };

        return new RegularCutterLoftInput(shellCurves, bottomShellCurves);
    }

    private static Brep BuildRegularCutterGeometry(RegularCutterLoftInput loftInput)
    {
        var breps = new List<Brep>
        {
            LoftShellFromCurves(loftInput.TopShellCurves),
            LoftShellFromCurves(loftInput.BottomShellCurves),
        };

        return JoinAndCapBreps(breps);
    }

    private static Brep LoftShellFromCurves(IEnumerable<Curve> curves)
    {
        // The loft is straight and open at both ends. Only the first Brep returned is used, and
        // the open ends are capped later.
        return Brep.CreateFromLoft(
            curves,
            Point3d.Unset,
            Point3d.Unset,
            LoftType.Straight,
            false)[0];
    }

    private static Brep JoinAndCapBreps(IEnumerable<Brep> breps)
    {
        var brepArray = breps.ToArray();
        const double tolerance = 0.001;

        var shell = Brep.JoinBreps(brepArray, tolerance);

        // If joining gives no result, only the first input Brep is capped and returned.
        var result = shell is { Length: > 0 } ? shell[0] : brepArray.First();

        // Closes the planar openings at the top ring and, on the lofted path, at the lowest ring,
        // turning the joined shell into a solid.
        return result.CapPlanarHoles(tolerance)!;
    }

    private static Curve BuildBottomCurve(Circle circle, int bottomShape, Curve? referenceCurve)
    {
        // Polygon bottoms are inscribed, with their vertices on the circle. Start angles of π/4
        // for the square and π/6 for the hexagon keep any vertex off angle 0. Any other shape
        // value gives a plain circle.
        if (bottomShape == CutterSettings.BottomShapeSquare)
            return CreateAlignedPolygonCurve(circle, 4, Math.PI / 4.0, referenceCurve);

        if (bottomShape == CutterSettings.BottomShapeHexagon)
            return CreateAlignedPolygonCurve(circle, 6, Math.PI / 6.0, referenceCurve);

        return circle.ToNurbsCurve();
    }

    /// <summary>
    /// The seam is moved to the point nearest the reference start. If the starting tangent then
    /// points against the reference's (negative dot product), the polygon is reversed and the seam
    /// moved again, so both closed curves run the same way from matching seams.
    /// </summary>
    private static Curve CreateAlignedPolygonCurve(Circle circle, int sideCount, double startAngle, Curve? referenceCurve)
    {
        var polygon = CreatePolygonCurve(circle, sideCount, startAngle);
        var reference = referenceCurve ?? circle.ToNurbsCurve();

        AlignPolygonSeam(polygon, reference);

        var referenceTangent = reference.TangentAtStart;
        var polygonTangent = polygon.TangentAtStart;

        if (referenceTangent * polygonTangent < 0.0)
        {
            polygon.Reverse();
            AlignPolygonSeam(polygon, reference);
        }

        return polygon;
    }

    private static void AlignPolygonSeam(Curve polygon, Curve referenceCurve)
    {
        AlignClosedCurveSeam(polygon, referenceCurve.PointAtStart);
    }

    private static Curve CreatePolygonCurve(Circle circle, int sideCount, double startAngle)
    {
        var points = new List<Point3d>();

        for (var i = 0; i < sideCount; i++)
        {
            // Vertex i lies at startAngle + 2πi/n; for a square starting at π/4 these are π/4,
            // 3π/4, 5π/4 and 7π/4.
            var t = startAngle + (2.0 * Math.PI * i / sideCount);
            points.Add(circle.PointAt(t));
        }

        // Замыкаем polygon, чтобы Curve был нормально прогрузим для Loft и Shell.
        points.Add(points[0]);

        var polyline = new Polyline(points);
        return polyline.ToNurbsCurve();
    }

    private static void AlignClosedCurveSeam(Curve curve, Point3d referencePoint)
    {
        // Null or open curves are left as they are, since only a closed curve has a seam to move.
        if (curve is null || !curve.IsClosed)
            return;

        // If no closest point is found, the seam stays where it was.
        if (curve.ClosestPoint(referencePoint, out var parameter))
            curve.ChangeClosedCurveSeam(parameter);
    }

    private static double CalculateAppropriateBottomOffsetForGem(
        GemInfo gem,
        CutterSettings cutter)
    {
        var radius = gem.Diameter / 2.0;
        // The height is measured from the lower girdle ring, so half the girdle thickness is taken
        // off the pavilion depth. If the girdle is thicker than twice DepthDown, the height
        // becomes negative, and so does the offset, which then lowers the ring.
        var height = gem.DepthDown - (cutter.GirdleThickness / 2.0);

        var hypotenuse = Math.Sqrt(radius * radius + height * height);

        // This angle is measured between the girdle plane and the line from the girdle rim to the
        // culet. Its complement is the slope of the pavilion. For example, radius 3 and height 4
        // give a hypotenuse of 5 and acos(0.6) of about 0.927 rad. It takes the sign of the height.
        var angleFromVerticalRad = Math.Acos(radius / hypotenuse) * Math.Sign(height);
        var angleFromHorizontalRad = Math.PI / 2.0 - angleFromVerticalRad;

        // tan(π/2 - angle) equals radius / height, so the result reduces to height × BottomScale.
        // Radius 3, height 4 and BottomScale 0.5 give tan(0.644) = 0.75, and 3 × 0.5 / 0.75 = 2. A
        // zero height gives Sign 0, a horizontal angle of π/2 and a result near zero.
        return radius * cutter.BottomScale / Math.Tan(angleFromHorizontalRad);
    }

    private static Brep PipeFromPoints(
        List<Point3d> points,
        Plane basePlane,
        double top,
        double radius,
        bool roundCap,
        double capScale)
    {
        // The rail is one NURBS curve of degree one less than the point count; with collinear
        // points it stays on their line. The pipe is built with fit rail enabled, tolerance 0.001
        // and angle tolerance 0.1.
        var pipes = Brep.CreatePipe(
            NurbsCurve.Create(false, points.Count - 1, points),
            radius,
            false,
            roundCap ? PipeCapMode.Round : PipeCapMode.Flat,
            true,
            0.001,
            0.1);

        if (pipes.Length == 0)
            throw new InvalidOperationException("Brep creation has failed!");

        var pipe = pipes[0];

        // Removing index 2 first leaves index 1 pointing at the same face, which is then copied as
        // the cap and removed in turn.
        pipe.Faces.RemoveAt(2);
        // The scale plane passes through the rail's top end along the normal, so scaling its Z
        // direction by capScale keeps the cap's rim on the tube and only stretches or flattens the
        // dome; a factor of 0.5 halves the dome's height.
        var capPlane = new Plane(basePlane.Origin + basePlane.Normal * top, basePlane.Normal);

        var cap = pipe.Faces[1].UnderlyingSurface().ToNurbsSurface();
        cap.Transform(Transform.Scale(capPlane, 1.0, 1.0, capScale));

        pipe.Faces.RemoveAt(1);
        pipe.Append(cap.ToBrep());

        // Compact drops the removed faces, and JoinNakedEdges at 0.001 reattaches the appended cap
        // to the tube.
        pipe.Compact();
        pipe.JoinNakedEdges(0.001);
        return pipe;
    }

    private struct ProngProfilePoint
    {
        /// <summary>
        /// Distance along the prong's normal from the base point, and the pipe radius at that
        /// height.
        /// </summary>
        public double OffsetZ;
        public double Radius;
    }

    private static List<ProngProfilePoint> BuildProngProfileManaged(Prong.ProngSettings prong)
    {
        double radius = prong.Diameter / 2.0;
        var profile = new List<ProngProfilePoint>(3);

        // Points run from top to bottom, and CreateProng sorts them. A zero or negative length
        // omits its point, though CreateProng has already raised both lengths to at least 0.01.
        if (prong.TopLength > 0.0)
            profile.Add(new ProngProfilePoint
            {
                OffsetZ = prong.VerticalOffset + prong.TopLength,
                Radius = radius
            });

        profile.Add(new ProngProfilePoint
        {
            OffsetZ = prong.VerticalOffset,
            Radius = radius
        });

        if (prong.BottomLength > 0.0)
            profile.Add(new ProngProfilePoint
            {
                OffsetZ = prong.VerticalOffset - prong.BottomLength,
                Radius = radius
            });

        return profile;
    }

    private static bool TryBuildProngProfileNative(
        Prong.ProngSettings prong,
        out List<ProngProfilePoint>? profile)
    {
        // profile stays null on every false return.
        profile = null;

        var nativeSettings = BuildNativeProngSettings(prong);

        // Room for at most 8 points; the native call receives this capacity and reports how many
        // points it wrote.
        const int capacity = 8;
        var itemSize = Marshal.SizeOf<NativeProngProfilePoint>();
        var buffer = AllocateProngProfileBuffer(itemSize, capacity);

        try
        {
            if (!TryExecuteNativeProngProfileBuild(nativeSettings, buffer, capacity, out var result, out var count))
                return false;

            if (!IsValidNativeProngProfileResult(result, count, capacity))
                return false;

            if (!TryMarshalProngProfilePoints(buffer, itemSize, count, out var nativeProfile))
                return false;

            profile = nativeProfile;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every exit from the try, so the buffer is released on success, rejection and
            // exception alike.
            FreeNativeBufferIfNeeded(buffer);
        }
    }

    private static NativeProngSettings BuildNativeProngSettings(Prong.ProngSettings prong)
    {
        return new NativeProngSettings
        {
            VerticalOffset = prong.VerticalOffset,
            CapHeight = prong.CapHeight,
            Diameter = prong.Diameter,
            TopLength = prong.TopLength,
            BottomLength = prong.BottomLength,
        };
    }

    private static nint AllocateProngProfileBuffer(int itemSize, int capacity)
    {
        return Marshal.AllocHGlobal(itemSize * capacity);
    }

    private static bool TryExecuteNativeProngProfileBuild(
        NativeProngSettings settings,
        nint buffer,
        int capacity,
        out int result,
        out int count)
    {
        // The native status comes back in result and is judged afterwards by
        // IsValidNativeProngProfileResult.
        result = NativeBridge.NG_BuildProngProfile(settings, buffer, capacity, out count);
        return true;
    }

    private static bool IsValidNativeProngProfileResult(int result, int count, int capacity)
    {
        // A nonzero status is a failure. A rail needs at least two points, and a count above
        // capacity would mean reading past the buffer.
        if (result != 0)
            return false;

        if (count < 2)
            return false;

        if (count > capacity)
            return false;

        return true;
    }

    private static bool TryMarshalProngProfilePoints(
        nint buffer,
        int itemSize,
        int count,
        out List<ProngProfilePoint> profile)
    {
        var points = new List<ProngProfilePoint>(count);

        for (int i = 0; i < count; i++)
        {
            // Entries lie back to back, each itemSize bytes as given by Marshal.SizeOf, so entry i
            // starts at buffer + i × itemSize.
            var itemPtr = nint.Add(buffer, i * itemSize);
            var nativePoint = Marshal.PtrToStructure<NativeProngProfilePoint>(itemPtr);

            // One bad point rejects the whole profile rather than being skipped.
            if (!IsValidProngProfilePoint(nativePoint))
            {
                profile = null!;
                return false;
            }

            points.Add(new ProngProfilePoint
            {
                OffsetZ = nativePoint.OffsetZ,
                Radius = nativePoint.Radius,
            });
        }

        profile = points;
        return profile.Count >= 2;
    }

    private static bool IsValidProngProfilePoint(NativeProngProfilePoint nativePoint)
    {
        // Rejects NaN, infinite values and zero or negative radii.
        return IsFinite(nativePoint.OffsetZ)
               && IsFinite(nativePoint.Radius)
               && nativePoint.Radius > 0.0;
    }

    private static void FreeNativeBufferIfNeeded(nint buffer)
    {
        if (buffer != nint.Zero)
            Marshal.FreeHGlobal(buffer);
    }

    private static List<Point3d> BuildProngPoints(
        Plane basePlane,
        List<ProngProfilePoint> profile)
    {
        var points = new List<Point3d>(profile.Count);

        // Each offset becomes a point that distance along the plane's normal from its origin;
        // negative offsets fall below the base point.
        foreach (var p in profile)
            points.Add(basePlane.Origin + basePlane.Normal * p.OffsetZ);

        return points;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
