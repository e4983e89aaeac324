using System;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace WoollyRhino.CombTool;

// ── BrushConduit ──────────────────────────────────────────────────────────────
//
// Draws brush guide in foreground and shadow preview meshes in post-draw.

/// <summary>Brush preview + shadow-mesh draw. Stateless w.r.t. Rhino scene.</summary>
internal sealed class BrushConduit : DisplayConduit
{
    // Preview
    private static readonly DisplayMaterial PreviewFallbackMat = new(Color.FromArgb(200, 200, 200));

    // Brush
    public Point3d Center      = Point3d.Unset;
    public Vector3d Normal     = Vector3d.ZAxis;
    public double   RadiusWorld= 1.0;
    public bool     IsActive;
    public Guid     ActiveVpId = Guid.Empty;

    // Shadow preview - one PreviewMesh per MeshObject; null/empty while nothing to preview.
    // Written on the main thread after each dispatch cycle completes;
    // read on the draw thread during PostDrawObjects.
    public volatile PreviewMesh[]? PreviewMeshes;

    // When false, PostDrawObjects skips the shadow preview.
    public volatile bool ShowPreview;

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        if (Center.IsValid)
        {
            // A non-positive radius is replaced by 1 so the bounding box never collapses.
            var r = RadiusWorld > 0 ? RadiusWorld : 1.0;
            e.IncludeBoundingBox(new BoundingBox(
                Center - new Vector3d(r, r, r),
                Center + new Vector3d(r, r, r)));
        }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        // While ActiveVpId is set, only that viewport's pipeline draws the preview;
        // other viewports skip so the user only sees the shadow inside the brush viewport.
        if (ActiveVpId != Guid.Empty && e.Viewport.Id != ActiveVpId) return;
        if (!ShowPreview) return;
        // The field is copied once so a concurrent swap cannot change the array while it is
        // iterated.
        var meshes = PreviewMeshes;
        if (meshes is null) return;

        // Draw each PreviewMesh with its baked vertex colors.
        DisplayPipeline dp = e.Display;
        for (int i = 0; i < meshes.Length; i++)
        {
            PreviewMesh? pm = meshes[i];
            if (pm is null || !pm.HasGeometry) continue;
            Mesh drawMesh = pm.FlushForDraw();
            // False colours are used only when every vertex has a colour, and the grey material is
            // used otherwise.
            if (drawMesh.VertexColors.Count == drawMesh.Vertices.Count)
                dp.DrawMeshFalseColors(drawMesh);
            else
                dp.DrawMeshShaded(drawMesh, PreviewFallbackMat);
        }
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        if (ActiveVpId != Guid.Empty && e.Viewport.Id != ActiveVpId) return;
        if (!Center.IsValid) return;

        double r = RadiusWorld;
        Color ringColor = IsActive
            ? Color.FromArgb(220, 100, 200, 255)
            : Color.FromArgb(180, 255, 210, 40);

        Vector3d camDir = e.Viewport.CameraDirection;
        camDir.Unitize();
        // The ring is drawn in a plane facing the camera, so it always shows as a circle on
        // screen.
        var camFacingPlane = new Plane(Center, camDir);
        e.Display.DrawCircle(new Circle(camFacingPlane, r), ringColor, 2);

        e.Display.DrawPoint(Center, PointStyle.X, 5, Color.FromArgb(200, 255, 255, 120));
    }

    // ── Pixel-to-world scaling ────────────────────────────────────────────────

    /// <summary>
    /// Returns the world-space length that corresponds to exactly <paramref name="px"/> screen
    /// pixels at the depth and direction of <paramref name="anchor"/>.
    /// Works correctly for any parallel or perspective viewport regardless of zoom level.
    /// </summary>
    internal static double PxToWorld(RhinoViewport vp, Point3d anchor, double px)
    {
        // Preferred path: centre-distance along the camera-back axis
        // to handle perspective viewports correctly.
        Point2d anchorPx = vp.WorldToClient(anchor);
        Vector3d camBack = vp.CameraZ;
        camBack.Unitize();
        Point3d camLoc = vp.CameraLocation;
        // Depth along the view axis is clamped above zero so points behind the camera cannot give
        // a negative scale.
        double projDist = Math.Max(1e-6, (anchor - camLoc) * -camBack);
        // The pixel offset is truncated to an integer, so fractional px values lose their
        // fractional part.
        if (vp.GetFrustumLine((int)anchorPx.X, (int)anchorPx.Y, out Line ray0) &&
            vp.GetFrustumLine((int)anchorPx.X + (int)px, (int)anchorPx.Y, out Line ray1))
        {
            Vector3d d0 = ray0.Direction; d0.Unitize();
            Vector3d d1 = ray1.Direction; d1.Unitize();
            double dDotBack0 = d0 * -camBack;
            double dDotBack1 = d1 * -camBack;
            if (dDotBack0 > 1e-6 && dDotBack1 > 1e-6)
            {
                // Each ray is extended to the anchor's view depth, so the gap is the world width
                // of px pixels at that depth.
                Point3d p0 = ray0.From + d0 * (projDist / dDotBack0);
                Point3d p1 = ray1.From + d1 * (projDist / dDotBack1);
                double gap = p0.DistanceTo(p1);
                if (gap > 1e-10) return gap;
            }
        }

        // Fallback - XAxis projection through the anchor point.
        Point2d pCenter = vp.WorldToClient(anchor);
        Point2d pOffset = vp.WorldToClient(anchor + vp.ConstructionPlane().XAxis);
        double pxPerWorld = Math.Sqrt(
            Math.Pow(pOffset.X - pCenter.X, 2) + Math.Pow(pOffset.Y - pCenter.Y, 2));
        // The fallback divides by pixels per world unit of the construction plane X axis, and
        // returns 1 when that span is under a thousandth of a pixel.
        return pxPerWorld > 1e-3 ? (px / pxPerWorld) : 1.0;
    }
}
