/*
 * Checks that wrComb, run from typed input, leans, flattens and undoes fur strands while keeping
 * their roots and lengths, and that StrandData.Rebuild keeps locked vertices. Each test builds a
 * fresh document with the Host helpers, types a script with Run plus Drag or Stroke tokens, then
 * reads the "fur" mesh again. Strands reduces every strand to root, tip and chain length so the
 * states before and after can be compared index by index.
 */
using Rhino.Geometry;
using WoollyRhino.CombTool;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class CombTests
{
    /// <summary>
    /// Reads the ribbon layout from AddStrands; for a 9-vertex strand the summed chain runs
    /// 1→3→5→7→8, so the last leg ends on the tip.
    /// </summary>
    static (Point3d Root, Point3d Tip, double Length)[] Strands(Mesh m)
    {
        var list = new List<(Point3d, Point3d, double)>();
        // Assumes the vertex count is a whole multiple of PerStrand, which holds for meshes from
        // AddStrands with default segments.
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
        // Stroke drags along y = 5 from x = 1 to x = 9.
        string output = Run("wrComb fur Enter Radius=2 " + Stroke(doc) + " Enter");
        Assert.Contains("Base = \"base\" (auto-detected)", output);
        var after = Strands(MeshOf(doc, "fur"));
        int leaned = 0;
        for (int i = 0; i < before.Length; i++)
        {
            Assert.Equal(before[i].Root, after[i].Root);
            Assert.Equal(before[i].Length, after[i].Length, 3);
            // Strands rooted more than 2.5 from the stroke line must keep their tips exactly; the
            // rest count as leaned only if the tip moved along +X, the stroke's direction, without
            // drifting in Y.
            if (Math.Abs(before[i].Root.Y - 5) > 2.5) Assert.Equal(before[i].Tip, after[i].Tip);
            else if (after[i].Tip.X > before[i].Tip.X + 0.1 && Math.Abs(after[i].Tip.Y - before[i].Tip.Y) < 0.05) leaned++;
        }
        // The printed output is the failure message, so a failing run shows its log.
        Assert.True(leaned > 5, output);
    }

    /// <summary>
    /// Pairs tips by index, so it relies on the command keeping strand order in the mesh.
    /// </summary>
    static int Leaned((Point3d Root, Point3d Tip, double Length)[] before, Mesh after) =>
        Strands(after).Where((s, i) => s.Tip.DistanceTo(before[i].Tip) > 0.1).Count();

    [Fact]
    public void StrokeStartingOnHair_GoesOnCombingBetweenTheStrands()
    {
        var doc = DocWithFur();
        var before = Strands(MeshOf(doc, "fur"));
        // The press lands on a strand, so the brush starts on hair; the rest of the stroke runs between the rows.
        var path = Enumerable.Range(5, 8).Select(i => new Point3d(i * 0.5, 5, 0)).Prepend(new Point3d(2.5, 4.5, 0)).ToArray();
        // Drag(doc, path) turns the path into viewport pixels before typing it.
        Run("wrComb fur Enter Radius=2 Strength=Constant " + Drag(doc, path) + " Enter");
        Assert.True(Leaned(before, MeshOf(doc, "fur")) > 5);
    }

    [Fact]
    public void Release_WhileTheWorkerStillCombs_CommitsItsJob()
    {
        var doc = NewDoc();
        AddStrands(doc, Lattice(0.5, 9.5, 0.1));
        // Frame is needed because Drag maps world points through the active viewport.
        Frame(doc);
        var before = Strands(MeshOf(doc, "fur"));
        // Thousands of strands under a wide brush keep the stroke's one job running past the release 15 ms on.
        Run("wrComb fur Enter Radius=3 Strength=Constant " + Drag(doc, new(3, 5, 0), new(5, 5, 0)) + " Enter");
        Assert.True(Leaned(before, MeshOf(doc, "fur")) > 100);
    }

    [Fact]
    public void Command_EndsWithObjectsShownAndTheBrushOff()
    {
        var doc = DocWithFur();
        var fur = Named(doc, "fur");
        // Ending with Esc rather than Enter, the fur must still end up shown.
        Run("wrComb fur Enter " + Drag(doc, new(2, 5, 0), new(3, 5, 0)) + " Esc");
        Assert.False(doc.Objects.Find(fur.Id).IsHidden);
        doc.Views.Redraw();
        // A redraw after the command must draw no brush circles.
        Assert.Equal(0, doc.Views.ActiveView.DisplayPipeline.Circles);
    }

    [Fact]
    public void Rebuild_KeepsLockedVertices_AndStiffnessHoldsTheBendTowardTheTip()
    {
        // Four vertex pairs at z = 0 to 3 with x = 0 and 1, then a tip vertex at z = 4.
        var verts = Enumerable.Range(0, 9).Select(i => new Point3d(i % 2, 0, i / 2)).ToArray();
        var bend = new Dictionary<double, double>();
        foreach (double stiffness in new[] { 0.25, 4.0 })
        {
            var sd = new StrandData(verts, lockCount: 2, ringSize: 2) { TipOffset = new Vector3d(2, 0, 0) };
            sd.Rebuild(stiffness);
            Assert.Equal(verts[..2], sd.LivePos[..2]);
            // Vertex 3, at (1, 0, 1), sits in the ring just above the locked one, so its move
            // measures the bend near the root.
            bend[stiffness] = sd.LivePos[3].DistanceTo(verts[3]);
        }
        Assert.True(bend[0.25] > 2 * bend[4.0]);
        // A strand of no more vertices than a ring keeps its root and swings the rest.
        var shortStrand = new StrandData(verts[..3], lockCount: 2, ringSize: 3) { TipOffset = new Vector3d(2, 0, 0) };
        shortStrand.Rebuild(1);
        Assert.Equal(verts[0], shortStrand.LivePos[0]);
        Assert.True(shortStrand.LivePos[2].X > 0.5);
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
        // Only the rows rooted at y = 4.5 and 5.5, right under the stroke, are checked.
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
        // The Undo token typed after the stroke undoes it inside the same command run.
        Assert.Contains("Undo — 0 stroke(s) remaining", Run("wrComb fur Enter Radius=2 " + Stroke(doc) + " Undo Enter"));
        var after = Strands(MeshOf(doc, "fur"));
        Assert.Equal(before.Select(s => s.Tip), after.Select(s => s.Tip));
    }

    [Fact]
    public void BaseAwayFromTheRoots_IsAskedFor()
    {
        var doc = NewDoc();
        // Roots at x, y from 50 to 52 lie outside the 10 x 10 base, so auto-detection fails.
        AddStrands(doc, Lattice(50, 52, 1));
        // The typed "fur" is refused as the base, then "base" is accepted.
        string output = Run("wrComb fur Enter fur base Enter");
        Assert.Contains("couldn't auto-detect the base — please select it.", output);
        Assert.Contains("fur cannot be picked here.", output);
        Assert.Contains("Base = \"base\" (selected)", output);
    }
}
