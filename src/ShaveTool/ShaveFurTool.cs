using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;

namespace WoollyRhino.ShaveTool;

// ---------------------------------------------------------------------------
// StrandRecord — one connected-component quad strip in the vertex-color mesh
// ---------------------------------------------------------------------------
internal sealed class StrandRecord
{
    public readonly int GlobalStrandId;
    public readonly int[] VertIndices;   // all mesh vertex indices in this strand
    public readonly int[] FaceIndices;   // mesh face indices that belong to this strand
    /// <summary>
    /// Starts as Unset, and nothing in this file assigns it.
    /// </summary>
    public Vector3d BaseNormal = Vector3d.Unset;

    // Detection geometry (computed once at load):
    public readonly Point3d   Root;           // midpoint of the strand's first two vertices
    public readonly Point3d   Tip;            // vertex farthest from Root
    /// <summary>
    /// The fractions are 0, 0.33, 0.66 and 1.0 of the root-to-tip distance, each matched to the
    /// vertex whose distance from the root is nearest.
    /// </summary>
    public readonly Point3d[] Samples;        // 4 points at 0, 1/3, 2/3 and full distance from Root (frustum checks)

    // Ribbon centerline: world positions ordered by BFS depth from the strand's
    // first vertex (≤ 24 sparse points).
    public readonly Point3d[] Spine;

    public StrandRecord(int globalId, int[] verts, int[] faces,
                        Point3d root, Point3d tip, Point3d[] samples,
                        Point3d[] spine)
    {
        GlobalStrandId = globalId;
        VertIndices    = verts;
        FaceIndices    = faces;
        Root           = root;
        Tip            = tip;
        Samples        = samples;
        Spine          = spine;
    }
}

// ---------------------------------------------------------------------------
// MeshRecord — one object's analyzed mesh
// ---------------------------------------------------------------------------
internal sealed class MeshRecord
{
    public readonly Guid  ObjectId;
    public readonly Mesh  SourceMesh;         // shared read-only geometry
    public readonly List<StrandRecord> Strands = new List<StrandRecord>();
    /// <summary>
    /// Assigned by ScreenGrid.Build, so it is only meaningful after a grid has been built over this
    /// record list.
    /// </summary>
    public int GlobalBase;                    // offset of this record's strands in the global strand order

    private const int   MinStrandVerts = 2;
    private const int   MaxSpinePts    = 24;

    // -----------------------------------------------------------------------
    // Analysis: split the mesh into connected components (BFS by shared vertex)
    // -----------------------------------------------------------------------
    public MeshRecord(Guid id, Mesh mesh, int globalIdOffset)
    {
        ObjectId   = id;
        SourceMesh = mesh;
        int vCount = mesh.Vertices.Count;
        int fCount = mesh.Faces.Count;

        // Build vertex adjacency lists
        var adj = new List<int>[vCount];
        for (int i = 0; i < vCount; i++) adj[i] = new List<int>(4);
        for (int fi = 0; fi < fCount; fi++)
        {
            MeshFace f  = mesh.Faces[fi];
            int      a  = f.A, b = f.B, c = f.C;
            // For a triangle d equals c, so the edge c-d below is a self-loop that AddEdge records
            // as c listing itself.
            int      d  = f.IsQuad ? f.D : f.C; // pad triangles to quad representation

            AddEdge(adj, a, b); AddEdge(adj, b, c);
            AddEdge(adj, c, d);
            if (f.IsQuad) AddEdge(adj, d, a);
        }

        // Build vertex → face adjacency for later face-list gathering
        var vf = new List<int>[vCount];
        for (int i = 0; i < vCount; i++) vf[i] = new List<int>(4);
        for (int fi = 0; fi < fCount; fi++)
        {
            MeshFace f = mesh.Faces[fi];
            vf[f.A].Add(fi); vf[f.B].Add(fi); vf[f.C].Add(fi);
            if (f.IsQuad) vf[f.D].Add(fi);
        }

        // BFS over vertices to find connected components
        var visited = new bool[vCount];
        var queue   = new Queue<int>();
        int localId = globalIdOffset;

        for (int start = 0; start < vCount; start++)
        {
            if (visited[start]) continue;

            // BFS
            var compVerts = new List<int>();
            queue.Enqueue(start); visited[start] = true;
            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                compVerts.Add(v);
                foreach (int nb in adj[v])
                    if (!visited[nb]) { visited[nb] = true; queue.Enqueue(nb); }
            }

            // Single isolated vertices are dropped, but their id is still consumed so later ids
            // keep their numbering.
            if (compVerts.Count < MinStrandVerts) { localId++; continue; }
            // Sorting makes compVerts[0] and [1] the two lowest indices, which fixes the Root and
            // the spine start.
            compVerts.Sort(); // deterministic vertex order within strand

            // Gather faces that belong to this strand (all 3 or 4 vertices present)
            var compSet = new HashSet<int>(compVerts);
            var candidateFaces = new HashSet<int>();
            foreach (int v in compVerts)
                foreach (int fi in vf[v]) candidateFaces.Add(fi);

            var strandFaces = new List<int>();
            foreach (int fi in candidateFaces)
            {
                MeshFace f = mesh.Faces[fi];
                // A face is kept only when all of its corners lie in this component.
                if (!compSet.Contains(f.A) || !compSet.Contains(f.B) || !compSet.Contains(f.C)) continue;
                if (f.IsQuad && !compSet.Contains(f.D)) continue;
                strandFaces.Add(fi);
            }

            // --- Pre-compute detection geometry ---
            // Root = midpoint of the first two vertices; Tip = vertex farthest from it.
            Point3d firstPos = (Point3d)mesh.Vertices[compVerts[0]];
            Point3d farPos   = (Point3d)mesh.Vertices[compVerts[1]];
            // Root is the midpoint of the two lowest-index vertices, e.g. vertices at (0,0,0) and
            // (0.02,0,0) give (0.01,0,0).
            Point3d accentuatedMid = firstPos + (farPos - firstPos) * 0.5;
            Point3d tipV = accentuatedMid;
            // Starts at -1 so that even a zero distance replaces it and tipV always gets a vertex.
            double  maxDist = -1;
            foreach (int vi in compVerts)
            {
                Point3d p  = (Point3d)mesh.Vertices[vi];
                double  dd = p.DistanceToSquared(accentuatedMid);
                if (dd > maxDist) { maxDist = dd; tipV = p; }
            }

            // 4 sample points at fixed fractions of the root→tip distance, each the
            // vertex whose distance from the root is nearest to that target.
            double span = Math.Sqrt(Math.Max(0, maxDist));
            double[] sampleFractions = { 0.0, 0.33, 0.66, 1.0 };
            var samples = new Point3d[sampleFractions.Length];
            for (int si = 0; si < sampleFractions.Length; si++)
            {
                double targetDist = span * sampleFractions[si];
                Point3d best2 = accentuatedMid;
                double bestDiff = double.MaxValue;
                foreach (int vi in compVerts)
                {
                    Point3d p = (Point3d)mesh.Vertices[vi];
                    // For span 2 the targets are 0, 0.66, 1.32 and 2; the first vertex with the
                    // smallest difference wins a tie.
                    double d = Math.Abs(p.DistanceTo(accentuatedMid) - targetDist);
                    if (d < bestDiff) { bestDiff = d; best2 = p; }
                }
                samples[si] = best2;
            }

            // Spine: ordered ribbon centerline (≤ MaxSpinePts sparse points).
            Point3d[] spine = BuildSpine(compVerts, compSet, adj, mesh);

            Strands.Add(new StrandRecord(localId++,
                compVerts.ToArray(), strandFaces.ToArray(),
                accentuatedMid, tipV, samples, spine));
        }
    }

    // BFS through the component from its first vertex, binning vertices by BFS
    // depth. Returns the per-depth average positions.
    private static Point3d[] BuildSpine(List<int> comp, HashSet<int> compSet,
                                        List<int>[] adj, Mesh mesh)
    {
        // Walk the path using BFS order so we get consecutive ring-by-ring layers
        var dist = new Dictionary<int, int>(comp.Count);
        var queue = new Queue<int>();
        dist[comp[0]] = 0; queue.Enqueue(comp[0]);
        // Seed second vertex so BFS expands outward symmetrically
        if (comp.Count > 1 && adj[comp[0]].Contains(comp[1]))
        {
            dist[comp[1]] = 0; queue.Enqueue(comp[1]);
        }
        int maxDist = 0;
        while (queue.Count > 0)
        {
            int v = queue.Dequeue();
            int d = dist[v];
            foreach (int nb in adj[v])
            {
                // Neighbours outside the component are skipped.
                if (!compSet.Contains(nb) || dist.ContainsKey(nb)) continue;
                dist[nb] = d + 1;
                if (d + 1 > maxDist) maxDist = d + 1;
                queue.Enqueue(nb);
            }
        }

        // Bin by BFS depth; average positions per bin
        var sum   = new Point3d[maxDist + 1];
        var count = new int[maxDist + 1];
        foreach (var kv in dist)
        {
            Point3d p = (Point3d)mesh.Vertices[kv.Key];
            sum[kv.Value]   += p;
            count[kv.Value]++;
        }

        var spineList = new List<Point3d>(maxDist + 1);
        for (int d = 0; d <= maxDist; d++)
            if (count[d] > 0) spineList.Add(sum[d] / count[d]);

        // With fewer than two spine points, a single point is returned; the highlight drawing
        // skips spines shorter than two.
        if (spineList.Count < 2)
            return new[] { comp.Count > 0 ? (Point3d)mesh.Vertices[comp[0]] : Point3d.Origin };

        if (spineList.Count <= MaxSpinePts) return spineList.ToArray();

        // Decimate to MaxSpinePts by uniform index sampling
        var sparse = new Point3d[MaxSpinePts];
        for (int i = 0; i < MaxSpinePts; i++)
            sparse[i] = spineList[(int)Math.Round(i * (spineList.Count - 1) / (double)(MaxSpinePts - 1))];
        return sparse;
    }

    private static void AddEdge(List<int>[] adj, int a, int b)
    {
        // Contains keeps each neighbour listed once, so BFS queues see no duplicates.
        if (!adj[a].Contains(b)) adj[a].Add(b);
        if (!adj[b].Contains(a)) adj[b].Add(a);
    }

    // -----------------------------------------------------------------------
    // Rebuild: produce a new Mesh with the named strands removed
    // Preserves normals and vertex colors on all surviving geometry.
    // -----------------------------------------------------------------------
    public Mesh Rebuild(HashSet<int> deletedIds)
    {
        Mesh src   = SourceMesh;
        int vCount = src.Vertices.Count;
        // Colours and normals are copied only when there is exactly one per vertex; otherwise they
        // are dropped so the lists stay parallel.
        bool hasColors  = src.VertexColors.Count == vCount;
        bool hasNormals = src.Normals.Count == vCount;

        // Mark surviving faces and their vertices
        var keep = new bool[vCount];
        var keptFaces = new HashSet<int>();
        foreach (StrandRecord s in Strands)
        {
            // Only faces of strands that survive are kept; any face not owned by a strand is
            // dropped.
            if (deletedIds.Contains(s.GlobalStrandId)) continue;
            foreach (int fi in s.FaceIndices)
            {
                keptFaces.Add(fi);
                MeshFace f = src.Faces[fi];
                keep[f.A] = keep[f.B] = keep[f.C] = true;
                if (f.IsQuad) keep[f.D] = true;
            }
        }

        var result = new Mesh();

        // Copy surviving vertices and faces
        // Re-index vertices eagerly
        var remap = new int[vCount];
        // -1 marks a dropped vertex; the face loop uses this to skip faces that refer to one.
        for (int i = 0; i < vCount; i++) remap[i] = -1;
        int newIdx = 0;
        // Kept vertices get new indices in their original order, matching the order they are added
        // below.
        for (int i = 0; i < vCount; i++)
        {
            if (keep[i]) { remap[i] = newIdx++; }
        }

        for (int i = 0; i < vCount; i++)
        {
            if (!keep[i]) continue;
            result.Vertices.Add(src.Vertices[i]);
            if (hasColors)  result.VertexColors.Add(src.VertexColors[i]);
            if (hasNormals) result.Normals.Add(src.Normals[i]);
        }

        foreach (int fi in keptFaces)
        {
            MeshFace f = src.Faces[fi];
            int na = remap[f.A], nb = remap[f.B], nc = remap[f.C];
            if (na < 0 || nb < 0 || nc < 0) continue; // partial strand leftover
            if (f.IsQuad)
            {
                int nd = remap[f.D];
                if (nd >= 0) result.Faces.AddFace(na, nb, nc, nd);
            }
            else
            {
                result.Faces.AddFace(na, nb, nc);
            }
        }

        // Normals are recomputed here, so the ones copied above are replaced with normals from the
        // rebuilt faces.
        result.Normals.ComputeNormals();
        // Compact removes anything unreferenced left behind after the rebuild.
        result.Compact();
        return result;
    }
}

// ---------------------------------------------------------------------------
// ScreenGrid — screen-space spatial hash for O(1) per-brush-hit queries
// ---------------------------------------------------------------------------
internal sealed class ScreenGrid
{
    private readonly int _cellPx;
    private readonly int _cols, _rows;
    /// <summary>
    /// Each cell lists the (record index, strand index) pairs that have a sample point projected
    /// into that cell.
    /// </summary>
    private readonly List<(int mi, int si)>[,] _cells;

    // Pre-projected screen coords for all sample points, stored per-strand
    public readonly ScreenPt[][]   SampleScreen;
    public readonly float[][]      SampleDepth;

    private ScreenGrid(int cellPx, int cols, int rows,
                       ScreenPt[][] ss, float[][] sd,
                       List<(int,int)>[,] cells)
    {
        _cellPx     = cellPx;
        _cols       = cols;
        _rows       = rows;
        SampleScreen = ss;
        SampleDepth  = sd;
        _cells       = cells;
    }

    public static ScreenGrid Build(List<MeshRecord> records,
                                   RhinoViewport vp,
                                   int cellPx = 120)
    {
        // Count total strands
        int total = 0;
        foreach (var r in records) total += r.Strands.Count;

        var ss = new ScreenPt[total][];
        var sd = new float[total][];

        // A viewport with zero size falls back to 4096 px, so the grid is never empty.
        int vw = vp.Size.Width  > 0 ? vp.Size.Width  : 4096;
        int vh = vp.Size.Height > 0 ? vp.Size.Height : 4096;
        // The +2 leaves spare columns and rows for partial cells at the right and bottom edges,
        // e.g. 1000 px at 120 px per cell gives 10 columns.
        int cols = vw / cellPx + 2, rows = vh / cellPx + 2;
        var cells = new List<(int,int)>[cols, rows];

        Point3d camLoc = vp.CameraLocation;
        var camZ = vp.CameraZ;
        // Depth is the dot product with the reversed CameraZ, so points in front of the camera
        // come out positive.
        double cx = -camZ.X, cy = -camZ.Y, cz = -camZ.Z;

        var addedCells = new HashSet<int>();

        int globalIdx = 0;
        for (int mi = 0; mi < records.Count; mi++)
        {
            MeshRecord rec = records[mi];
            rec.GlobalBase = globalIdx;
            for (int si = 0; si < rec.Strands.Count; si++)
            {
                Point3d[] pts    = rec.Strands[si].Samples;
                var screenPts    = new ScreenPt[pts.Length];
                var depths       = new float[pts.Length];
                addedCells.Clear();

                for (int pi = 0; pi < pts.Length; pi++)
                {
                    Point3d wp = pts[pi];
                    Point2d scr = vp.WorldToClient(wp);
                    screenPts[pi] = new ScreenPt { X = (float)scr.X, Y = (float)scr.Y };
                    depths[pi]    = (float)((wp.X - camLoc.X) * cx +
                                            (wp.Y - camLoc.Y) * cy +
                                            (wp.Z - camLoc.Z) * cz);

                    // Samples that project off-screen are clamped into the border cells, so a
                    // brush near the edge still finds them.
                    int cgx = Math.Max(0, Math.Min(cols - 1, (int)(scr.X / cellPx)));
                    int cgy = Math.Max(0, Math.Min(rows - 1, (int)(scr.Y / cellPx)));
                    int key = cgx * rows + cgy;
                    // addedCells stops a strand from being listed twice in the same cell when
                    // several of its samples land there.
                    if (addedCells.Add(key))
                    {
                        if (cells[cgx, cgy] == null) cells[cgx, cgy] = new List<(int,int)>();
                        cells[cgx, cgy].Add((mi, si));
                    }
                }

                ss[globalIdx] = screenPts;
                sd[globalIdx] = depths;
                globalIdx++;
            }
        }

        return new ScreenGrid(cellPx, cols, rows, ss, sd, cells);
    }

    // Yields (mi, si) for all strand entries whose any sample point could be within
    // radius r (screen px) of the given brush position.
    public IEnumerable<(int mi, int si)> Query(double bx, double by, double r)
    {
        // The +1 widens the search so a brush circle that crosses a cell boundary still reaches
        // the neighbouring cell.
        int cellRadius = (int)(r / _cellPx) + 1;
        int cx0 = Math.Max(0, (int)(bx / _cellPx) - cellRadius);
        int cx1 = Math.Min(_cols - 1, (int)(bx / _cellPx) + cellRadius);
        int cy0 = Math.Max(0, (int)(by / _cellPx) - cellRadius);
        int cy1 = Math.Min(_rows - 1, (int)(by / _cellPx) + cellRadius);
        for (int cxi = cx0; cxi <= cx1; cxi++)
            for (int cyi = cy0; cyi <= cy1; cyi++)
            {
                List<(int,int)> bucket = _cells[cxi, cyi];
                if (bucket == null) continue;
                // This returns candidates only; callers still need an exact distance test against
                // the samples.
                foreach (var item in bucket) yield return item;
            }
    }
}

// ---------------------------------------------------------------------------
// UndoFrame — snapshot of the deletion set for one undo step
// ---------------------------------------------------------------------------
internal sealed class UndoFrame
{
    // Snapshot of _deleted at the time this frame was pushed
    private readonly HashSet<int> _snap;

    /// <summary>
    /// Copies the set so that later edits to the live deletion set do not change the snapshot.
    /// </summary>
    public UndoFrame(HashSet<int> src) { _snap = new HashSet<int>(src); }

    public void RestoreTo(HashSet<int> dst)
    {
        // Clears and refills the existing set, so any reference shared with the brush conduit
        // stays valid.
        dst.Clear();
        foreach (int id in _snap) dst.Add(id);
    }
}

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
