using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Display;

namespace WoollyRhino.CombTool;

// ── ScreenGrid ────────────────────────────────────────────────────────────────
//
// Per-stroke uniform grid over strand tip screen coordinates for O(k) neighbour queries.

/// <summary>Uniform screen-space grid built per stroke.</summary>
internal sealed class ScreenGrid
{
    private readonly int _cellPx;
    private readonly int _cols;
    private readonly int _rows;
    private readonly List<(int Mesh, int Strand)>[,] _cells;

    // Per-strand cached screen data, indexed by globalIdx = globalBase + localStrandIdx
    public readonly ScreenPt[] ScreenTip;   // orig tip screen position
    public readonly ScreenPt[] ScreenRoot;  // orig root screen position
    public readonly double[]   Depth;       // camera-space depth of orig tip
    public readonly RingSample[][] RingSamples; // per-strand, one entry per ring

    private ScreenGrid(int cellPx, int cols, int rows,
                       ScreenPt[] st, ScreenPt[] srt, double[] d,
                       RingSample[][] rsamp,
                       List<(int, int)>[,] cells)
    {
        _cellPx = cellPx; _cols = cols; _rows = rows;
        ScreenTip = st; ScreenRoot = srt; Depth = d;
        RingSamples = rsamp;
        _cells = cells;
    }

    /// <summary>Builds a grid for the current camera. Call once per stroke frame.</summary>
    public static ScreenGrid Build(List<MeshObject> objects, RhinoViewport vp, int cellPx = 120)
    {
        int total = 0;
        foreach (var obj in objects) total += obj.Strands.Count;

        var st    = new ScreenPt[total];
        var srt   = new ScreenPt[total];
        var d     = new double[total];
        var rings = new RingSample[total][];

        // A viewport without a size falls back to a 4096-pixel extent so the grid is still
        // allocated.
        int w = vp.Size.Width  > 0 ? vp.Size.Width  : 4096;
        int h = vp.Size.Height > 0 ? vp.Size.Height : 4096;
        // Two extra cells cover partial edges; points outside the screen are clamped into the
        // border cells.
        int cols = w / cellPx + 2;
        int rows = h / cellPx + 2;
        var cells = new List<(int, int)>[cols, rows];

        // Compute once per frame; used for tip and ring depths.
        Point3d camPos = vp.CameraLocation;
        // CameraZ points backward, so it is negated to measure depth forward from the camera.
        Vector3d camBack = vp.CameraZ;
        double viewX = -camBack.X, viewY = -camBack.Y, viewZ = -camBack.Z;

        // Local dedup set reused across strands — bucket each strand in the cells
        // under its tip, root and every ring tip, each cell at most once.
        var seen = new HashSet<int>();

        int gi = 0;
        for (int mi = 0; mi < objects.Count; mi++)
        {
            var obj = objects[mi];
            obj.GlobalBase = gi;
            for (int si = 0; si < obj.Strands.Count; si++)
            {
                var sd = obj.Strands[si];
                // Note that O here is the tip, the last vertex, and R is the root.
                Point3d O = sd.OrigPos[^1];
                Point3d R = sd.OrigPos[0];
                Point2d sO = vp.WorldToClient(O);
                Point2d sR = vp.WorldToClient(R);
                st[gi]  = new ScreenPt { X = (float)sO.X, Y = (float)sO.Y };
                srt[gi] = new ScreenPt { X = (float)sR.X, Y = (float)sR.Y };
                d[gi]   = (O.X - camPos.X) * viewX + (O.Y - camPos.Y) * viewY + (O.Z - camPos.Z) * viewZ;

                // Per-ring samples — sampled at ring tips.
                int n     = sd.OrigPos.Length;
                int lock_ = sd.LockCount;
                int ring  = sd.RingSize;
                int nRing = (n - lock_ + ring - 1) / ring;
                // A negative ring count can only arise from a negative lock, and it is clamped to
                // an empty array.
                var rs = new RingSample[nRing < 0 ? 0 : nRing];
                for (int r = 0; r < nRing; r++)
                {
                    // Each sample uses the last vertex of its ring, clamped to the strand end for
                    // a partial final ring.
                    int  idx  = (lock_ + r * ring) + (ring - 1); if (idx > n - 1) idx = n - 1;
                    var  p    = sd.OrigPos[idx];
                    Point2d sp = vp.WorldToClient(p);
                    double rd = (p.X - camPos.X) * viewX + (p.Y - camPos.Y) * viewY + (p.Z - camPos.Z) * viewZ;
                    rs[r] = new RingSample
                    {
                        X = (float)sp.X, Y = (float)sp.Y, Depth = (float)rd,
                        T = (float)((r + 1.0) / nRing),
                        W = p,
                    };
                }
                rings[gi] = rs;

                // Bucket each strand under tip, root, AND every ring-tip screen position,
                // so a brush near a strand's body finds it even when its tip is far away.
                seen.Clear();
                BucketCell(seen, cells, cols, rows, cellPx, sO.X, sO.Y, mi, si);
                BucketCell(seen, cells, cols, rows, cellPx, sR.X, sR.Y, mi, si);
                for (int r = 0; r < rs.Length; r++)
                    BucketCell(seen, cells, cols, rows, cellPx, rs[r].X, rs[r].Y, mi, si);
                gi++;
            }
        }

        return new ScreenGrid(cellPx, cols, rows, st, srt, d, rings, cells);
    }

    private static void BucketCell(HashSet<int> seen,
                                   List<(int, int)>[,] cells,
                                   int cols, int rows, int cellPx,
                                   double sx, double sy, int mi, int si)
    {
        int c = (int)(sx / cellPx); if (c < 0) c = 0; if (c >= cols) c = cols - 1;
        int r = (int)(sy / cellPx); if (r < 0) r = 0; if (r >= rows) r = rows - 1;
        // Key c * rows + r is unique per cell, so the seen set prevents a strand being listed
        // twice in one cell.
        int key = c * rows + r;
        if (!seen.Add(key)) return;
        (cells[c, r] ??= new List<(int, int)>()).Add((mi, si));
    }

    /// <summary>Query cells overlapping a brush circle.</summary>
    public List<(int Mesh, int Strand)> QueryList(double bx, double by, double r)
    {
        var results = new List<(int, int)>();
        // One extra cell of padding covers a circle whose edge crosses into a neighbouring cell;
        // the results are candidates and still need a distance test.
        int pad = (int)(r / _cellPx) + 1;
        int c0 = (int)(bx / _cellPx) - pad; if (c0 < 0) c0 = 0;
        int c1 = (int)(bx / _cellPx) + pad; if (c1 >= _cols) c1 = _cols - 1;
        int r0 = (int)(by / _cellPx) - pad; if (r0 < 0) r0 = 0;
        int r1 = (int)(by / _cellPx) + pad; if (r1 >= _rows) r1 = _rows - 1;
        for (int c = c0; c <= c1; c++)
            for (int r2 = r0; r2 <= r1; r2++)
            {
                var bucket = _cells[c, r2];
                // A strand can still appear once per cell it occupies, so the results may hold
                // duplicates across cells.
                if (bucket is not null) foreach (var m in bucket) results.Add(m);
            }
        return results;
    }
}
