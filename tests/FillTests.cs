/*
 * Runs wrFill against a fur mesh of 16 upright strands over the base grid, paints strokes along y
 * = 5, and checks the strands added, the settings stamp and the saved options. Counts are in units
 * of PerStrand, nine vertices per strand, so 16 * PerStrand is the untouched source and anything
 * past it belongs to the fill. The last test calls MeshAnalyser directly on known strands.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Geometry;
using WoollyRhino.FillTool;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class FillTests
{
    /// <summary>
    /// Thirteen events run from x = 1 to x = 7 along y = 5.
    /// </summary>
    static string Stroke(RhinoDoc doc) => Host.Stroke(doc, 13);

    /// <summary>
    /// Lattice(0.5, 9.5, 3) gives 0.5, 3.5, 6.5 and 9.5 on each axis, the 16 source strands.
    /// </summary>
    static RhinoDoc DocWithFur() => Host.DocWithFur(3);

    [Fact]
    public void Fill_JoinsNewStrandsToTheSource_AndRestampsIt()
    {
        var doc = DocWithFur();
        string output = Run("wrFill fur Enter base Radius=1.5 " + Stroke(doc) + " Enter");
        Assert.Contains("using exact settings stamped by the source wrHair command", output);
        int added = int.Parse(Regex.Match(output, @"Joined (\d+) strand").Groups[1].Value);
        Assert.True(added > 3, output);
        var m = MeshOf(doc, "fur");
        // Vertex count, colour count and the stamped VertCount must all agree after the join.
        Assert.Equal((16 + added) * PerStrand, m.Vertices.Count);
        Assert.Equal(m.Vertices.Count, m.VertexColors.Count);
        Assert.True(FurSettings.TryRead(Named(doc, "fur"), out var s));
        Assert.Equal(m.Vertices.Count, s.VertCount);
        Assert.Contains("Total: " + (16 + added) + " strands", output);
        Assert.All(new[] { ("FillFur", "RadiusWorld"), ("FillFur", "DensityScale"), ("FillFur", "JoinToSource"), ("FurHair", "Seed") },
                   e => Assert.NotNull(doc.Strings.GetValue(e.Item1, e.Item2)));
    }

    [Fact]
    public void NewRoots_KeepTheSpacingOfTheDensity_AndTheFurCannotBeItsOwnBase()
    {
        var doc = DocWithFur();
        string output = Run("wrFill fur Enter fur base Radius=2 DensityScale=4 " + Stroke(doc) + " Enter");
        Assert.Contains("fur cannot be picked here.", output);
        var m = MeshOf(doc, "fur");
        var roots = Enumerable.Range(16, m.Vertices.Count / PerStrand - 16)
            .Select(k => ((Point3d)m.Vertices[k * PerStrand] + (Point3d)m.Vertices[k * PerStrand + 1]) * 0.5).ToList();
        Assert.True(roots.Count > 10, output);
        // The stamped Density of 1 scaled by 4 sets the closest allowed root spacing at 1 /
        // sqrt(4) = 0.5.
        double minDist = 1 / Math.Sqrt(1.0 * 4);
        for (int i = 0; i < roots.Count; i++)
            for (int j = i + 1; j < roots.Count; j++)
                Assert.True(roots[i].DistanceTo(roots[j]) >= minDist - 1e-4);
    }

    [Fact]
    public void SurfaceRibbons_LieAcrossTheBaseNormal()
    {
        var doc = DocWithFur();
        Run("wrFill fur Enter Curl=0.5 RibbonMode=2 base Radius=1.5 " + Stroke(doc) + " Enter");
        var m = MeshOf(doc, "fur");
        Assert.True(m.Vertices.Count > 16 * PerStrand);
        // Rises are measured only on the new strands; zero means each vertex pair is level, lying
        // across the +Z base normal.
        Assert.All(SideRises(m, PerStrand, 16 * PerStrand), rise => Assert.Equal(0, rise, 6));
    }

    [Fact]
    public void Undo_RemovesTheLastStroke()
    {
        var doc = DocWithFur();
        string output = Run("wrFill fur Enter base Radius=1.5 " + Stroke(doc) + " " + Stroke(doc) + " Undo Enter");
        int kept = int.Parse(Regex.Match(output, @"Undo — (\d+) strand").Groups[1].Value);
        Assert.Contains($"Joined {kept} strand", output);
        Assert.Equal((16 + kept) * PerStrand, MeshOf(doc, "fur").Vertices.Count);
    }

    [Fact]
    public void Separate_AddsAMeshWithItsOwnStamp_AndCancelAddsNothing()
    {
        var doc = DocWithFur();
        Run("wrFill fur Enter base " + Stroke(doc) + " Esc");
        // The stroke ended by Esc leaves just the base and the fur.
        Assert.Equal(2, doc.Objects.Count());
        Run("wrFill fur Enter Join=Separate base Radius=1.5 " + Stroke(doc) + " Enter");
        Assert.Equal(16 * PerStrand, MeshOf(doc, "fur").Vertices.Count);
        var added = doc.Objects.Last();
        Assert.True(FurSettings.TryRead(added, out var s));
        Assert.Equal(((Mesh)added.Geometry).Vertices.Count, s.VertCount);
        Assert.Equal("False", doc.Strings.GetValue("FillFur", "JoinToSource"));
    }

    [Fact]
    public void EditedSource_FallsBackToTheAveragedAnalysis()
    {
        var doc = DocWithFur();
        // A stamped count of 1 no longer matches the mesh, which triggers the fallback.
        FurSettings.RefreshVertCount(Named(doc, "fur"), 1);
        Assert.Contains("source mesh was joined/edited", Run("wrFill fur Enter Esc"));
    }

    [Fact]
    public void Analyse_ReadsKnownRibbonStrands()
    {
        var doc = NewDoc();
        AddStrands(doc, Lattice(0, 6, 2), length: 2, root: Color.FromArgb(0, 0, 0), tip: Color.FromArgb(160, 80, 240));
        var r = MeshAnalyser.Analyse(MeshOf(doc, "fur"));
        // Four segments give five spine points per strand, and the root half-width of 0.05 gives a
        // width of 0.1.
        Assert.Equal(5, r.VertsPerStrand);
        Assert.Equal(0.1, r.Width, 3);
        Assert.Equal(2.0, r.Length, 1);
        Assert.Equal(0, r.LengthVar);
        // The colours are read at the vertices nearest the end face centroids: one ring in from each end.
        Assert.Equal(Color.FromArgb(255, 40, 20, 60), r.RootColor);
        Assert.Equal(Color.FromArgb(255, 120, 60, 180), r.TipColor);
        // Lattice(0, 6, 2) puts four roots on each axis, 16 in all.
        Assert.Equal(16, r.DiagRootCount);
    }
}
