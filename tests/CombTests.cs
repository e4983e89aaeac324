using Rhino.Geometry;
using WoollyRhino.CombTool;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class CombTests
{
    static (Point3d Root, Point3d Tip, double Length)[] Strands(Mesh m)
    {
        var list = new List<(Point3d, Point3d, double)>();
        for (int b = 0; b < m.Vertices.Count; b += PerStrand)
        {
            double len = 0;
            // Rings turn rigidly about the right-hand vertex of the ring before, so that chain keeps its length.
            for (int i = 3; i <= PerStrand; i += 2) len += ((Point3d)m.Vertices[b + i - 2]).DistanceTo(m.Vertices[b + Math.Min(i, PerStrand - 1)]);
            list.Add((m.Vertices[b], m.Vertices[b + PerStrand - 1], len));
        }
        return list.ToArray();
    }

    [Fact]
    public void Drag_LeansStrandsUnderTheStrokeAndKeepsTheirLength()
    {
        var doc = DocWithFur();
        var before = Strands(MeshOf(doc, "fur"));
        string output = Run("wrComb fur Enter Radius=2 " + Stroke(doc) + " Enter");
        Assert.Contains("Base = \"base\" (auto-detected)", output);
        var after = Strands(MeshOf(doc, "fur"));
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

    [Fact]
    public void Command_EndsWithObjectsShownAndTheBrushOff()
    {
        var doc = DocWithFur();
        var fur = Named(doc, "fur");
        Run("wrComb fur Enter " + Drag(doc, new(2, 5, 0), new(3, 5, 0)) + " Esc");
        Assert.False(doc.Objects.Find(fur.Id).IsHidden);
        doc.Views.Redraw();
        Assert.Equal(0, doc.Views.ActiveView.DisplayPipeline.Circles);
    }

    [Fact]
    public void Rebuild_KeepsLockedVertices_AndStiffnessHoldsTheBendTowardTheTip()
    {
        var verts = Enumerable.Range(0, 9).Select(i => new Point3d(i % 2, 0, i / 2)).ToArray();
        var bend = new Dictionary<double, double>();
        foreach (double stiffness in new[] { 0.25, 4.0 })
        {
            var sd = new StrandData(verts, lockCount: 2, ringSize: 2) { TipOffset = new Vector3d(2, 0, 0) };
            sd.Rebuild(stiffness);
            Assert.Equal(verts[..2], sd.LivePos[..2]);
            bend[stiffness] = sd.LivePos[3].DistanceTo(verts[3]);
        }
        Assert.True(bend[0.25] > 2 * bend[4.0]);
    }

    [Fact]
    public void Flatten_LaysStrandsIntoTheBasePlane()
    {
        var doc = DocWithFur();
        // Flatten lays a strand down along the way it already leans, so the first stroke combs them over.
        Run("wrComb fur Enter Radius=2 " + Stroke(doc) + " Enter");
        var before = Strands(MeshOf(doc, "fur"));
        Run("wrComb fur Enter BrushEffect=Flatten StrengthMult=20 " + Stroke(doc) + " BrushEffect=View StrengthMult=1.5 Enter");
        var after = Strands(MeshOf(doc, "fur"));
        var under = Enumerable.Range(0, before.Length).Where(i => Math.Abs(before[i].Root.Y - 5) < 1).ToArray();
        Assert.All(under, i => Assert.Equal(before[i].Length, after[i].Length, 3));
        // The locked root ring stays upright, so a flattened tip lies a little above the base.
        Assert.True(under.Count(i => before[i].Tip.Z > 1.5 && after[i].Tip.Z < 0.5) >= under.Length / 4);
    }

    [Fact]
    public void Undo_RestoresTheStrokeBefore()
    {
        var doc = DocWithFur();
        var before = Strands(MeshOf(doc, "fur"));
        Assert.Contains("Undo — 0 stroke(s) remaining", Run("wrComb fur Enter Radius=2 " + Stroke(doc) + " Undo Enter"));
        var after = Strands(MeshOf(doc, "fur"));
        Assert.Equal(before.Select(s => s.Tip), after.Select(s => s.Tip));
    }

    [Fact]
    public void BaseAwayFromTheRoots_IsAskedFor()
    {
        var doc = NewDoc();
        AddStrands(doc, Lattice(50, 52, 1));
        string output = Run("wrComb fur Enter fur base Enter");
        Assert.Contains("couldn't auto-detect the base — please select it.", output);
        Assert.Contains("fur cannot be picked here.", output);
        Assert.Contains("Base = \"base\" (selected)", output);
    }
}
