using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace WoollyRhino.CombTool;

// ── PreviewMesh ───────────────────────────────────────────────────────────────
//
// Shadow-vertex preview: Rhino's scene mesh is never written during drag.

/// <summary>
/// Cached preview batch for one <see cref="MeshObject"/>.
/// </summary>
internal sealed class PreviewMesh
{
    private readonly Mesh _drawMesh;
    // CPU-owned vertex shadow. Workers mark slots dirty; only FlushForDraw
    // copies into DrawMesh, keeping the actual DrawMesh mutation single-owner.
    private readonly Point3f[] _shadow;
    private readonly int[]     _previewStart;
    private readonly int[]     _previewCount;
    // Strand index -> preview slot.
    private readonly Dictionary<int, int> _strandToSlot;
    private readonly bool[]    _slotDirty;
    /// <summary>
    /// This flag is volatile so the draw thread sees writes from workers without taking a lock.
    /// </summary>
    private          volatile bool _anyDirty;

    public bool HasGeometry => _drawMesh.Faces.Count > 0;
    private readonly object _flushLock = new object();

    public PreviewMesh(Mesh topo, List<int> sampled,
                       List<int> srcVertStart, List<int[]> srcFaces,
                       List<int> srcVertCount)
    {
        _drawMesh = new Mesh();
        _strandToSlot = new Dictionary<int, int>(sampled.Count);

        MeshVertexList vis = topo.Vertices;
        MeshVertexColorList? colors = topo.VertexColors;
        bool hasColors = colors is not null && colors.Count == vis.Count;

        _previewStart = new int[sampled.Count];
        _previewCount = new int[sampled.Count];
        _slotDirty    = new bool[sampled.Count];
        int running = 0;

        var vmap = new Dictionary<int, int>();
        int totalStrandVerts = 0;
        // Shadow slots are packed in sampled order; slot k begins after the vertex counts of all
        // earlier sampled strands.
        foreach (int si in sampled) totalStrandVerts += srcVertCount[si];
        _shadow = new Point3f[totalStrandVerts];

        for (int slot = 0; slot < sampled.Count; slot++)
        {
            int si  = sampled[slot];
            int vs  = srcVertStart[si];
            int vc  = srcVertCount[si];

            _previewStart[slot] = running;
            _previewCount[slot] = vc;
            _strandToSlot[si]   = slot;

            // The map is rebuilt per strand because faces must be rewritten from topo indices to
            // indices in the compact draw mesh.
            vmap.Clear();
            for (int i = 0; i < vc; i++)
            {
                int    vi = vs + i;
                Point3f p = vis[vi];
                _drawMesh.Vertices.Add(p.X, p.Y, p.Z);
                _shadow[running + i] = p;
                vmap[vi] = running + i;
                if (hasColors) _drawMesh.VertexColors.Add(colors![vi]);
            }

            // Every face vertex is assumed to lie in this strand's vertex range, which holds for
            // faces collected per component.
            foreach (int fi in srcFaces[si])
            {
                MeshFace f = topo.Faces[fi];
                if (f.IsQuad)
                    _drawMesh.Faces.AddFace(vmap[f.A], vmap[f.B], vmap[f.C], vmap[f.D]);
                else
                    _drawMesh.Faces.AddFace(vmap[f.A], vmap[f.B], vmap[f.C]);
            }

            running += vc;
        }

        if (_drawMesh.Vertices.Count > 0)
            _drawMesh.Normals.ComputeNormals();
    }

    /// <summary>Overwrites live positions for one strand and marks the preview slot dirty.</summary>
    public void WriteStrand(int si, Point3d[] livePos)
    {
        // Strands that were not sampled for this preview are ignored silently.
        if (!_strandToSlot.TryGetValue(si, out int slot)) return;
        int vs    = _previewStart[slot];
        // The shorter of the slot and the positions array is copied, so a mismatched array cannot
        // overrun the slot.
        int count = Math.Min(_previewCount[slot], livePos.Length);
        for (int i = 0; i < count; i++)
        {
            Point3d lp = livePos[i];
            // Positions are narrowed to float to match the mesh vertex storage.
            _shadow[vs + i] = new Point3f((float)lp.X, (float)lp.Y, (float)lp.Z);
        }
        _slotDirty[slot] = true;
        _anyDirty = true;
    }

    /// <summary>
    /// Copies dirty shadow slots into the mesh passed to Rhino display.
    /// </summary>
    public Mesh FlushForDraw()
    {
        if (_anyDirty)
        {
            // The lock serialises flushes between draw calls; writers do not take it. Each flag is
            // cleared before its copy, so a slot written mid-flush stays dirty for the next frame.
            lock (_flushLock)
            {
                _anyDirty = false;
                MeshVertexList dv = _drawMesh.Vertices;
                for (int slot = 0; slot < _slotDirty.Length; slot++)
                {
                    if (!_slotDirty[slot]) continue;
                    _slotDirty[slot] = false;
                    int vs = _previewStart[slot];
                    int vc = _previewCount[slot];
                    for (int i = 0; i < vc; i++)
                        dv.SetVertex(vs + i, _shadow[vs + i]);
                }
                // Normals are recomputed for the whole draw mesh after any change, so shading
                // follows the bent strands.
                _drawMesh.Normals.ComputeNormals();
            }
        }
        return _drawMesh;
    }
}
