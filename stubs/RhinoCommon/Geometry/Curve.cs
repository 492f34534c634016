// Stand-in for the CAD host's SDK: curves. Every curve is held as a NURBS curve (degree, knots,
// weighted control points) and evaluated as a real rational B-spline.
using System.Collections;

namespace Rhino.Geometry
{
    public abstract class Curve : GeometryBase
    {
        private protected int degree;
        private protected double[] knots;
        // Homogeneous control points: x*w, y*w, z*w, w.
        private protected double[][] cvs;
        private protected bool periodic;

        private protected Curve(int degree, double[] knots, double[][] cvs, bool periodic)
        {
            this.degree = degree;
            this.knots = knots;
            this.cvs = cvs;
            this.periodic = periodic;
        }

        public Interval Domain => new Interval(knots[degree], knots[cvs.Length]);
        public bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= 1e-10;
        public bool IsPeriodic => periodic;
        public Point3d PointAtStart => PointAt(Domain.T0);
        internal Point3d PointAtEnd => PointAt(Domain.T1);
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        internal IEnumerable<Point3d> ControlPoints => cvs.Select(ToPoint);
        internal int SpanCount => Spans().Count();

        public Point3d PointAt(double t) => Evaluate(t)[0];

        public Vector3d TangentAt(double t)
        {
            var tangent = Evaluate(t)[1] - Point3d.Origin;
            return tangent.Unit();
        }

        public Vector3d CurvatureAt(double t)
        {
            var d = Evaluate(t);
            var d1 = d[1] - Point3d.Origin;
            var d2 = d[2] - Point3d.Origin;
            var speedSquared = d1.SquareLength;
            if (speedSquared <= 1e-24)
            {
                return Vector3d.Zero;
            }

            var tangent = d1.Scaled(1 / Math.Sqrt(speedSquared));
            return (d2 - tangent * (d2 * tangent)).Scaled(1 / speedSquared);
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            const int samplesPerSpan = 32;
            var best = double.MaxValue;
            double bestT = Domain.T0, step = 0;
            foreach (var (a, b) in Spans())
            {
                for (int i = 0; i <= samplesPerSpan; i++)
                {
                    var s = a + (b - a) * i / samplesPerSpan;
                    var d = PointAt(s).DistanceToSquared(testPoint);
                    if (d < best)
                    {
                        best = d;
                        bestT = s;
                        step = (b - a) / samplesPerSpan;
                    }
                }
            }

            // Golden-section refinement around the best sample; on a closed curve a best sample at
            // either end of the domain is refined at both ends, since the seam joins them.
            var refined = Refine(Math.Max(Domain.T0, bestT - step), Math.Min(Domain.T1, bestT + step));
            if (IsClosed && (bestT == Domain.T0 || bestT == Domain.T1))
            {
                var (a, b) = bestT == Domain.T0 ? Spans().Last() : Spans().First();
                var other = bestT == Domain.T0 ? Refine(b - (b - a) / samplesPerSpan, b) : Refine(a, a + (b - a) / samplesPerSpan);
                if (PointAt(other).DistanceToSquared(testPoint) < PointAt(refined).DistanceToSquared(testPoint))
                {
                    refined = other;
                }
            }

            t = PointAt(refined).DistanceToSquared(testPoint) <= best ? refined : bestT;
            return true;

            double Refine(double lo, double hi)
            {
                var ratio = (Math.Sqrt(5) - 1) / 2;
                for (int i = 0; i < 80; i++)
                {
                    var m1 = hi - ratio * (hi - lo);
                    var m2 = lo + ratio * (hi - lo);
                    if (PointAt(m1).DistanceToSquared(testPoint) < PointAt(m2).DistanceToSquared(testPoint))
                    {
                        hi = m2;
                    }
                    else
                    {
                        lo = m1;
                    }
                }

                return (lo + hi) / 2;
            }
        }

        public double GetLength()
        {
            // Gauss-Legendre quadrature, five points on each of eight pieces of every span (one
            // piece for a polyline, whose speed is constant on a span).
            var pieces = degree == 1 ? 1 : 8;
            double[] x = { 0, -0.5384693101056831, 0.5384693101056831, -0.9061798459386640, 0.9061798459386640 };
            double[] w = { 0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.2369268850561891, 0.2369268850561891 };
            double length = 0;
            foreach (var (a, b) in Spans())
            {
                for (int piece = 0; piece < pieces; piece++)
                {
                    var p0 = a + (b - a) * piece / pieces;
                    var p1 = a + (b - a) * (piece + 1) / pieces;
                    for (int i = 0; i < x.Length; i++)
                    {
                        var s = (p0 + p1) / 2 + (p1 - p0) / 2 * x[i];
                        length += w[i] * (p1 - p0) / 2 * (Evaluate(s)[1] - Point3d.Origin).Length;
                    }
                }
            }

            return length;
        }

        public bool Reverse()
        {
            var n = knots.Length;
            knots = Enumerable.Range(0, n).Select(i => -knots[n - 1 - i]).ToArray();
            Array.Reverse(cvs);
            return true;
        }

        /// <summary>Moves the start of a closed curve to t; the domain becomes [t, t + its length].</summary>
        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed)
            {
                return false;
            }

            var (a, b) = (Domain.T0, Domain.T1);
            if (t <= a + 1e-12 || t >= b - 1e-12)
            {
                return t >= a - 1e-12 && t <= b + 1e-12;
            }

            var right = Extract(t, b);
            var left = Extract(a, t);
            var joinedKnots = right.knots.Take(right.knots.Length - 1)
                .Concat(left.knots.Skip(degree + 1).Select(k => k + (b - a)));
            knots = joinedKnots.ToArray();
            cvs = right.cvs.Concat(left.cvs.Skip(1)).ToArray();
            periodic = false;
            return true;
        }

        public bool MakeClosed(double tolerance)
        {
            if (IsClosed)
            {
                return true;
            }

            if (tolerance > 0 && PointAtStart.DistanceTo(PointAtEnd) > tolerance)
            {
                return false;
            }

            // This stub closes any open curve within tolerance by clamping it and moving its last
            // control point onto its first. The host instead refuses some curves, such as lines,
            // two-segment polylines and curves with three or fewer control points.
            var clamped = Extract(Domain.T0, Domain.T1);
            knots = clamped.knots;
            cvs = clamped.cvs;
            cvs[cvs.Length - 1] = (double[])cvs[0].Clone();
            periodic = false;
            return true;
        }

        public Curve DuplicateCurve() => (Curve)Duplicate();

        /// <summary>A clamped cubic (or lower, for few points) through the points, parameterised uniformly.</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            var pts = points.ToList();
            if (pts.Count < 2)
            {
                return null;
            }

            var p = Math.Max(1, Math.Min(degree, pts.Count - 1));
            var n = pts.Count;
            var u = new double[n];
            for (int i = 1; i < n; i++)
            {
                u[i] = i;
            }

            var knotVector = new double[n + p + 1];
            for (int i = 0; i <= p; i++)
            {
                knotVector[i] = u[0];
                knotVector[n + i] = u[n - 1];
            }

            for (int j = 1; j < n - p; j++)
            {
                knotVector[j + p] = Enumerable.Range(j, p).Average(i => u[i]);
            }

            var matrix = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                var span = FindSpan(knotVector, p, n, u[i]);
                var basis = BasisDerivatives(knotVector, p, span, u[i], 0);
                for (int j = 0; j <= p; j++)
                {
                    matrix[i, span - p + j] = basis[0, j];
                }
            }

            var solved = Solve(matrix, pts);
            return new NurbsCurve(p, knotVector, solved.Select(q => new[] { q.X, q.Y, q.Z, 1.0 }).ToArray(), false);
        }

        internal override IEnumerable<Point3d> BoxPoints()
        {
            foreach (var (a, b) in Spans())
            {
                for (int i = 0; i < 64; i++)
                {
                    yield return PointAt(a + (b - a) * i / 64);
                }
            }

            yield return PointAtEnd;
        }

        /// <summary>Points along the curve: the control points of a polyline, else 32 samples a span.</summary>
        internal IEnumerable<Point3d> Samples(int perSpan = 32)
        {
            foreach (var (a, b) in Spans())
            {
                var count = degree == 1 ? 1 : perSpan;
                for (int i = 0; i < count; i++)
                {
                    yield return PointAt(a + (b - a) * i / count);
                }
            }

            yield return PointAtEnd;
        }

        internal override void ApplyTransform(Transform xform)
        {
            for (int i = 0; i < cvs.Length; i++)
            {
                var p = xform * ToPoint(cvs[i]);
                var w = cvs[i][3];
                cvs[i] = new[] { p.X * w, p.Y * w, p.Z * w, w };
            }
        }

        internal override GeometryBase DuplicateCore() => new NurbsCurve(degree, (double[])knots.Clone(), cvs.Select(c => (double[])c.Clone()).ToArray(), periodic);

        private static Point3d ToPoint(double[] cv) => new Point3d(cv[0] / cv[3], cv[1] / cv[3], cv[2] / cv[3]);

        /// <summary>The non-empty knot spans of the domain.</summary>
        private IEnumerable<(double a, double b)> Spans()
        {
            for (int i = degree; i < cvs.Length; i++)
            {
                if (knots[i + 1] > knots[i])
                {
                    yield return (knots[i], knots[i + 1]);
                }
            }
        }

        /// <summary>The point, first and second derivatives at t (as points measured from the origin).</summary>
        private Point3d[] Evaluate(double t)
        {
            var n = cvs.Length;
            t = Math.Clamp(t, Domain.T0, Domain.T1);
            var span = FindSpan(knots, degree, n, t);
            var basis = BasisDerivatives(knots, degree, span, t, 2);
            var a = new double[3][];
            for (int k = 0; k <= 2; k++)
            {
                a[k] = new double[4];
                for (int j = 0; j <= degree; j++)
                {
                    var cv = cvs[span - degree + j];
                    for (int c = 0; c < 4; c++)
                    {
                        a[k][c] += basis[k, j] * cv[c];
                    }
                }
            }

            Vector3d A(int k) => new Vector3d(a[k][0], a[k][1], a[k][2]);
            var w = a[0][3];
            var c0 = A(0).Scaled(1 / w);
            var c1 = (A(1) - c0.Scaled(a[1][3])).Scaled(1 / w);
            var c2 = (A(2) - c1.Scaled(2 * a[1][3]) - c0.Scaled(a[2][3])).Scaled(1 / w);
            return new[] { new Point3d(c0), new Point3d(c1), new Point3d(c2) };
        }

        private static int FindSpan(double[] knots, int degree, int n, double t)
        {
            if (t >= knots[n])
            {
                var last = n - 1;
                while (last > degree && knots[last] >= knots[n])
                {
                    last--;
                }

                return last;
            }

            // Binary search for the span with knots[low] <= t < knots[low + 1].
            int low = degree, high = n;
            while (high - low > 1)
            {
                var mid = (low + high) / 2;
                if (t < knots[mid])
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
            }

            return low;
        }

        /// <summary>The non-zero basis functions at t and their derivatives up to order (The NURBS Book, A2.3).</summary>
        private static double[,] BasisDerivatives(double[] knots, int p, int span, double t, int order)
        {
            var ndu = new double[p + 1, p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            ndu[0, 0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - knots[span + 1 - j];
                right[j] = knots[span + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    ndu[j, r] = right[r + 1] + left[j - r];
                    var temp = ndu[r, j - 1] / ndu[j, r];
                    ndu[r, j] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }

                ndu[j, j] = saved;
            }

            var ders = new double[order + 1, p + 1];
            for (int j = 0; j <= p; j++)
            {
                ders[0, j] = ndu[j, p];
            }

            var aa = new double[2, p + 1];
            for (int r = 0; r <= p; r++)
            {
                int s1 = 0, s2 = 1;
                aa[0, 0] = 1;
                for (int k = 1; k <= order && k <= p; k++)
                {
                    double d = 0;
                    int rk = r - k, pk = p - k;
                    if (r >= k)
                    {
                        aa[s2, 0] = aa[s1, 0] / ndu[pk + 1, rk];
                        d = aa[s2, 0] * ndu[rk, pk];
                    }

                    int j1 = rk >= -1 ? 1 : -rk;
                    int j2 = r - 1 <= pk ? k - 1 : p - r;
                    for (int j = j1; j <= j2; j++)
                    {
                        aa[s2, j] = (aa[s1, j] - aa[s1, j - 1]) / ndu[pk + 1, rk + j];
                        d += aa[s2, j] * ndu[rk + j, pk];
                    }

                    if (r <= pk)
                    {
                        aa[s2, k] = -aa[s1, k - 1] / ndu[pk + 1, r];
                        d += aa[s2, k] * ndu[r, pk];
                    }

                    ders[k, r] = d;
                    (s1, s2) = (s2, s1);
                }
            }

            var factor = (double)p;
            for (int k = 1; k <= order; k++)
            {
                for (int j = 0; j <= p; j++)
                {
                    ders[k, j] *= factor;
                }

                factor *= p - k;
            }

            return ders;
        }

        /// <summary>Inserts the knot u once (Boehm's algorithm on the homogeneous points).</summary>
        private static (double[] knots, double[][] cvs) InsertKnot(double[] knots, double[][] cvs, int p, double u)
        {
            var n = cvs.Length;
            var k = Math.Min(FindSpan(knots, p, n, u), n - 1);
            while (k < n - 1 && knots[k + 1] <= u)
            {
                k++;
            }

            var newKnots = knots.Take(k + 1).Append(u).Concat(knots.Skip(k + 1)).ToArray();
            var newCvs = new double[n + 1][];
            for (int i = 0; i <= k - p; i++)
            {
                newCvs[i] = cvs[i];
            }

            for (int i = k; i < n; i++)
            {
                newCvs[i + 1] = cvs[i];
            }

            for (int i = k - p + 1; i <= k; i++)
            {
                var alpha = (u - knots[i]) / (knots[i + p] - knots[i]);
                newCvs[i] = Enumerable.Range(0, 4).Select(c => alpha * cvs[i][c] + (1 - alpha) * cvs[i - 1][c]).ToArray();
            }

            return (newKnots, newCvs);
        }

        /// <summary>The part of the curve over [lo, hi] as a clamped curve.</summary>
        private (double[] knots, double[][] cvs) Extract(double lo, double hi)
        {
            var (k, c) = (knots, cvs);
            foreach (var u in new[] { lo, hi })
            {
                while (k.Count(x => Math.Abs(x - u) < 1e-12) < degree)
                {
                    (k, c) = InsertKnot(k, c, degree, u);
                }
            }

            var start = Array.FindIndex(k, x => Math.Abs(x - lo) < 1e-12);
            var startCount = k.Count(x => Math.Abs(x - lo) < 1e-12);
            var end = Array.FindLastIndex(k, x => Math.Abs(x - hi) < 1e-12);
            var endCount = k.Count(x => Math.Abs(x - hi) < 1e-12);
            var first = start + startCount - degree - 1;
            var last = end - endCount;
            var newKnots = Enumerable.Repeat(lo, degree + 1)
                .Concat(k.Skip(start + startCount).Take(end - endCount + 1 - (start + startCount)))
                .Concat(Enumerable.Repeat(hi, degree + 1)).ToArray();
            var newCvs = c.Skip(first).Take(last - first + 1).Select(x => (double[])x.Clone()).ToArray();
            return (newKnots, newCvs);
        }

        private static List<Point3d> Solve(double[,] matrix, List<Point3d> rhs)
        {
            var n = rhs.Count;
            var b = rhs.Select(p => new[] { p.X, p.Y, p.Z }).ToArray();
            for (int col = 0; col < n; col++)
            {
                var pivot = Enumerable.Range(col, n - col).OrderByDescending(r => Math.Abs(matrix[r, col])).First();
                for (int c = 0; c < n; c++)
                {
                    (matrix[col, c], matrix[pivot, c]) = (matrix[pivot, c], matrix[col, c]);
                }

                (b[col], b[pivot]) = (b[pivot], b[col]);
                for (int r = 0; r < n; r++)
                {
                    if (r == col || matrix[r, col] == 0)
                    {
                        continue;
                    }

                    var f = matrix[r, col] / matrix[col, col];
                    for (int c = col; c < n; c++)
                    {
                        matrix[r, c] -= f * matrix[col, c];
                    }

                    for (int c = 0; c < 3; c++)
                    {
                        b[r][c] -= f * b[col][c];
                    }
                }
            }

            return Enumerable.Range(0, n).Select(i => new Point3d(b[i][0] / matrix[i, i], b[i][1] / matrix[i, i], b[i][2] / matrix[i, i])).ToList();
        }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(int degree, double[] knots, double[][] cvs, bool periodic)
            : base(degree, knots, cvs, periodic)
        {
        }

        /// <summary>A uniform curve on the control points: clamped, or periodic (closed and smooth).</summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var pts = points.ToList();
            if (degree < 1 || pts.Count < degree + 1 || (periodic && pts.Count < degree + 1))
            {
                return null;
            }

            if (periodic)
            {
                var wrapped = pts.Concat(pts.Take(degree)).ToList();
                var uniform = Enumerable.Range(-degree, wrapped.Count + degree + 1).Select(i => (double)i).ToArray();
                return new NurbsCurve(degree, uniform, wrapped.Select(Homogeneous).ToArray(), true);
            }

            var spans = pts.Count - degree;
            var clamped = Enumerable.Repeat(0.0, degree)
                .Concat(Enumerable.Range(0, spans + 1).Select(i => (double)i))
                .Concat(Enumerable.Repeat((double)spans, degree)).ToArray();
            return new NurbsCurve(degree, clamped, pts.Select(Homogeneous).ToArray(), false);
        }

        internal static NurbsCurve FromPolyline(IEnumerable<Point3d> points) => Create(false, 1, points);

        internal static double[] Homogeneous(Point3d p) => new[] { p.X, p.Y, p.Z, 1.0 };
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points)
            : base(1, PolylineKnots(points.Count()), points.Select(NurbsCurve.Homogeneous).ToArray(), false)
        {
        }

        private static double[] PolylineKnots(int count) =>
            new[] { 0.0 }.Concat(Enumerable.Range(0, count).Select(i => (double)i)).Append(count - 1).ToArray();
    }

    public class Polyline : IEnumerable<Point3d>
    {
        private readonly List<Point3d> points;

        public Polyline()
        {
            points = new List<Point3d>();
        }

        public Polyline(IEnumerable<Point3d> collection)
        {
            points = collection.ToList();
        }

        public int Count => points.Count;

        public double Length => Enumerable.Range(1, Math.Max(0, points.Count - 1)).Sum(i => points[i].DistanceTo(points[i - 1]));

        internal Point3d this[int index] => points[index];

        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromPolyline(points);

        public IEnumerator<Point3d> GetEnumerator() => points.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        internal Plane Plane { get; }
        internal double Radius { get; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
        public static Circle Unset => new Circle(new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset }, RhinoMath.UnsetValue);
        public BoundingBox BoundingBox => ToNurbsCurve().GetBoundingBox(true);

        public Point3d PointAt(double t) => Center + Plane.XAxis * (Radius * Math.Cos(t)) + Plane.YAxis * (Radius * Math.Sin(t));

        /// <summary>The exact circle as a rational quadratic with nine control points, domain [0, 2 pi].</summary>
        public NurbsCurve ToNurbsCurve()
        {
            var half = Math.PI / 2;
            var knotVector = new[] { 0, 0, 0, half, half, Math.PI, Math.PI, 3 * half, 3 * half, 2 * Math.PI, 2 * Math.PI, 2 * Math.PI };
            var controls = new double[9][];
            for (int i = 0; i < 9; i++)
            {
                var angle = i * Math.PI / 4;
                var scale = i % 2 == 0 ? 1 : Math.Sqrt(2);
                var w = i % 2 == 0 ? 1 : Math.Sqrt(2) / 2;
                var p = Center + Plane.XAxis * (Radius * scale * Math.Cos(angle)) + Plane.YAxis * (Radius * scale * Math.Sin(angle));
                controls[i] = new[] { p.X * w, p.Y * w, p.Z * w, w };
            }

            return new NurbsCurve(2, knotVector, controls, false);
        }

        /// <summary>The least-squares circle through the points, in their best-fit plane.</summary>
        public static bool TryFitCircleToPoints(IEnumerable<Point3d> points, out Circle circle)
        {
            circle = Unset;
            var pts = points.ToList();
            if (pts.Count < 3)
            {
                return false;
            }

            var centroid = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var normal = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                normal += Vector3d.Cross(pts[i] - centroid, pts[(i + 1) % pts.Count] - centroid);
            }

            if (!normal.Unitize())
            {
                return false;
            }

            var plane = new Plane(centroid, normal);
            // Linear least squares for x^2 + y^2 + D x + E y + F = 0 in plane coordinates.
            double sxx = 0, sxy = 0, syy = 0, sx = 0, sy = 0, sz = 0, sxz = 0, syz = 0;
            foreach (var p in pts)
            {
                var v = p - centroid;
                double x = v * plane.XAxis, y = v * plane.YAxis, z = -(x * x + y * y);
                sxx += x * x; sxy += x * y; syy += y * y; sx += x; sy += y; sz += z; sxz += x * z; syz += y * z;
            }

            var m = new double[3, 3] { { sxx, sxy, sx }, { sxy, syy, sy }, { sx, sy, pts.Count } };
            var solution = Solve(m, new[] { sxz, syz, sz });
            if (solution == null)
            {
                return false;
            }

            double cx = -solution[0] / 2, cy = -solution[1] / 2;
            var r2 = cx * cx + cy * cy - solution[2];
            if (r2 <= 0)
            {
                return false;
            }

            plane.Origin = plane.PointAt(cx, cy);
            circle = new Circle(plane, Math.Sqrt(r2));
            return true;
        }

        private static double[] Solve(double[,] m, double[] b)
        {
            double Det(double[,] a) =>
                a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1]) - a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0]) + a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);
            var det = Det(m);
            if (Math.Abs(det) < 1e-18)
            {
                return null;
            }

            var result = new double[3];
            for (int c = 0; c < 3; c++)
            {
                var copy = (double[,])m.Clone();
                for (int r = 0; r < 3; r++)
                {
                    copy[r, c] = b[r];
                }

                result[c] = Det(copy) / det;
            }

            return result;
        }
    }

    public class AreaMassProperties : IDisposable
    {
        private AreaMassProperties(double area)
        {
            Area = area;
        }

        public double Area { get; }

        /// <summary>The area enclosed by a closed planar curve; null for an open curve.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed)
            {
                return null;
            }

            // Planarity is not checked here. Any closed curve gets half the length of the Newell
            // vector of its sampled polygon, which is 32 points a span, or the vertices of a
            // polyline. The host returns null for a curve that is not planar and integrates the
            // curve itself.
            var pts = closedPlanarCurve.Samples().ToList();
            var newell = Vector3d.Zero;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                newell += Vector3d.Cross(new Vector3d(pts[i]), new Vector3d(pts[i + 1]));
            }

            return new AreaMassProperties(newell.Length / 2);
        }

        public void Dispose()
        {
        }
    }
}
