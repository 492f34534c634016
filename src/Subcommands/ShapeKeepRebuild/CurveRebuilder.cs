/*
 * Rebuilds a curve as a NURBS curve from a reduced set of points that keep its shape. Base points
 * come from a native routine fed with sampled position, tangent and curvature data, or, if that
 * fails, from a managed search for curvature peaks, ends and corners. Extra points are then filled
 * between neighbours, near duplicates are thinned out, and optional points are added beside
 * corners and ends. RebuildCurve turns the sorted points into control points, closing the curve
 * when its ends meet, and adjusts them over two passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LorleLix.Licensing;
using Rhino.Geometry;

namespace LorleLix.Subcommands.ShapeKeepRebuild
{
    class CurveRebuilder
    {
        /// <summary>
        /// Result codes accepted from the native routine; any other code makes the rebuild fall
        /// back to the managed search.
        /// </summary>
        private const int NativeShapeKeepSuccess = 0;
        private const int NativeShapeKeepSuccessPartial = 1;
        /// <summary>
        /// Parameter step between native samples, in curve parameter units; a domain of 0 to 1
        /// gives about 21 samples including the end one.
        /// </summary>
        private const double NativeSampleResolution = 0.05;

        /// <summary>
        /// Minimum dot product between tangents of consecutive sweep steps; below it a corner is
        /// recorded. For unit tangents 0.8 is a turn of about 37 degrees.
        /// </summary>
        private const double CornerThreshold = 0.8;
        /// <summary>
        /// Parameter step of the corner sweep in FindDefiningPoints; the native routine gets the
        /// same value.
        /// </summary>
        private const double DefiningPointResolution = 0.25;
        private const int RefinePasses = 5;
        /// <summary>
        /// First thinning radii: T is a fraction of the domain length, S a distance in model units;
        /// a point is dropped only when both are under the radius of a kept point.
        /// </summary>
        private const double InitialDecimateRadiusT = 0.2;
        private const double InitialDecimateRadiusS = 2.0;

        public static Curve? RebuildCurve(Curve curve, RebuildSettings settings)
        {
            // A setting of 0 is read as 2 extra points, so even a zero setting still fills each
            // gap.
            int numExtraPoints = settings.NumExtraPoints == 0 ? 2 : settings.NumExtraPoints;
            List<RebuiltPoint> rebuiltPoints = RebuildCurvePoints(curve, settings, numExtraPoints);

            // A closed curve is built when the source is periodic or when the first and last
            // rebuilt points lie within 0.01 of each other.
            bool periodic = CheckCurveCanBePeriodic(rebuiltPoints, curve);

            if (periodic)
            {
                // The end point is dropped because a periodic curve wraps back to its first
                // control point by itself; keeping it would double that point.
                rebuiltPoints.RemoveAt(rebuiltPoints.Count - 1);
            }

            NurbsCurve? newCurve = null;

            // Two build passes: after the first curve, control points are pushed half their gap
            // away from it, then the curve is rebuilt from the moved points. The curve returned is
            // the second one.
            for (int pass = 0; pass < 2; pass++)
            {
                // Create the new curve from control points
                newCurve = NurbsCurve.Create(
                    periodic,
                    Math.Min(settings.Degree, rebuiltPoints.Count - 1),
                    rebuiltPoints.Select(pt => pt.Point)
                );

                // The degree above is clamped to one less than the point count, so 4 points with
                // Degree 5 give a cubic; if creation still fails, the loop stops and null goes
                // back to the caller.
                if (newCurve == null)
                {
                    break;
                }

                // Post-process: minimize deviation
                MinimizeDeviation(rebuiltPoints, newCurve);
            }

            return newCurve;
        }

        /// <summary>
        /// Determines if the curve can be periodic based on its shape and existing curve properties.
        /// </summary>
        private static bool CheckCurveCanBePeriodic(List<RebuiltPoint> points, Curve curve)
        {
            // We can create a periodic curve if the points follow a closed loop
            // or if the original curve was already closed.
            return curve.IsPeriodic || points[^1].Point.DistanceTo(points[0].Point) < 0.01;
        }

        /// <summary>
        /// Adjusts control point positions so the new curve stays as close as possible
        /// to the original geometry's visual path.
        /// </summary>
        private static void MinimizeDeviation(List<RebuiltPoint> points, Curve newCurve, double strength = 0.5)
        {
            // Each point moves away from its closest point on the new curve by strength times the
            // gap, so the next curve comes toward it; with 0.5 a gap of 2 units becomes 3.
            foreach (RebuiltPoint pt in points)
            {
                // The point is projected onto the new curve for its nearest parameter, which is
                // then evaluated to get the foot point.
                newCurve.ClosestPoint(pt.Point, out double t);
                Point3d closestPoint = newCurve.PointAt(t);

                // RebuiltPoint is a class, so this moves the shared objects in place and the list
                // held by RebuildCurve sees the new positions in its next pass; T is left
                // unchanged.
                pt.Point += (pt.Point - closestPoint) * strength;
            }
        }

        /// <summary>
        /// Order matters: base points, fill between neighbours, tight thinning, then corner points.
        /// The fill walks consecutive pairs, so it needs the list sorted by T; thinning reorders by
        /// kind and leaves a new list, so it is followed by another sort.
        /// </summary>
        public static List<RebuiltPoint> RebuildCurvePoints(
            Curve curve,
            RebuildSettings settings,
            int effectiveNumExtraPoints
        )
        {
            List<RebuiltPoint> rebuiltPoints = ResolveRebuildBasePoints(curve);

            ApplyPopulatePoints(ref rebuiltPoints, curve, effectiveNumExtraPoints);
            ApplyFinalDecimatePoints(ref rebuiltPoints, curve);

            ApplyCornerControlIfEnabled(ref rebuiltPoints, curve, settings);

            return FinalizeRebuildPoints(rebuiltPoints);
        }

        /// <summary>
        /// Native points are used when available; otherwise the managed search runs and is thinned
        /// with the coarse first radii. Either way the result is sorted by parameter.
        /// </summary>
        private static List<RebuiltPoint> ResolveRebuildBasePoints(Curve curve)
        {
            List<RebuiltPoint> rebuiltPoints = new();

            if (!TryEvaluateNativeRebuildPoints(curve, out rebuiltPoints))
            {
                // On failure the out list is empty, so the managed search fills it from scratch.
                FindDefiningPoints(rebuiltPoints, curve, CornerThreshold, DefiningPointResolution);
                DecimatePoints(ref rebuiltPoints, InitialDecimateRadiusT, InitialDecimateRadiusS, curve.Domain.Length);
            }

            SortPoints(rebuiltPoints);
            return rebuiltPoints;
        }

        private static void ApplyPopulatePoints(ref List<RebuiltPoint> points, Curve curve, int effectiveNumExtraPoints)
        {
            PopulatePoints(points, curve, effectiveNumExtraPoints);
        }

        /// <summary>
        /// Tighter thinning after the fill: a point is dropped when a kept point is within 0.5
        /// units in space and within a tenth of the domain length in parameter.
        /// </summary>
        private static void ApplyFinalDecimatePoints(ref List<RebuiltPoint> points, Curve curve)
        {
            DecimatePoints(ref points, 0.1, 0.5, curve.Domain.Length);
            SortPoints(points);
        }

        private static void ApplyCornerControlIfEnabled(
            ref List<RebuiltPoint> points,
            Curve curve,
            RebuildSettings settings
        )
        {
            if (settings.CornerControl)
            {
                // Smoothness scales how far the added points sit from each corner and end; the new
                // points are appended, so the list is sorted again.
                GenerateSmoothnessControlPoints(points, curve, settings.CornerSmoothness);
                SortPoints(points);
            }
        }

        private static List<RebuiltPoint> FinalizeRebuildPoints(List<RebuiltPoint> points)
        {
            return points;
        }

        /// <summary>
        /// Copies curve samples into unmanaged memory, calls the native evaluator and reads its
        /// points back. It returns false with an empty list when sampling, the result check or
        /// reading fails or anything throws. Both buffers are freed in finally on every path.
        /// </summary>
        private static bool TryEvaluateNativeRebuildPoints(Curve curve, out List<RebuiltPoint> points)
        {
            points = new List<RebuiltPoint>();
            if (!TryCreateNativeRebuildSamples(curve, out var samples)) return false;

            // Zero marks a buffer not yet allocated, so finally frees only what was really
            // allocated.
            IntPtr samplePtr = IntPtr.Zero;
            IntPtr resultPtr = IntPtr.Zero;

            try
            {
                int sampleStructSize = Marshal.SizeOf<NativeCurveSample>();
                samplePtr = AllocateNativeRebuildBuffer(sampleStructSize, samples.Count);
                if (!TryMarshalNativeRebuildSamples(samples, samplePtr, sampleStructSize))
                {
                    return false;
                }

                // The output buffer holds twice the sample count, at least 16 entries; 21 samples
                // give room for 42 points. The native side gets this capacity, and a count above
                // it is rejected below.
                int resultCapacity = Math.Max(samples.Count * 2, 16);

                int resultStructSize = Marshal.SizeOf<NativeRebuildPoint>();
                resultPtr = AllocateNativeRebuildBuffer(resultStructSize, resultCapacity);

                if (!TryExecuteNativeRebuildPoints(
                    curve,
                    samplePtr,
                    samples.Count,
                    resultPtr,
                    resultCapacity,
                    out int resultCode,
                    out int outCount))
                {
                    return false;
                }

                // Partial success still counts; zero points or a count beyond the buffer size make
                // the result unusable.
                if (!IsValidNativeRebuildResult(resultCode, outCount, resultCapacity))
                {
                    return false;
                }

                if (!TryMarshalNativeRebuildPoints(resultPtr, outCount, resultStructSize, out points))
                {
                    points = new List<RebuiltPoint>();
                    return false;
                }

                return true;
            }
            catch
            {
                // Whatever was read before the exception is discarded, so a caller never gets a
                // half-built list.
                points.Clear();
                return false;
            }
            finally
            {
                FreeNativeBufferIfNeeded(samplePtr);
                FreeNativeBufferIfNeeded(resultPtr);
            }
        }

        private static bool TryCreateNativeRebuildSamples(Curve curve, out List<NativeCurveSample> samples)
        {
            samples = CreateNativeSamples(curve);
            return samples.Count > 0;
        }

        /// <summary>
        /// One unmanaged block with count structures laid end to end; it must be released with
        /// FreeHGlobal, which the finally block does.
        /// </summary>
        private static IntPtr AllocateNativeRebuildBuffer(int structSize, int count)
        {
            return Marshal.AllocHGlobal(structSize * count);
        }

        private static bool TryMarshalNativeRebuildSamples(
            List<NativeCurveSample> samples,
            IntPtr samplePtr,
            int sampleStructSize
        )
        {
            // Each sample goes to its slot at i times the struct size; fDeleteOld is false because
            // the fresh buffer holds nothing to release.
            for (int i = 0; i < samples.Count; i++)
            {
                Marshal.StructureToPtr(
                    samples[i],
                    IntPtr.Add(samplePtr, i * sampleStructSize),
                    false
                );
            }
            return true;
        }

        private static bool TryExecuteNativeRebuildPoints(
            Curve curve,
            IntPtr samplePtr,
            int sampleCount,
            IntPtr resultPtr,
            int resultCapacity,
            out int resultCode,
            out int outCount
        )
        {
            // The native routine receives the same corner, resolution, refinement and thinning
            // constants the managed fallback uses; outCount is read as the number of points to
            // take from resultPtr.
            resultCode = NativeBridge.NG_EvaluateShapeKeepRebuildPoints(
                samplePtr,
                sampleCount,
                curve.Domain.Min,
                curve.Domain.Max,
                CornerThreshold,
                DefiningPointResolution,
                RefinePasses,
                InitialDecimateRadiusT,
                InitialDecimateRadiusS,
                resultPtr,
                resultCapacity,
                out outCount
            );
            return true;
        }

        private static bool IsValidNativeRebuildResult(int resultCode, int outCount, int resultCapacity)
        {
            return (resultCode == NativeShapeKeepSuccess || resultCode == NativeShapeKeepSuccessPartial)
                && outCount > 0
                && outCount <= resultCapacity;
        }

        private static bool TryMarshalNativeRebuildPoints(
            IntPtr resultPtr,
            int outCount,
            int resultStructSize,
            out List<RebuiltPoint> points
        )
        {
            points = new List<RebuiltPoint>(outCount);

            for (int i = 0; i < outCount; i++)
            {
                // Each result struct is read from its offset, and the native kind number is cast
                // straight to PointKind, so both sides must share the enum's numbering.
                NativeRebuildPoint nativePoint = Marshal.PtrToStructure<NativeRebuildPoint>(
                    IntPtr.Add(resultPtr, i * resultStructSize)
                );

                points.Add(
                    new RebuiltPoint(
                        nativePoint.T,
                        new Point3d(nativePoint.PointX, nativePoint.PointY, nativePoint.PointZ),
                        (PointKind)nativePoint.Kind
                    )
                );
            }

            return points.Count > 0;
        }

        private static void FreeNativeBufferIfNeeded(IntPtr buffer)
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Samples from the domain start in fixed 0.05 steps while below the end, then adds the
        /// exact end, so the last gap may be shorter than one step. Sample count grows with domain
        /// length: 0 to 100 gives about 2001 samples.
        /// </summary>
        private static List<NativeCurveSample> CreateNativeSamples(Curve curve)
        {
            var samples = new List<NativeCurveSample>();
            Interval domain = curve.Domain;

            for (double t = domain.Min; t < domain.Max; t += NativeSampleResolution)
            {
                samples.Add(CreateNativeCurveSample(curve, t));
            }

            samples.Add(CreateNativeCurveSample(curve, domain.Max));
            return samples;
        }

        /// <summary>
        /// Packs position, tangent and curvature vector at t into the flat field layout passed to
        /// the native routine.
        /// </summary>
        private static NativeCurveSample CreateNativeCurveSample(Curve curve, double t)
        {
            Point3d point = curve.PointAt(t);
            Vector3d tangent = curve.TangentAt(t);
            Vector3d curvature = curve.CurvatureAt(t);

            return new NativeCurveSample
            {
                T = t,
                PointX = point.X,
                PointY = point.Y,
                PointZ = point.Z,
                TangentX = tangent.X,
                TangentY = tangent.Y,
                TangentZ = tangent.Z,
                CurvatureX = curvature.X,
                CurvatureY = curvature.Y,
                CurvatureZ = curvature.Z,
            };
        }


        // Find the parameter distance to the nearest other point
        private static double DistanceToNearestPoint(List<RebuiltPoint> points, double t, int minPoints, double fallback = 2.25)
        {
            // Sorting by distance puts the point at t first, and skipping it leaves the others; if
            // another point shares the same T the result is 0.
            var compPoints = points
                .OrderBy(p => Math.Abs(p.T - t))
                .Skip(1) // skip self
                .ToList();

            // Too few other points to measure a gap, so the fixed fallback 2.25 is used instead.
            if (compPoints.Count < minPoints)
            {
                return fallback;
            }

            return compPoints.Select(c => Math.Abs(c.T - t)).Min();
        }

        /// <summary>
        /// Adds points beside each corner and next to each end, offset in parameter by the gap to
        /// the nearest other point times smoothness. A corner at T 3 whose nearest neighbour is at
        /// 3.4, with smoothness 0.5, gains points at 2.8 and 3.2. New points are collected and
        /// appended after the loop, so the list isn't changed while being enumerated, and all are
        /// tagged Corner. An offset that lands outside the curve domain makes OnCurve throw.
        /// </summary>
        public static void GenerateSmoothnessControlPoints(List<RebuiltPoint> points, Curve curve, double smoothness)
        {
            var newPts = new List<RebuiltPoint>();

            foreach (var p in points)
            {
                switch (p.Kind)
                {
                    case PointKind.Corner:
                        // A corner measures its gap only when at least two other points exist;
                        // ends need just one.
                        double t = DistanceToNearestPoint(points, p.T, 2) * smoothness;
                        newPts.Add(RebuiltPoint.OnCurve(curve, p.T - t, PointKind.Corner));
                        newPts.Add(RebuiltPoint.OnCurve(curve, p.T + t, PointKind.Corner));
                        break;

                    case PointKind.First:
                        double tFirst = DistanceToNearestPoint(points, p.T, 1) * smoothness;
                        newPts.Add(RebuiltPoint.OnCurve(curve, p.T + tFirst, PointKind.Corner));
                        break;

                    case PointKind.Last:
                        double tLast = DistanceToNearestPoint(points, p.T, 1) * smoothness;
                        newPts.Add(RebuiltPoint.OnCurve(curve, p.T - tLast, PointKind.Corner));
                        break;
                }
            }
            points.AddRange(newPts);
        }

        public static void SortPoints(List<RebuiltPoint> points)
        {
            points.Sort((a, b) => a.T.CompareTo(b.T));
        }

        /// <summary>
        /// Between each consecutive pair, adds points every (end.T - start.T) / numPoints from
        /// start.T up to end.T; a gap from 2 to 3 with 2 points gives 2, 2.5 and 3, so each pair's
        /// own parameters are added again as Generic points. The list must be sorted by T for the
        /// pairs to be neighbours.
        /// </summary>
        public static void PopulatePoints(List<RebuiltPoint> points, Curve curve, int numPoints)
        {
            if (numPoints <= 0)
            {
                return;
            }

            var newPoints = new List<RebuiltPoint>();

            for (int i = 0; i < points.Count - 1; i++)
            {
                var start = points[i];
                var end = points[i + 1];

                double interval = (end.T - start.T) / numPoints;
                // Pairs with equal T, or out of order, are skipped, which also keeps the inner
                // loop from never advancing.
                if (interval <= 0)
                {
                    continue;
                }

                for (double t = start.T; t <= end.T; t += interval)
                {
                    newPoints.Add(RebuiltPoint.OnCurve(curve, t, PointKind.Generic));
                }
            }
            // New points are added after the loop so the pairs walked stay the original ones; the
            // list is unsorted afterwards.
            points.AddRange(newPoints);
        }

        /// <summary>
        /// Greedy thinning: points are visited in PointKind order, so kinds earlier in the enum
        /// win, and OrderBy keeps list order within a kind. A point is kept unless a kept point is
        /// both within radiusS in space and within radiusT of the domain length in parameter. With
        /// domain length 10, radiusT 0.1 and radiusS 0.5, a point 0.3 units and 0.8 in parameter
        /// from a kept one is dropped.
        /// </summary>
        public static void DecimatePoints(ref List<RebuiltPoint> points, double radiusT, double radiusS, double domain)
        {
            List<RebuiltPoint> newPoints = new();

            foreach (RebuiltPoint point in points.OrderBy(p => p.Kind))
            {
                bool tooClose = newPoints.Any(pt => (pt.Point.DistanceToSquared(point.Point) < (radiusS * radiusS)) && (Math.Abs(pt.T / domain - point.T / domain) < radiusT));

                if (!tooClose)
                {
                    newPoints.Add(point);
                }
            }

            // Through ref the caller's variable now refers to the new list, which is ordered by
            // kind rather than by T.
            points = newPoints;
        }

        // --- FindDefiningPoints ---

        public static void FindDefiningPoints(List<RebuiltPoint> output, Curve curve,
                                              double threshold = CornerThreshold, double resolution = DefiningPointResolution)
        {
            // Curvature peaks go in first, then both ends, then corners found by the sweep; the
            // list is left unsorted.
            FindMaxCurvaturePoints(output, curve, 0.1);
            Interval domain = curve.Domain;
            // prevTangent starts at zero, so with a positive threshold the first dot product falls
            // below it and the domain start is also recorded as a Corner.
            Vector3d prevTangent = Vector3d.Zero;

            // Always add start
            output.Add(RebuiltPoint.OnCurve(curve, domain.Min, PointKind.First));
            // Always add end
            output.Add(RebuiltPoint.OnCurve(curve, domain.Max, PointKind.Last));


            // The dot product of the unit tangents is the cosine of the turn between steps; steps
            // stop once t passes the domain end.
            for (double t = domain.Min; t <= domain.Max; t += resolution)
            {
                Vector3d currTangent = curve.TangentAt(t);

                // Dot product check for sharp angle/corner
                if (currTangent * prevTangent < threshold)
                {
                    // Refine to find the exact corner point
                    double refinedT = RefineDefiningPoint(curve, t - resolution, t, prevTangent,
                                                          threshold, 0.1, RefinePasses);
                    // The refined parameter stays inside the domain, since RefineDefiningPoint
                    // clamps its window, so OnCurve accepts it.
                    output.Add(RebuiltPoint.OnCurve(curve, refinedT, PointKind.Corner));
                }

                prevTangent = currTangent;
            }
        }

        private static double RefineDefiningPoint(Curve curve, double left, double right, Vector3d prevTangent,
                                           double threshold, double resolution, int passes)
        {
            // Each pass sweeps the window at the current step, backs up two steps from the first
            // turning sample and recurses with a quarter of the step, giving steps of 0.1, 0.025,
            // 0.00625 and so on. After the last pass, or when no turn is found, the window's right
            // end is returned. prevTangent stays the tangent from before the original window.
            if (passes <= 0)
            {
                return right;
            }

            // Start the sweep at the beginning of the left interval
            double t = Math.Max(curve.Domain.Min, left);
            // The window is clamped to the domain, so backing up near the start never evaluates
            // before domain.Min.
            double end = Math.Min(curve.Domain.Max, right);

            while (t <= end)
            {
                Vector3d currentTangent = curve.TangentAt(t);

                // If dot product is less than threshold, we are starting to turn.
                // We go back two resolution steps just to make sure we capture
                // the beginning of the corner, then refine from there.
                if (currentTangent * prevTangent < threshold)
                {
                    // A turn seen at t 1.3 with step 0.1 makes the next pass sweep 1.1 to 1.3 in
                    // steps of 0.025.
                    double newLeft = t - resolution * 2.0;
                    double newRight = t;

                    return RefineDefiningPoint(curve, newLeft, newRight, prevTangent, threshold,
                                               resolution / 4.0, passes - 1);
                }

                // Advance to the next point in the high-resolution sweep
                t += resolution;
            }

            return right;
        }

        // find points of high curvature that are distant enough
        public static void FindMaxCurvaturePoints(List<RebuiltPoint> output, Curve curve, double resolution = 0.1)
        {
            // Marks parameters whose curvature magnitude exceeds both neighbours one step away.
            // Neighbours are clamped to the domain, so at the start the previous sample is the
            // point itself and the start never qualifies.
            Interval domain = curve.Domain;

            for (double t = domain.Min; t < domain.Max; t += resolution)
            {
                Vector3d curv = curve.CurvatureAt(t);

                double tPrev = Math.Max(domain.Min, t - resolution);
                double tNext = Math.Min(domain.Max, t + resolution);

                Vector3d curvPrev = curve.CurvatureAt(tPrev);
                Vector3d curvNext = curve.CurvatureAt(tNext);

                // Check if current curvature is a local peak (greater than both neighbors)
                if (curv.SquareLength > curvPrev.SquareLength && curv.SquareLength > curvNext.SquareLength)
                {
                    // The comparison is strict, so stretches of constant curvature such as arcs or
                    // lines add nothing.
                    output.Add(RebuiltPoint.OnCurve(curve, t, PointKind.Curvature));
                }
            }
        }

        // --- Helpers ---

        [Conditional("DEBUG")]
        private static void WriteShapeKeepTrace(string message)
        {
        }

        private static bool IsShapeKeepTraceEnabled()
        {
            return false;
        }
    }
}
