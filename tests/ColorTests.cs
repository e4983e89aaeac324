/*
 * Drives the wrColor command through typed input against small vertex-coloured strips and checks
 * the recoloured vertices and the root and tip colours kept in the object's user dictionary. Each
 * test builds a strip with Strip, runs a script through Run and reads colours back with Colours,
 * so every expected array holds one entry per vertex pair, root first.
 */
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class ColorTests
{
    /// <summary>A strip of vertex pairs named "strip", one colour per pair, root first.</summary>
    static RhinoObject Strip(RhinoDoc doc, params Color[] pairColours)
    {
        // Pair i sits at y = i with both vertices in pairColours[i]; from the second pair on, a
        // quad joins it to the previous pair, so three colours give six vertices and two faces.
        var m = new Mesh();
        for (int i = 0; i < pairColours.Length; i++)
        {
            m.Vertices.Add(0.0, i, 0.0); m.Vertices.Add(1.0, i, 0.0);
            m.VertexColors.Add(pairColours[i]); m.VertexColors.Add(pairColours[i]);
            if (i > 0) m.Faces.AddFace(2 * i - 2, 2 * i - 1, 2 * i + 1, 2 * i);
        }
        return doc.Objects.Find(doc.Objects.AddMesh(m, new ObjectAttributes { Name = "strip" }));
    }

    /// <summary>
    /// Alpha is masked off and only even vertex indices are kept, giving one RGB value per pair in
    /// strip order.
    /// </summary>
    static int[] Colours(RhinoDoc doc) => Enumerable.Range(0, MeshOf(doc, "strip").VertexColors.Count)
        .Select(i => MeshOf(doc, "strip").VertexColors[i].ToArgb() & 0xFFFFFF).Where((_, i) => i % 2 == 0).ToArray();

    [Fact]
    public void PickedGradient_RemapsRootMiddleAndTip_AndIsStored()
    {
        var doc = NewDoc();
        Strip(doc, Color.FromArgb(0, 0, 0), Color.FromArgb(100, 50, 0), Color.FromArgb(200, 100, 0));
        string output = Run("wrColor strip Pick 255,0,0 Pick#2 0,0,255 Apply");
        Assert.Contains("auto-detected Root #000000  Tip #C86400", output);
        // The middle pair lies halfway along the detected axis (R 100 of 200), so it lands halfway
        // from red to blue, 0x80 in both R and B.
        Assert.Equal(new[] { 0xFF0000, 0x800080, 0x0000FF }, Colours(doc));
        var d = Named(doc, "strip").Attributes.UserDictionary;
        Assert.Equal((255, 0, 255), (d.GetInteger("RootColorR", -1), d.GetInteger("TipColorR", -1), d.GetInteger("TipColorB", -1)));
        Assert.Contains("Loaded from metadata — Root #FF0000  Tip #0000FF", Run("wrColor strip Cancel"));
    }

    [Fact]
    public void OneColourAxis_MapsEverythingToTheNewRoot()
    {
        var doc = NewDoc();
        Strip(doc, Color.Gray, Color.Gray);
        Run("wrColor strip Pick 255,0,0 Pick#2 0,0,255 Apply");
        Assert.All(Colours(doc), c => Assert.Equal(0xFF0000, c));
    }

    [Fact]
    public void StoredColoursWinOverTheScan_AndColoursOffTheAxisAreClamped()
    {
        var doc = NewDoc();
        var strip = Strip(doc, Color.FromArgb(0, 200, 0), Color.FromArgb(50, 0, 0), Color.FromArgb(250, 0, 0));
        var attr = strip.Attributes.Duplicate();
        foreach (var (key, value) in new[] { ("RootColorR", 0), ("RootColorG", 0), ("RootColorB", 0), ("TipColorR", 100), ("TipColorG", 0), ("TipColorB", 0) })
            attr.UserDictionary.Set(key, value);
        doc.Objects.ModifyAttributes(strip, attr, false);
        // The stored axis runs from black to R 100. Projected onto it, (0,200,0) gives 0, (50,0,0)
        // gives 0.5 and (250,0,0) gives 2.5, which is clamped to 1, so the pairs map to black,
        // halfway to (0,0,200), and (0,0,200).
        string output = Run("wrColor strip Pick 0,0,0 Pick#2 0,0,200 Apply");
        Assert.Contains("Loaded from metadata — Root #000000  Tip #640000", output);
        Assert.Equal(new[] { 0x000000, 0x000064, 0x0000C8 }, Colours(doc));
    }

    [Theory]
    [InlineData("wrColor strip Pick 255,0,0 Cancel")]
    [InlineData("wrColor strip Pick 255,0,0 Esc")]
    [InlineData("wrColor strip Pick Esc Pick#2 Esc Apply")]
    public void CancelOrUnpickedColours_LeaveTheGradient(string script)
    {
        var doc = NewDoc();
        Strip(doc, Color.FromArgb(0, 0, 0), Color.FromArgb(100, 50, 0), Color.FromArgb(200, 100, 0));
        Run(script);
        Assert.Equal(new[] { 0x000000, 0x643200, 0xC86400 }, Colours(doc));
        // Only the Apply script stores anything; both picks were escaped there, so the stored tip
        // R is the auto-detected 200, while the other scripts leave TipColorR absent and it reads
        // as -1.
        Assert.Equal(script.EndsWith("Apply") ? 200 : -1, Named(doc, "strip").Attributes.UserDictionary.GetInteger("TipColorR", -1));
    }

    [Fact]
    public void MeshWithoutColours_IsRefused()
    {
        NewDoc();
        Assert.Contains("ERROR: Mesh has no vertex colors.", Run("wrColor base"));
    }
}
