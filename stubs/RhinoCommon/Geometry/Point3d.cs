// Stand-in for the CAD host's SDK: points and vectors with real arithmetic.
namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));
        public double DistanceToSquared(Point3d other) => (this - other).SquareLength;

        public void Transform(Transform xform) { this = xform * this; }

        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        public static Vector3d operator -(Point3d point1, Point3d point2) => new Vector3d(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        internal static Point3d Lerp(Point3d a, Point3d b, double t) => a + (b - a).Scaled(t);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double SquareLength => X * X + Y * Y + Z * Z;

        public bool Unitize()
        {
            var length = Math.Sqrt(SquareLength);
            if (!IsValid || length <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            this = Scaled(1.0 / length);
            return true;
        }

        public static Vector3d operator +(Vector3d vector1, Vector3d vector2) => new Vector3d(vector1.X + vector2.X, vector1.Y + vector2.Y, vector1.Z + vector2.Z);
        public static Vector3d operator -(Vector3d vector1, Vector3d vector2) => new Vector3d(vector1.X - vector2.X, vector1.Y - vector2.Y, vector1.Z - vector2.Z);
        public static Vector3d operator *(Vector3d vector, double t) => vector.Scaled(t);
        public static double operator *(Vector3d vector1, Vector3d vector2) => vector1.X * vector2.X + vector1.Y * vector2.Y + vector1.Z * vector2.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static implicit operator Vector3d(Vector3f vector) => new Vector3d(vector.X, vector.Y, vector.Z);

        internal double Length => Math.Sqrt(SquareLength);
        internal Vector3d Scaled(double t) => new Vector3d(X * t, Y * t, Z * t);
        internal Vector3d Unit() { var v = this; return v.Unitize() ? v : Zero; }
        internal static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>A unit vector perpendicular to this one.</summary>
        internal Vector3d Perpendicular()
        {
            var axis = Math.Abs(X) < 0.9 ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0);
            return Cross(this, axis).Unit();
        }

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct Point3f
    {
        internal Point3f(double x, double y, double z) { X = (float)x; Y = (float)y; Z = (float)z; }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public struct Vector3f
    {
        internal Vector3f(double x, double y, double z) { X = (float)x; Y = (float)y; Z = (float)z; }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }
}
