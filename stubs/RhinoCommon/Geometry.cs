// Stand-in for Rhino's geometry types (Rhino.Geometry): plain vector, point, plane and box arithmetic.
using System.Collections;

namespace Rhino
{
    /// <summary>
    /// Only six of Rhino's unit systems are defined here (there is no Microns or Kilometers, for
    /// instance), and each of the six keeps Rhino's numeric value.
    /// </summary>
    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public static class RhinoMath
    {
        static double Meters(UnitSystem u) => u switch
        {
            UnitSystem.Millimeters => 0.001, UnitSystem.Centimeters => 0.01, UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048, _ => 1.0,
        };

        /// <summary>Scale that turns a length in units <paramref name="from"/> into units <paramref name="to"/>.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Unset => new(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        public static Point3d Origin => new(0, 0, 0);
        public bool IsValid => Vector3d.Valid(X) && Vector3d.Valid(Y) && Vector3d.Valid(Z);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public double DistanceToSquared(Point3d p) => (this - p).SquareLength;
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new(p.X + q.X, p.Y + q.Y, p.Z + q.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3d operator *(Point3d p, double s) => new(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator /(Point3d p, double s) => new(p.X / s, p.Y / s, p.Z / s);
        public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
        public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);
        /// <summary>
        /// Each coordinate is rounded to at most three decimals in the invariant culture, so
        /// (1.23456, 0, -2.5) prints as 1.235,0,-2.5. Rhino's own ToString does not round like
        /// this.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct Vector3d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d Unset => new(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        public static Vector3d Zero => new(0, 0, 0);
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        internal static bool Valid(double v) => double.IsFinite(v) && v != -1.23432101234321e+308;
        public bool IsValid => Valid(X) && Valid(Y) && Valid(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public double SquareLength => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(SquareLength);

        /// <summary>Scales to unit length; false (and unchanged) when the vector is zero or unset.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (!IsValid || l <= 0 || !double.IsFinite(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static implicit operator Vector3d(Vector3f v) => new(v.X, v.Y, v.Z);
        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct Point3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point2d(double x, double y) { X = x; Y = y; }
    }

    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Vector3d Direction => To - From;
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        /// <summary>A plane through origin with the given normal; the X axis is any unit vector at right angles to it.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            Vector3d x = Vector3d.CrossProduct(Math.Abs(normal.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis, normal);
            x.Unitize();
            Origin = origin; ZAxis = normal; XAxis = x; YAxis = Vector3d.CrossProduct(normal, x);
        }

        public static Plane WorldXY => new(Point3d.Origin, Vector3d.ZAxis) { XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis };
    }

    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Point3d Center => Plane.Origin;
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = Point3d.Unset; Max = Point3d.Unset;
            foreach (var p in points) Union(p);
        }

        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;

        public void Union(Point3d p)
        {
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        public void Union(BoundingBox b)
        {
            if (!b.IsValid) return;
            Union(b.Min); Union(b.Max);
        }

        public void Inflate(double d)
        {
            Min -= new Vector3d(d, d, d);
            Max += new Vector3d(d, d, d);
        }

        public bool Contains(Point3d p) => IsValid && p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y
                                           && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
    }

    public struct ComponentIndex { }

    public abstract class GeometryBase
    {
        /// <summary>
        /// Brep, Surface, SubD and Extrusion inherit this in the stub and so report the invalid
        /// BoundingBox.Empty, whereas Rhino returns the object's real extents. Here only Mesh and
        /// PolylineCurve compute a box.
        /// </summary>
        public virtual BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
    }

    /// <summary>Type only: the stand-in has no NURBS kernel.</summary>
    public class Brep : GeometryBase { }
    /// <summary>Type only: the stand-in has no NURBS kernel.</summary>
    public class Surface : GeometryBase { }
    /// <summary>Type only: the stand-in has no SubD kernel.</summary>
    public class SubD : GeometryBase { }

    /// <summary>Type only: the stand-in has no NURBS kernel, so it never makes a Brep.</summary>
    public class Extrusion : Surface
    {
        public Brep ToBrep() => null;
    }

    public class PolylineCurve : GeometryBase
    {
        public Polyline Points { get; }
        public PolylineCurve(IEnumerable<Point3d> points) { Points = new Polyline(points); }
        public override BoundingBox GetBoundingBox(bool accurate) => new(Points);
    }

    public class MeshingParameters
    {
        /// <summary>
        /// Both presets are empty objects that nothing in the stub reads, so fast and quality
        /// meshing cannot differ. In Rhino the two presets carry different density settings.
        /// </summary>
        public static MeshingParameters FastRenderMesh => new();
        public static MeshingParameters QualityRenderMesh => new();
    }

    public class AreaMassProperties
    {
        public double Area { get; private init; }

        /// <summary>
        /// Only Area is filled in, as the sum of the triangle areas with each quad split along its
        /// A–C diagonal. Rhino's result also carries the centroid and moments.
        /// </summary>
        public static AreaMassProperties Compute(Mesh mesh)
        {
            double area = 0;
            foreach (var (a, b, c) in mesh.Triangles())
                area += Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
            return new AreaMassProperties { Area = area };
        }
    }
}
