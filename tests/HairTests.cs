/*
 * Runs wrHair on the 10 x 10 base grid and checks the fur it adds on the FurHair layer: strand
 * counts, vertex layout, colours, the settings stamp, saved defaults and polyline output. At
 * Density 0.5 the 100-unit base gives 50 strands, and with the default layout each strand holds 17
 * vertices.
 */
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class HairTests
{
    /// <summary>
    /// Fur is found by layer name, so both mesh and curve output are picked up.
    /// </summary>
    static RhinoObject[] Fur(RhinoDoc doc) => doc.Objects.Where(o => doc.Layers[o.Attributes.LayerIndex].Name == "FurHair").ToArray();

    [Fact]
    public void Hair_GrowsOneColouredStampedMeshOnFurHair()
    {
        var doc = NewDoc();
        string output = Run("wrHair base Density=0.5 Length=2 Enter");
        Assert.Contains("Growing 50 strands", output);
        var fur = Assert.Single(Fur(doc));
        var m = (Mesh)fur.Geometry;
        Assert.Equal(50 * 17, m.Vertices.Count);
        // Vertex 0 carries the default root colour, and vertex 16, the strand's tip vertex,
        // carries the default tip colour.
        Assert.Equal(Color.FromArgb(40, 25, 10).ToArgb(), m.VertexColors[0].ToArgb());
        Assert.Equal(Color.FromArgb(210, 180, 130).ToArgb(), m.VertexColors[16].ToArgb());
        Assert.Equal("1", fur.Attributes.GetUserString("WoollyRhinoFur"));
        Assert.Equal("FurHair_VertexColor", fur.Attributes.RenderMaterial.Name);
        Assert.True(FurSettings.TryRead(fur, out var s));
        // Nine spine points stored as eight vertex pairs plus one tip give 17 vertices, and 50
        // strands give 850.
        Assert.Equal((9, 850, 2.0), (s.VertsPerStrand, s.VertCount, s.Length));
        Assert.Equal("0.5", doc.Strings.GetValue("FurHair", "Density"));
    }

    [Fact]
    public void SurfaceRibbons_LieAcrossTheBaseNormal()
    {
        var doc = NewDoc();
        // Wind bends the strands out of one plane; RibbonMode 2 (Surface) is the default.
        Run("wrHair base Density=0.5 WindX=1 Enter");
        var m = (Mesh)Assert.Single(Fur(doc)).Geometry;
        Assert.All(SideRises(m, 17), rise => Assert.Equal(0, rise, 6));
    }

    [Fact]
    public void Options_AreRangeChecked_SavedAsNextDefaults_AndTheSeedRepeats()
    {
        var doc = NewDoc();
        string output = Run("wrHair base Density=0.5 Segments=1 Seed=3 Enter");
        // The bad Segments value is reported but the run still finishes, since two meshes exist
        // after the second run.
        Assert.Contains("Invalid value for Segments", output);
        Run("wrHair base Enter");
        var meshes = Fur(doc).Select(o => (Mesh)o.Geometry).ToArray();
        Assert.Equal(2, meshes.Length);
        Assert.Equal(50 * 17, meshes[1].Vertices.Count);
        // The second run passes no options and so runs on saved defaults; identical vertices show
        // the random layout repeats.
        Assert.Equal(Enumerable.Range(0, 850).Select(i => meshes[0].Vertices[i]), Enumerable.Range(0, 850).Select(i => meshes[1].Vertices[i]));
        // Both meshes share one render material rather than each adding its own.
        Assert.Single(doc.RenderMaterials);
    }

    [Fact]
    public void PolylineOutput_AddsOneGroupOfStrandCurves()
    {
        var doc = NewDoc();
        Run("wrHair base Density=0.5 Output=Polylines Enter");
        var fur = Fur(doc);
        Assert.Equal(50, fur.Length);
        Assert.All(fur, o => Assert.Equal(ObjectType.Curve, o.ObjectType));
        Assert.Equal(1, doc.Groups.Count);
    }

    [Theory]
    [InlineData("wrHair Esc", "Selection cancelled.")]
    [InlineData("wrHair base Esc", "Cancelled.")]
    public void Cancel_AddsNothing(string script, string message)
    {
        var doc = NewDoc();
        Assert.Contains(message, Run(script));
        Assert.Single(doc.Objects);
    }

    [Fact]
    public void FurSettings_LeaveObjectsWithoutTheMarkerAlone()
    {
        var doc = NewDoc();
        var plain = Named(doc, "base");
        Assert.False(FurSettings.TryRead(plain, out _));
        FurSettings.RefreshVertCount(plain, 5);
        // The dictionary stays empty, so nothing was written to the unmarked object.
        Assert.Equal(0, plain.Attributes.UserDictionary.Count);
    }
}
