/*
 * Runs wrShave over a 10 x 10 lattice of fur strands and checks which strands go, that the rest
 * keep their colours and stamp, and that undo or cancel leave the mesh alone; the last test drives
 * MeshRecord.Rebuild directly.
 */
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using WoollyRhino.ShaveTool;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class ShaveTests
{
    static readonly Color Root = Color.FromArgb(40, 25, 10), Tip = Color.FromArgb(210, 180, 130);

    /// <summary>
    /// Takes the first vertex of each nine-vertex strand, the left one of its root pair.
    /// </summary>
    static Point3d[] Roots(Mesh m) => Enumerable.Range(0, m.Vertices.Count / PerStrand).Select(k => (Point3d)m.Vertices[k * PerStrand]).ToArray();

    [Fact]
    public void Drag_RemovesTheStrandsUnderIt_AndKeepsTheRestWithTheirColours()
    {
        var doc = DocWithFur(root: Root, tip: Tip);
        string output = Run("wrShave fur Enter Radius=1 " + Stroke(doc) + " Draw Enter");
        Assert.Contains("lines ", output);
        var m = MeshOf(doc, "fur");
        var roots = Roots(m);
        int removed = 100 - roots.Length;
        Assert.Contains($"Removed {removed} strand(s). {roots.Length} remaining.", output);
        Assert.True(removed >= 10, output);
        // Only the two rows beside the stroke (y = 4.5 and 5.5) lie within the brush.
        Assert.Equal(80, roots.Count(r => Math.Abs(r.Y - 5) > 1));
        for (int k = 0; k < roots.Length; k++)
        {
            Assert.Equal(Root.ToArgb(), m.VertexColors[k * PerStrand].ToArgb());
            Assert.Equal(Tip.ToArgb(), m.VertexColors[k * PerStrand + PerStrand - 1].ToArgb());
        }
        Assert.True(FurSettings.TryRead(Named(doc, "fur"), out var s));
        Assert.Equal(m.Vertices.Count, s.VertCount);
        Assert.Equal("1", doc.Strings.GetValue("ShaveFur", "RadiusWorld"));
    }

    [Theory]
    [InlineData(" Undo Enter", "Nothing painted.")]
    [InlineData(" Esc", "Cancelled.")]
    public void UndoneOrCancelledStrokes_ChangeNothing(string end, string message)
    {
        var doc = DocWithFur();
        var before = MeshOf(doc, "fur");
        Assert.Contains(message, Run("wrShave fur Enter Radius=1 " + Stroke(doc) + end));
        // The same Mesh instance means the object's geometry was never replaced.
        Assert.Same(before, MeshOf(doc, "fur"));
    }

    [Fact]
    public void Rebuild_DropsExactlyTheNamedStrands()
    {
        var doc = NewDoc();
        var fur = AddStrands(doc, new[] { new Point3d(1, 1, 0), new Point3d(2, 1, 0), new Point3d(3, 1, 0) });
        var rec = new MeshRecord(fur.Id, (Mesh)fur.Geometry, 10);
        // Strand ids start at the given offset of 10 and run in mesh order.
        Assert.Equal(new[] { 10, 11, 12 }, rec.Strands.Select(s => s.GlobalStrandId));
        var m = rec.Rebuild(new HashSet<int> { 11 });
        // Dropping one of three strands leaves 18 vertices, colours and normals, and eight faces:
        // three quads and a triangle per strand.
        Assert.Equal((2 * PerStrand, 2 * PerStrand, 2 * PerStrand, 8), (m.Vertices.Count, m.VertexColors.Count, m.Normals.Count, m.Faces.Count));
        // Roots sit at x = 1 and 3; the left vertex of each pair is offset by the 0.05 half-width,
        // giving 0.95 and 2.95.
        Assert.Equal(new[] { 0.95, 2.95 }, Roots(m).Select(r => Math.Round(r.X, 2)));
    }
}
