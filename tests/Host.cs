// Test plumbing: the plug-in is loaded once per process as the host loads it, each test gets a fresh
// document, and typed input goes through RhinoApp.RunScript with the printed output captured.
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WoollyRhino.Tests;

static class Host
{
    /// <summary>Vertices of one strand made by AddStrands with its default 4 segments.</summary>
    public const int PerStrand = 9;

    static Host() => RhinoApp.LoadPlugIn(typeof(WoollyRhinoPlugIn).Assembly);

    /// <summary>A fresh document holding a flat n x n grid of unit quads on z = 0 named "base", faces turned to +Z.</summary>
    public static RhinoDoc NewDoc(int n = 10)
    {
        var doc = RhinoDoc.Create(null);
        var m = new Mesh();
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++) m.Vertices.Add(i, j, 0.0);
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++) m.Faces.AddFace(j * (n + 1) + i, j * (n + 1) + i + 1, (j + 1) * (n + 1) + i + 1, (j + 1) * (n + 1) + i);
        m.Normals.ComputeNormals();
        doc.Objects.AddMesh(m, new ObjectAttributes { Name = "base" });
        return doc;
    }

    /// <summary>Adds straight upright ribbon strands (wrHair's layout: a vertex pair per spine point, one tip vertex)
    /// with roots at the given points, coloured root to tip, stamped with FurSettings, named "fur".</summary>
    public static RhinoObject AddStrands(RhinoDoc doc, IEnumerable<Point3d> roots, double length = 2, int segments = 4,
                                         Color? root = null, Color? tip = null)
    {
        Color r = root ?? Color.FromArgb(40, 25, 10), t = tip ?? Color.FromArgb(210, 180, 130);
        var m = new Mesh();
        foreach (var p in roots)
        {
            int b = m.Vertices.Count;
            for (int v = 0; v <= segments; v++)
            {
                double f = (double)v / segments, hw = 0.05 * (1 - f);
                var c = Color.FromArgb((int)(r.R + (t.R - r.R) * f), (int)(r.G + (t.G - r.G) * f), (int)(r.B + (t.B - r.B) * f));
                var s = p + new Vector3d(0, 0, length * f);
                if (v < segments) { m.Vertices.Add(s - new Vector3d(hw, 0, 0)); m.Vertices.Add(s + new Vector3d(hw, 0, 0)); m.VertexColors.Add(c); }
                else m.Vertices.Add(s);
                m.VertexColors.Add(c);
            }
            for (int f = 0; f < segments - 1; f++) m.Faces.AddFace(b + 2 * f, b + 2 * f + 1, b + 2 * f + 3, b + 2 * f + 2);
            m.Faces.AddFace(b + 2 * segments - 2, b + 2 * segments - 1, b + 2 * segments);
        }
        m.Normals.ComputeNormals();
        var attr = new ObjectAttributes { Name = "fur", LayerIndex = doc.Layers.Add(new Layer { Name = "FurHair" }) };
        attr.SetUserString(FurShadedConduit.FurMarker, "1");
        new FurSettings { Length = length, Segments = segments, VertsPerStrand = segments + 1, Density = 1, Width = 0.1,
                          RootArgb = r.ToArgb(), TipArgb = t.ToArgb(), VertCount = m.Vertices.Count }.Write(attr);
        return doc.Objects.Find(doc.Objects.AddMesh(m, attr));
    }

    /// <summary>The base grid with upright strands rooted every <paramref name="step"/> units, the view framed on them.</summary>
    public static RhinoDoc DocWithFur(double step = 1, Color? root = null, Color? tip = null)
    {
        var doc = NewDoc();
        AddStrands(doc, Lattice(0.5, 9.5, step), root: root, tip: tip);
        Frame(doc);
        return doc;
    }

    /// <summary>A drag along y = 5 from x = 1, a pixel event every half unit.</summary>
    public static string Stroke(RhinoDoc doc, int events = 17) =>
        Drag(doc, Enumerable.Range(2, events).Select(i => new Point3d(i * 0.5, 5, 0)).ToArray());

    /// <summary>The rise along Z across each vertex pair of the ribbon strands of <paramref name="per"/> vertices from vertex <paramref name="from"/> on.</summary>
    public static IEnumerable<double> SideRises(Mesh m, int per, int from = 0) =>
        Enumerable.Range(0, (m.Vertices.Count - from) / per).SelectMany(s => Enumerable.Range(0, per / 2)
            .Select(k => (double)m.Vertices[from + s * per + 2 * k + 1].Z - m.Vertices[from + s * per + 2 * k].Z));

    public static IEnumerable<Point3d> Lattice(double from, double to, double step)
    {
        for (double y = from; y <= to + 1e-9; y += step)
            for (double x = from; x <= to + 1e-9; x += step) yield return new Point3d(x, y, 0);
    }

    /// <summary>Runs a line of typed input and returns what it printed.</summary>
    public static string Run(string script)
    {
        var old = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { RhinoApp.RunScript(script, false); }
        finally { Console.SetOut(old); }
        return output.ToString();
    }

    /// <summary>The Drag tokens for a stroke through world points, in the viewport's pixels.</summary>
    public static string Drag(RhinoDoc doc, params Point3d[] world)
    {
        var vp = doc.Views.ActiveView.ActiveViewport;
        return "Drag " + string.Join(" ", world.Select(p => { var c = vp.WorldToClient(p); return $"{(int)Math.Round(c.X)},{(int)Math.Round(c.Y)}"; }));
    }

    public static void Frame(RhinoDoc doc) => doc.Views.ActiveView.ActiveViewport.ZoomExtents();

    public static Mesh MeshOf(RhinoDoc doc, string name) => (Mesh)doc.Objects.First(o => o.Attributes.Name == name).Geometry;

    public static RhinoObject Named(RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);
}
