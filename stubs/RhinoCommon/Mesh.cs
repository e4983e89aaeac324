// Stand-in for Rhino's mesh (Rhino.Geometry.Mesh and its lists): vertices, faces, colours and normals
// with the arithmetic the plug-in reads back (normals, compacting, closest points, validity).
using System.Drawing;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
        public bool IsTriangle => C == D;
    }

    public class MeshPoint
    {
        public Point3d Point { get; init; }
        public int FaceIndex { get; init; }
        /// <summary>Barycentric weights of the face's A, B, C and D vertices.</summary>
        public double[] T { get; init; }
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexColorList VertexColors { get; } = new();
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }

        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        /// <summary>
        /// All three of these always return null here because the stub has no kernel to mesh with.
        /// Rhino returns a mesh (an array for CreateFromBrep) built from the geometry, and gives
        /// null only when meshing fails.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => null;
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters mp) => null;
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters mp) => null;

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Append(this);
            return m;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var v in Vertices.Items) box.Union(v);
            return box;
        }

        /// <summary>Appends the other mesh; colours and normals stay only while both meshes have one per vertex.</summary>
        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            bool colors = (offset == 0 || VertexColors.Count == offset) && other.VertexColors.Count == other.Vertices.Count;
            bool normals = (offset == 0 || Normals.Count == offset) && other.Normals.Count == other.Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            if (colors) VertexColors.Items.AddRange(other.VertexColors.Items); else VertexColors.Items.Clear();
            if (normals) Normals.Items.AddRange(other.Normals.Items); else Normals.Items.Clear();
            foreach (var f in other.Faces.Items)
                Faces.Items.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            FaceNormals.Items.Clear();
        }

        public void Append(IEnumerable<Mesh> meshes)
        {
            foreach (var m in meshes) Append(m);
        }

        /// <summary>Drops vertices no face uses, keeping colours and normals aligned with the rest.</summary>
        public bool Compact()
        {
            int n = Vertices.Count;
            var used = new bool[n];
            foreach (var f in Faces.Items) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
            var map = new int[n];
            bool colors = VertexColors.Count == n, normals = Normals.Count == n;
            var verts = new List<Point3f>(); var cols = new List<Color>(); var norms = new List<Vector3f>();
            for (int i = 0; i < n; i++)
            {
                map[i] = -1;
                if (!used[i]) continue;
                map[i] = verts.Count;
                verts.Add(Vertices.Items[i]);
                if (colors) cols.Add(VertexColors.Items[i]);
                if (normals) norms.Add(Normals.Items[i]);
            }
            Vertices.Items.Clear(); Vertices.Items.AddRange(verts);
            VertexColors.Items.Clear(); VertexColors.Items.AddRange(cols);
            Normals.Items.Clear(); Normals.Items.AddRange(norms);
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces.Items[i];
                Faces.Items[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            return true;
        }

        public bool RebuildNormals()
        {
            FaceNormals.ComputeFaceNormals();
            return Normals.ComputeNormals();
        }

        public bool IsValid => IsValidWithLog(out _);

        /// <summary>
        /// The stub checks only the face count, the lengths of the colour and normal lists, and the
        /// face index ranges. Rhino's check covers more, such as vertex coordinates that are not
        /// finite.
        /// </summary>
        public bool IsValidWithLog(out string log)
        {
            int n = Vertices.Count;
            var problems = new List<string>();
            if (Faces.Count == 0) problems.Add("mesh has no faces");
            if (VertexColors.Count != 0 && VertexColors.Count != n) problems.Add($"{VertexColors.Count} colours for {n} vertices");
            if (Normals.Count != 0 && Normals.Count != n) problems.Add($"{Normals.Count} normals for {n} vertices");
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces.Items[i];
                if (Math.Min(Math.Min(f.A, f.B), Math.Min(f.C, f.D)) < 0 || Math.Max(Math.Max(f.A, f.B), Math.Max(f.C, f.D)) >= n)
                    problems.Add($"face {i} has a vertex index out of range");
            }
            log = problems.Count == 0 ? "Valid mesh." : string.Join("; ", problems);
            return problems.Count == 0;
        }

        /// <summary>Closest point on the faces; the face index, or -1 when none lies within maxDist (0: no limit).</summary>
        public int ClosestPoint(Point3d p, out Point3d closest, double maximumDistance)
        {
            var mp = ClosestMeshPoint(p, maximumDistance);
            closest = mp?.Point ?? Point3d.Unset;
            return mp?.FaceIndex ?? -1;
        }

        public MeshPoint ClosestMeshPoint(Point3d p, double maximumDistance)
        {
            MeshPoint best = null;
            double bestD = maximumDistance > 0 ? maximumDistance * maximumDistance : double.MaxValue;
            for (int fi = 0; fi < Faces.Count; fi++)
            {
                var f = Faces.Items[fi];
                int[][] tris = f.IsQuad ? new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } } : new[] { new[] { 0, 1, 2 } };
                int[] idx = { f.A, f.B, f.C, f.D };
                foreach (var t in tris)
                {
                    var q = ClosestOnTriangle(p, Vertices.Items[idx[t[0]]], Vertices.Items[idx[t[1]]], Vertices.Items[idx[t[2]]], out double u, out double v, out double w);
                    double d = q.DistanceToSquared(p);
                    if (d > bestD) continue;
                    bestD = d;
                    var weights = new double[4];
                    weights[t[0]] += u; weights[t[1]] += v; weights[t[2]] += w;
                    best = new MeshPoint { Point = q, FaceIndex = fi, T = weights };
                }
            }
            return best;
        }

        /// <summary>The normal at a mesh point, interpolated from the vertex normals (the face normal when there are none).</summary>
        public Vector3d NormalAt(MeshPoint mp)
        {
            var f = Faces[mp.FaceIndex];
            Vector3d n;
            if (Normals.Count == Vertices.Count)
            {
                int[] idx = { f.A, f.B, f.C, f.D };
                n = Vector3d.Zero;
                for (int k = 0; k < (f.IsQuad ? 4 : 3); k++) n += (Vector3d)Normals[idx[k]] * mp.T[k];
            }
            else n = FaceNormal(f);
            n.Unitize();
            return n;
        }

        internal Vector3d FaceNormal(MeshFace f)
        {
            Point3d a = Vertices.Items[f.A], b = Vertices.Items[f.B], c = Vertices.Items[f.C], d = Vertices.Items[f.D];
            var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            n.Unitize();
            return n;
        }

        internal IEnumerable<(Point3d, Point3d, Point3d)> Triangles()
        {
            foreach (var f in Faces.Items)
            {
                yield return (Vertices.Items[f.A], Vertices.Items[f.B], Vertices.Items[f.C]);
                if (f.IsQuad) yield return (Vertices.Items[f.A], Vertices.Items[f.C], Vertices.Items[f.D]);
            }
        }

        static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double u, out double v, out double w)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { u = 1; v = w = 0; return a; }
            Vector3d bp = p - b;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { v = 1; u = w = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { v = d1 / (d1 - d3); u = 1 - v; w = 0; return a + ab * v; }
            Vector3d cp = p - c;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { w = 1; u = v = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { w = d2 / (d2 - d6); u = 1 - w; v = 0; return a + ac * w; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            {
                w = (d4 - d3) / ((d4 - d3) + (d5 - d6)); v = 1 - w; u = 0;
                return b + (c - b) * w;
            }
            double denom = 1.0 / (va + vb + vc);
            v = vb * denom; w = vc * denom; u = 1 - v - w;
            return a + ab * v + ac * w;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        internal readonly List<Point3f> Items = new();
        public int Count => Items.Count;
        public Point3f this[int i] => Items[i];
        public int Add(Point3f p) { Items.Add(p); return Items.Count - 1; }
        public int Add(Point3d p) => Add((float)p.X, (float)p.Y, (float)p.Z);
        public int Add(float x, float y, float z) => Add(new Point3f(x, y, z));
        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
        public bool SetVertex(int i, Point3f p) { Items[i] = p; return true; }
        public bool SetVertex(int i, Point3d p) => SetVertex(i, new Point3f((float)p.X, (float)p.Y, (float)p.Z));
    }

    public class MeshFaceList
    {
        internal readonly List<MeshFace> Items = new();
        public int Count => Items.Count;
        public MeshFace this[int i] => Items[i];
        public int AddFace(MeshFace f) { Items.Add(f); return Items.Count - 1; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
    }

    public class MeshVertexColorList
    {
        internal readonly List<Color> Items = new();
        public int Count => Items.Count;
        public Color this[int i] { get => Items[i]; set => Items[i] = value; }
        public int Add(Color c) { Items.Add(c); return Items.Count - 1; }
    }

    public class MeshVertexNormalList
    {
        readonly Mesh _mesh;
        internal readonly List<Vector3f> Items = new();
        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }
        public int Count => Items.Count;
        public Vector3f this[int i] => Items[i];
        public int Add(Vector3f n) { Items.Add(n); return Items.Count - 1; }
        public bool SetNormal(int i, Vector3f n) { Items[i] = n; return true; }

        /// <summary>Vertex normals: the unitized sum of the area-weighted normals of the faces around each vertex.</summary>
        public bool ComputeNormals()
        {
            var sum = new Vector3d[_mesh.Vertices.Count];
            foreach (var f in _mesh.Faces.Items)
            {
                Point3d a = _mesh.Vertices[f.A], b = _mesh.Vertices[f.B], c = _mesh.Vertices[f.C];
                var n1 = Vector3d.CrossProduct(b - a, c - a);
                sum[f.A] += n1; sum[f.B] += n1; sum[f.C] += n1;
                if (!f.IsQuad) continue;
                var n2 = Vector3d.CrossProduct(c - a, (Point3d)_mesh.Vertices[f.D] - a);
                sum[f.A] += n2; sum[f.C] += n2; sum[f.D] += n2;
            }
            Items.Clear();
            foreach (var s in sum)
            {
                var n = s;
                if (!n.Unitize()) n = Vector3d.Zero;
                Items.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }

    public class MeshFaceNormalList
    {
        readonly Mesh _mesh;
        internal readonly List<Vector3f> Items = new();
        internal MeshFaceNormalList(Mesh mesh) { _mesh = mesh; }
        public int Count => Items.Count;
        public Vector3f this[int i] => Items[i];

        public bool ComputeFaceNormals()
        {
            Items.Clear();
            foreach (var f in _mesh.Faces.Items)
            {
                var n = _mesh.FaceNormal(f);
                Items.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
            }
            return true;
        }
    }
}
