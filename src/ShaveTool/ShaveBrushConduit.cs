using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace WoollyRhino.ShaveTool;

// ---------------------------------------------------------------------------
// ShaveBrushConduit — draws brush ring + deleted-strand markers each frame
// ---------------------------------------------------------------------------
internal sealed class ShaveBrushConduit : DisplayConduit
{
    // Brush state: set externally on every mouse move before redraw
    public Point3d Center     = Point3d.Unset;
    public double  RadiusWorld = 1.0;
    public bool    IsActive   = false;

    private readonly List<MeshRecord>  _records;
    /// <summary>
    /// This is the same set the caller holds, so callers must call MarkHighlightDirty after
    /// changing it.
    /// </summary>
    private readonly HashSet<int>      _toDelete; // strand global IDs marked for deletion

    // Pre-built highlight line buffer: {start, end} pairs for every spine segment of
    // strands in _toDelete. Rebuilt lazily when _hlDirty = true.
    private ValueTuple<int, Point3d[]>[] _strandSpines = new (int, Point3d[])[0]; // globalId → spine only
    private Point3d[]                    _hlA = new Point3d[0];
    private Point3d[]                    _hlB = new Point3d[0];
    private int                          _hlCount;
    /// <summary>
    /// Volatile, so a dirty mark set on another thread is seen by the draw thread.
    /// </summary>
    private volatile bool                _hlDirty = true;

    // When set, DrawForeground draws only in the viewport with this Id.
    public Guid ActiveVpId = Guid.Empty;

    public ShaveBrushConduit(List<MeshRecord> records, HashSet<int> toDelete)
    {
        _records  = records;
        _toDelete = toDelete;
        BuildLineCache();
    }

    public void MarkHighlightDirty() { _hlDirty = true; }

    // Extract only the spines once at load for the highlight rebuild
    private void BuildLineCache()
    {
        int total = 0;
        foreach (var r in _records) total += r.Strands.Count;
        _strandSpines = new (int, Point3d[])[total];
        int gi = 0;
        foreach (var r in _records)
            foreach (var s in r.Strands)
                _strandSpines[gi++] = (s.GlobalStrandId, s.Spine);
    }

    private void RebuildHighlightBuffer()
    {
        // Count total line segments needed for deleted strands
        int totalLines = 0;
        for (int gi = 0; gi < _strandSpines.Length; gi++)
        {
            var (strandId, spine) = _strandSpines[gi];
            if (spine == null || spine.Length < 2) continue;
            if (!_toDelete.Contains(strandId)) continue;
            totalLines += spine.Length - 1;
        }

        // The buffers only ever grow, so entries beyond _hlCount can be stale and must never be
        // read.
        if (_hlA.Length < totalLines)
        {
            _hlA = new Point3d[totalLines];
            _hlB = new Point3d[totalLines];
        }

        int li = 0;
        for (int gi = 0; gi < _strandSpines.Length; gi++)
        {
            var (strandId, spine) = _strandSpines[gi];
            if (spine == null || spine.Length < 2) continue;
            if (!_toDelete.Contains(strandId)) continue;
            for (int j = 0; j < spine.Length - 1; j++)
            {
                _hlA[li] = spine[j];
                _hlB[li] = spine[j + 1];
                li++;
            }
        }

        _hlCount = li;
        _hlDirty = false;
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // Include the brush extents in the scene bounds
        if (!Center.IsValid) return;
        // A non-positive radius is treated as 1 for the bounds, so the box is never empty.
        double r = RadiusWorld > 0 ? RadiusWorld : 1.0;
        e.IncludeBoundingBox(new BoundingBox(
            Center - new Vector3d(r, r, r),
            Center + new Vector3d(r, r, r)));
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        // With an Empty id, every viewport draws the brush.
        if (ActiveVpId != Guid.Empty && e.Viewport.Id != ActiveVpId) return;

        if (_hlDirty) RebuildHighlightBuffer();

        // Takes local copies of the buffer references, so a rebuild that replaces the arrays does
        // not swap them in the middle of this loop.
        Point3d[] hA = _hlA, hB = _hlB;
        for (int i = 0; i < _hlCount; i++)
            e.Display.DrawLine(hA[i], hB[i], HighlightCol, 1);

        // --- Brush ring (world-space so it tracks zoom perfectly) ---
        if (!Center.IsValid) return;

        double r = RadiusWorld;
        var camDir = e.Viewport.CameraDirection;
        camDir.Unitize();
        // A plane normal to the view direction keeps the ring drawn face-on to the camera.
        var plane = new Plane(Center, camDir);
        e.Display.DrawCircle(new Circle(plane, r), IsActive ? CircleActive : CircleIdle, 2);

        // The cross arms are 12% of the radius, e.g. 0.12 world units for a radius of 1.
        double cross = r * 0.12;
        e.Display.DrawLine(
            Center - plane.XAxis * cross,
            Center + plane.XAxis * cross, CrossCol, 1);
        e.Display.DrawLine(
            Center - plane.YAxis * cross,
            Center + plane.YAxis * cross, CrossCol, 1);

        e.Display.DrawPoint(Center, PointStyle.RoundSimple, 5,
            System.Drawing.Color.FromArgb(200, 255, 200, 120));
    }

    private static readonly System.Drawing.Color CircleActive = System.Drawing.Color.FromArgb(220, 220,  60,  60);
    private static readonly System.Drawing.Color CircleIdle   = System.Drawing.Color.FromArgb(180, 255, 130, 130);
    private static readonly System.Drawing.Color CrossCol     = System.Drawing.Color.FromArgb(200, 255, 160, 160);
    private static readonly System.Drawing.Color HighlightCol = System.Drawing.Color.FromArgb(200, 255,  55,  55);

    // Finds the world-space distance corresponding to `px` screen pixels at the
    // given world point, using the viewport's frustum lines.
    // Falls back to projecting the construction plane X axis if that fails.
    internal static double PxToWorld(RhinoViewport vp, Point3d anchor, double px)
    {
        var anchorScreen = vp.WorldToClient(anchor);

        // Two frustum line rays at the anchor screen point and anchor+px,
        // intersect each with a plane through the anchor perpendicular to CameraZ,
        // then measure the world distance between those two hit points.
        var camZ = vp.CameraZ;
        camZ.Unitize();

        var camLoc   = vp.CameraLocation;
        // Clamped to a tiny positive value so an anchor at or behind the camera does not give a
        // zero or negative depth.
        double camDist = (anchor - camLoc) * -camZ; // depth of anchor along camera axis
        if (camDist < 1e-6) camDist = 1e-6;

        // Frustum ray for anchor screen pixel
        if (vp.GetFrustumLine((int)anchorScreen.X, (int)anchorScreen.Y, out Line ln0) &&
            vp.GetFrustumLine((int)anchorScreen.X + (int)px, (int)anchorScreen.Y, out Line ln1))
        {
            var d0 = ln0.Direction; d0.Unitize();
            var d1 = ln1.Direction; d1.Unitize();

            double t0dot = d0 * -camZ;
            double t1dot = d1 * -camZ;

            // Both rays must point forward along the view, otherwise dividing by the dot product
            // would blow up or flip the sign.
            if (t0dot > 1e-6 && t1dot > 1e-6)
            {
                // Moves along each ray to the anchor's depth: distance along the ray = depth
                // divided by the cosine against the view axis.
                Point3d p0 = ln0.From + d0 * (camDist / t0dot);
                Point3d p1 = ln1.From + d1 * (camDist / t1dot);
                double wr = p0.DistanceTo(p1);
                if (wr > 1e-10) return wr;
            }
        }

        // Last-resort: estimate via XAxis pixel at the anchor screen position
        var sA = vp.WorldToClient(anchor);
        var sB = vp.WorldToClient(anchor + vp.ConstructionPlane().XAxis);
        double dpx = Math.Sqrt(Math.Pow(sB.X - sA.X, 2) + Math.Pow(sB.Y - sA.Y, 2));
        // Pixels per world unit along the construction-plane X axis; e.g. 50 px per unit turns 25
        // px into 0.5, with 1.0 returned when the projection has collapsed.
        return dpx > 0.001 ? px / dpx : 1.0;
    }
}
