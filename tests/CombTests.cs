using Rhino.Geometry;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class CombTests
{
    static (Point3d Root, Point3d Tip, double Length)[] Strands(Mesh m, int perStrand)
    {
        var list = new List<(Point3d, Point3d, double)>();
        for (int b = 0; b < m.Vertices.Count; b += perStrand)
        {
            double len = 0;
            // Rings turn rigidly about the right-hand vertex of the ring before, so that chain keeps its length.
            for (int i = 3; i <= perStrand; i += 2) len += ((Point3d)m.Vertices[b + i - 2]).DistanceTo(m.Vertices[b + Math.Min(i, perStrand - 1)]);
            list.Add((m.Vertices[b], m.Vertices[b + perStrand - 1], len));
        }
        return list.ToArray();
    }

    /// <summary>A drag along y = 5 from x = 1 to x = 9, a pixel event every half unit.</summary>
    static string Stroke(Rhino.RhinoDoc doc, double y = 5) => Drag(doc, Enumerable.Range(2, 17).Select(i => new Point3d(i * 0.5, y, 0)).ToArray());

    [Fact]
    public void Drag_LeansStrandsUnderTheStrokeAndKeepsTheirLength()
    {
        var doc = NewDoc();
        AddStrands(doc, Lattice(0.5, 9.5, 1));
        Frame(doc);
        var before = Strands(MeshOf(doc, "fur"), 9);
        string output = Run("wrComb fur Enter Radius=2 " + Stroke(doc) + " Enter");
        Assert.Contains("Base = \"base\" (auto-detected)", output);
        var after = Strands(MeshOf(doc, "fur"), 9);
        int leaned = 0;
        for (int i = 0; i < before.Length; i++)
        {
            Assert.Equal(before[i].Root, after[i].Root);
            Assert.Equal(before[i].Length, after[i].Length, 3);
            if (Math.Abs(before[i].Root.Y - 5) > 2.5) Assert.Equal(before[i].Tip, after[i].Tip);
            else if (after[i].Tip.X > before[i].Tip.X + 0.1 && Math.Abs(after[i].Tip.Y - before[i].Tip.Y) < 0.05) leaned++;
        }
        Assert.True(leaned > 5, output);
    }
}
