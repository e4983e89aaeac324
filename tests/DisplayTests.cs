/*
 * Checks which meshes the fur display conduit draws by redrawing the active view and reading the
 * pipeline's list of drawn meshes, each paired with the draw call used. Triangle places a small
 * mesh on a chosen layer, with or without vertex colours and the fur marker, and the theory then
 * varies layer, colours, selection, visibility and display mode one at a time.
 */
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static WoollyRhino.Tests.Host;

namespace WoollyRhino.Tests;

public class DisplayTests
{
    /// <summary>A coloured (or plain) triangle on the given layer, with or without the fur marker.</summary>
    static RhinoObject Triangle(RhinoDoc doc, string layer, bool marker, bool colours = true)
    {
        var m = new Mesh();
        m.Vertices.Add(0.0, 0.0, 1.0); m.Vertices.Add(1.0, 0.0, 1.0); m.Vertices.Add(0.0, 1.0, 1.0);
        m.Faces.AddFace(0, 1, 2);
        if (colours) for (int i = 0; i < 3; i++) m.VertexColors.Add(Color.Red);
        // An existing layer is reused when its path is found, otherwise one is added, so "Default"
        // is not duplicated.
        int li = doc.Layers.FindByFullPath(layer, -1);
        var attr = new ObjectAttributes { LayerIndex = li >= 0 ? li : doc.Layers.Add(new Layer { Name = layer }) };
        if (marker) attr.SetUserString(FurShadedConduit.FurMarker, "1");
        return doc.Objects.Find(doc.Objects.AddMesh(m, attr));
    }

    static IReadOnlyList<(string Call, Mesh Mesh)> Frame(RhinoDoc doc)
    {
        doc.Views.Redraw();
        return doc.Views.ActiveView.DisplayPipeline.DrawnMeshes;
    }

    [Fact]
    public void LoadedPlugIn_DrawsColouredFurLayerMeshInFalseColours_AndNotTheBase()
    {
        var doc = NewDoc();
        var fur = Triangle(doc, "FurHair", marker: false);
        var drawn = Frame(doc);
        // Assert.Single means the uncoloured base grid produces no recorded draw at all, while the
        // coloured mesh on FurHair is drawn even without the marker.
        Assert.Equal(("DrawMeshFalseColors", fur.Geometry), Assert.Single(drawn));
    }

    [Theory]
    [InlineData("marker on another layer", true)]
    [InlineData("colours on another layer", false)]
    [InlineData("fur layer without colours", false)]
    [InlineData("selected", false)]
    [InlineData("hidden", false)]
    [InlineData("layer off", false)]
    [InlineData("Rendered", false)]
    [InlineData("Raytraced", false)]
    [InlineData("Wireframe", false)]
    [InlineData("Ghosted", true)]
    public void FurConduit_DrawsOnlyVisibleUnselectedColouredFurInShadedModes(string situation, bool drawn)
    {
        var doc = NewDoc();
        var o = situation switch
        {
            "marker on another layer" => Triangle(doc, "Default", marker: true),
            "colours on another layer" => Triangle(doc, "Other", marker: false),
            "fur layer without colours" => Triangle(doc, "FurHair", marker: true, colours: false),
            _ => Triangle(doc, "FurHair", marker: true),
        };
        if (situation == "selected") o.Select(true);
        if (situation == "hidden") doc.Objects.Hide(o.Id, false);
        if (situation == "layer off") doc.Layers[o.Attributes.LayerIndex].IsVisible = false;
        // Situations that are not display mode names find nothing and fall back to Shaded, so only
        // the last four cases change the mode.
        doc.Views.ActiveView.ActiveViewport.DisplayMode = DisplayModeDescription.FindByName(situation) ?? DisplayModeDescription.FindByName("Shaded");
        Assert.Equal(drawn, Frame(doc).Any(d => d.Mesh == o.Geometry));
    }

    [Fact]
    public void UnknownWord_IsRefusedAndListShowsObjects()
    {
        NewDoc();
        string output = Run("wrNothing List");
        Assert.Contains("Unknown command: wrNothing", output);
        // List names each object, so the base grid shows up as "base (".
        Assert.Contains("base (", output);
    }
}
