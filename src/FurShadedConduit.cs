using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace WoollyRhino;

/// <summary>
/// Draws fur meshes with their vertex colors in non-rendered display modes.
/// Rendered and Raytraced modes are left untouched.
/// </summary>
public sealed class FurShadedConduit : DisplayConduit
{
    /// <summary>Setting this user string to "1" marks an object as fur, as an alternative to the layer check.</summary>
    public const string FurMarker = "WoollyRhinoFur";
    private const string FurLayer = "FurHair";

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        DisplayPipeline dp = e.Display;
        if (dp == null) return;

        // The null-conditional chain yields null when the viewport or mode is absent, and null
        // matches neither name, so drawing continues.
        string mode = dp.Viewport?.DisplayMode?.EnglishName;
        if (mode == "Rendered" || mode == "Raytraced") return;

        // Skip modes with shading disabled.
        DisplayPipelineAttributes attrs = dp.DisplayPipelineAttributes;
        if (attrs != null && !attrs.ShadingEnabled) return;

        RhinoDoc doc = e.RhinoDoc;
        if (doc == null) return;

        foreach (RhinoObject ro in doc.Objects)
        {
            // Selected objects are skipped, which leaves their appearance to Rhino's own selection
            // drawing.
            if (ro == null || ro.IsDeleted || ro.IsHidden || ro.IsSelected(false) != 0) continue;
            // The layer is looked up by its index from the object attributes; objects on a layer
            // that is turned off are not drawn either.
            Layer layer = doc.Layers[ro.Attributes.LayerIndex];
            if (layer != null && !layer.IsVisible) continue;
            // Only meshes that carry vertex colours are drawn; anything else has nothing for
            // false-colour drawing to show.
            if (!(ro.Geometry is Rhino.Geometry.Mesh m) || m.VertexColors.Count == 0) continue;

            // The user-string marker is checked before the layer, so a marked object is drawn
            // whatever layer it is on.
            bool isFur = ro.Attributes.GetUserString(FurMarker) == "1";
            if (!isFur)
            {
                // The layer is compared by exact, case-sensitive name.
                if (layer == null || layer.Name != FurLayer) continue;
            }

            dp.DrawMeshFalseColors(m);
        }
    }
}
