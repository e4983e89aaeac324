/*
 * Projects every strand's sample points into one viewport's client pixels, records their depth,
 * and buckets each strand into the fixed-size screen cells its samples touch. Build walks records
 * and strands in order, assigning each strand a global slot that keys the per-strand screen and
 * depth arrays and setting each record's GlobalBase to its first slot. Query then returns
 * candidates from the cells around a brush position. Candidates are coarse and can repeat, so
 * callers must still measure real distances using SampleScreen and SampleDepth.
 */
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace WoollyRhino.ShaveTool;

// ---------------------------------------------------------------------------
// ScreenGrid — screen-space spatial hash for O(1) per-brush-hit queries
// ---------------------------------------------------------------------------
internal sealed class ScreenGrid
{
    private readonly int _cellPx;
    private readonly int _cols, _rows;
    /// <summary>
    /// Each cell holds (record index, strand index) pairs and stays null until a strand first lands
    /// in it.
    /// </summary>
    private readonly List<(int mi, int si)>[,] _cells;

    // Pre-projected screen coords for all sample points, stored per-strand
    public readonly ScreenPt[][]   SampleScreen;
    /// <summary>
    /// Signed distance of each sample from the camera along -CameraZ, computed in Build.
    /// </summary>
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

        // A zero-sized viewport falls back to a 4096-pixel extent so the grid still has cells.
        int vw = vp.Size.Width  > 0 ? vp.Size.Width  : 4096;
        int vh = vp.Size.Height > 0 ? vp.Size.Height : 4096;
        // The two extra columns and rows absorb partial cells. For example, 1000 px at 120 px per
        // cell gives 8 + 2 = 10.
        int cols = vw / cellPx + 2, rows = vh / cellPx + 2;
        var cells = new List<(int,int)>[cols, rows];

        Point3d camLoc = vp.CameraLocation;
        var camZ = vp.CameraZ;
        double cx = -camZ.X, cy = -camZ.Y, cz = -camZ.Z;

        var addedCells = new HashSet<int>();

        int globalIdx = 0;
        for (int mi = 0; mi < records.Count; mi++)
        {
            MeshRecord rec = records[mi];
            // The slot is recorded before filling, so a strand's data lives at GlobalBase + si.
            rec.GlobalBase = globalIdx;
            for (int si = 0; si < rec.Strands.Count; si++)
            {
                Point3d[] pts    = rec.Strands[si].Samples;
                var screenPts    = new ScreenPt[pts.Length];
                var depths       = new float[pts.Length];
                // This per-strand set keeps a strand from being listed twice in one cell when
                // several samples fall there.
                addedCells.Clear();

                for (int pi = 0; pi < pts.Length; pi++)
                {
                    Point3d wp = pts[pi];
                    Point2d scr = vp.WorldToClient(wp);
                    screenPts[pi] = new ScreenPt { X = (float)scr.X, Y = (float)scr.Y };
                    depths[pi]    = (float)((wp.X - camLoc.X) * cx +
                                            (wp.Y - camLoc.Y) * cy +
                                            (wp.Z - camLoc.Z) * cz);

                    // Off-screen samples clamp into edge cells instead of being dropped.
                    int cgx = Math.Max(0, Math.Min(cols - 1, (int)(scr.X / cellPx)));
                    int cgy = Math.Max(0, Math.Min(rows - 1, (int)(scr.Y / cellPx)));
                    int key = cgx * rows + cgy;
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
        // For example, r = 50 with 120 px cells gives a radius of 1, so a 3×3 block is scanned. A
        // strand stored in several of those cells is yielded once per cell.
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
                foreach (var item in bucket) yield return item;
            }
    }
}
