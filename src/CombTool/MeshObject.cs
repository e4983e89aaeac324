using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace WoollyRhino.CombTool;

// ── MeshObject ────────────────────────────────────────────────────────────────

/// <summary>
/// One host mesh object with all its strand polylines extracted.
/// </summary>
internal sealed class MeshObject
{
    public readonly Guid ObjectId;
    /// <summary>
    /// This is set by ScreenGrid.Build to the offset of this object's strands in the grid's flat
    /// arrays.
    /// </summary>
    public int GlobalBase;

    /// <summary>Full topology mesh; mutated in <see cref="RebuildMesh"/>; seeds preview vertex data.</summary>
    private readonly Mesh _topoMesh;
    public readonly List<StrandData> Strands = new();

    /// <summary>Start index in <see cref="_topoMesh"/> vertex array for each strand.</summary>
    private readonly List<int>    _vertStart   = new();
    /// <summary>Number of vertices belonging to each strand.</summary>
    private readonly List<int>    _vertCount   = new();
    /// <summary>Face indices in <see cref="_topoMesh"/> belonging to each strand.</summary>
    private readonly List<int[]>  _strandFaces = new();

    // Dirty tracking for RebuildMesh.
    // Written by worker threads (MarkStrandDirty), drained by RebuildMesh.
    // Guarded by _dirtyLock.
    private readonly HashSet<int> _dirtyStrands = new();
    // Monotonic union of every strand ever touched this command. The end-of-
    // command canonical rebuild reapplies it, since RebuildMesh may drain
    // _dirtyStrands between ticks.
    private readonly HashSet<int> _everTouched  = new();
    private readonly object _dirtyLock = new();

    public MeshObject(Guid id, Mesh src, int lockCount, int ringSize)
    {
        ObjectId = id;
        // The mesh is duplicated so writebacks never mutate the caller's mesh.
        _topoMesh = src.DuplicateMesh();

        int totalVerts = src.Vertices.Count;
        var vertsAll = new Point3d[totalVerts];
        for (int i = 0; i < totalVerts; i++) vertsAll[i] = src.Vertices[i];

        int totalFaces = src.Faces.Count;
        var faceArr = new MeshFace[totalFaces];
        for (int f = 0; f < totalFaces; f++) faceArr[f] = src.Faces[f];

        // Build vertex adjacency and vertex→face adjacency.
        var adj  = new List<int>[totalVerts];
        var vToF = new List<int>[totalVerts];
        for (int vi = 0; vi < totalVerts; vi++) { adj[vi] = new List<int>(2); vToF[vi] = new List<int>(2); }

        for (int fi = 0; fi < totalFaces; fi++)
        {
            MeshFace f = faceArr[fi];
            // For triangles d equals c, so the c–d edge collapses to a self-loop; AddEdge then
            // lists the vertex as its own neighbour.
            int a = f.A, b = f.B, c = f.C, d = f.IsQuad ? f.D : f.C;
            AddEdge(adj, a, b); AddEdge(adj, b, c); AddEdge(adj, c, d);
            if (f.IsQuad) AddEdge(adj, d, a);

            vToF[f.A].Add(fi);
            vToF[f.B].Add(fi);
            vToF[f.C].Add(fi);
            if (f.IsQuad) vToF[f.D].Add(fi);
        }

        // BFS connected components.
        var comps  = new List<int[]>();
        var visited = new bool[totalVerts];
        var queue   = new Queue<int>();

        for (int start = 0; start < totalVerts; start++)
        {
            if (visited[start]) continue;
            var comp = new List<int>();
            queue.Enqueue(start); visited[start] = true;
            while (queue.Count > 0)
            {
                int v = queue.Dequeue(); comp.Add(v);
                foreach (int nb in adj[v]) if (!visited[nb]) { visited[nb] = true; queue.Enqueue(nb); }
            }
            // Components with no more vertices than lockCount are dropped, so strand indices only
            // count the surviving components.
            if (comp.Count > lockCount) { comp.Sort(); comps.Add(comp.ToArray()); }
        }

        // Build StrandData for each component in parallel.
        int nComps = comps.Count;
        var vertStartArr = new int[nComps];
        var vertCountArr = new int[nComps];
        var facesArr     = new int[nComps][];
        var strandsArr   = new StrandData[nComps];

        // Workers write to separate slots of preallocated arrays, so no locking is needed here.
        Parallel.For(
            0, nComps,
            ci =>
            {
                int[] gIds   = comps[ci];
                int   nv     = gIds.Length;
                var   verts  = new Point3d[nv];
                for (int i = 0; i < nv; i++) verts[i] = vertsAll[gIds[i]];

                // Faces whose all verts belong to this component
                var inComp  = new HashSet<int>(gIds);
                var seen    = new HashSet<int>();
                var faceList = new List<int>();
                foreach (int gi in gIds)
                    foreach (int fi in vToF[gi])
                    {
                        if (seen.Contains(fi)) continue;
                        MeshFace mf = faceArr[fi];
                        if (inComp.Contains(mf.A) && inComp.Contains(mf.B) && inComp.Contains(mf.C) &&
                            (!mf.IsQuad || inComp.Contains(mf.D)))
                        { seen.Add(fi); faceList.Add(fi); }
                    }

                // The smallest vertex id is taken as the strand's start, which assumes each
                // strand's vertices are contiguous in the mesh; writebacks index from here.
                vertStartArr[ci] = gIds[0];
                vertCountArr[ci] = nv;
                facesArr[ci]     = faceList.ToArray();
                strandsArr[ci]   = new StrandData(verts, lockCount, ringSize);
            });

        // Merge results in deterministic order
        for (int ci = 0; ci < nComps; ci++)
        {
            _vertStart.Add(vertStartArr[ci]);
            _vertCount.Add(vertCountArr[ci]);
            _strandFaces.Add(facesArr[ci]);
            Strands.Add(strandsArr[ci]);
        }
    }

    private static void AddEdge(List<int>[] adj, int a, int b)
    {
        if (!adj[a].Contains(b)) adj[a].Add(b);
        if (!adj[b].Contains(a)) adj[b].Add(a);
    }

    /// <summary>
    /// Creates a shadow preview for one command stroke.
    /// </summary>
    public PreviewMesh? BuildPreview(List<int> sampled)
    {
        if (sampled.Count == 0) return null;
        return new PreviewMesh(_topoMesh, sampled, _vertStart, _strandFaces, _vertCount);
    }

    /// <summary>Marks a strand's vertices as needing writeback to <see cref="_topoMesh"/>.</summary>
    public void MarkStrandDirty(int si)
    {
        // Worker threads may mark strands concurrently, so both sets are only touched under this
        // lock.
        lock (_dirtyLock)
        {
            _dirtyStrands.Add(si);
            _everTouched.Add(si);
        }
    }

    /// <summary>
    /// Re-marks every strand ever touched this command for the final canonical
    /// rebuild. Returns false if no strands were touched (nothing to redo).
    /// </summary>
    public bool MarkAllTouchedDirty()
    {
        lock (_dirtyLock)
        {
            if (_everTouched.Count == 0) return false;
            foreach (int si in _everTouched) _dirtyStrands.Add(si);
            return true;
        }
    }

    /// <summary>
    /// Writes dirty strand live positions back into the topology mesh and recomputes
    /// normals for those strands. Must be called from the main thread.
    /// </summary>
    public Mesh RebuildMesh()
    {
        bool hasNormals = _topoMesh.Normals.Count == _topoMesh.Vertices.Count;

        // Drain the dirty set atomically
        int[] dirty;
        lock (_dirtyLock)
        {
            // An empty dirty set returns the mesh unchanged without recomputing anything.
            if (_dirtyStrands.Count == 0) return _topoMesh; // nothing changed
            dirty = new int[_dirtyStrands.Count];
            _dirtyStrands.CopyTo(dirty);
            // The set is copied and cleared inside the lock, so marks made during writeback
            // survive for the next call.
            _dirtyStrands.Clear();
        }

        foreach (int si in dirty)
        {
            StrandData sd    = Strands[si];
            int        vs    = _vertStart[si];
            var        verts = sd.LivePos;
            // LivePos index i maps to mesh vertex vs + i, which relies on the contiguous vertex
            // layout.
            for (int i = 0; i < verts.Length; i++)
                _topoMesh.Vertices.SetVertex(vs + i, verts[i]);

            // Normals are only maintained when the mesh already has one per vertex.
            if (hasNormals)
                RecomputeStrandNormals(si);
        }

        return _topoMesh;
    }

    /// <summary>
    /// Recomputes normals for strand si only.
    /// </summary>
    private void RecomputeStrandNormals(int si)
    {
        int[] faces = _strandFaces[si];
        int vs      = _vertStart[si];
        int vc      = Strands[si].LivePos.Length;
        int ve      = vs + vc;

        MeshVertexList        verts = _topoMesh.Vertices;
        MeshFaceList          fl    = _topoMesh.Faces;
        MeshVertexNormalList  ns    = _topoMesh.Normals;

        // Zero out normals for this strand's vertices
        for (int vi = vs; vi < ve; vi++)
            ns.SetNormal(vi, new Vector3f(0, 0, 0));

        // Accumulate face normals
        var acc = new Vector3d[vc];
        // Cross products are left unnormalised, so larger faces weigh more in the vertex normal.
        foreach (int fi in faces)
        {
            MeshFace mf = fl[fi];
            Point3d p0 = verts[mf.A], p1 = verts[mf.B], p2 = verts[mf.C];
            Vector3d fn = Vector3d.CrossProduct(p1 - p0, p2 - p0);

            AccumulateVertex(acc, vs, ve, mf.A, fn);
            AccumulateVertex(acc, vs, ve, mf.B, fn);
            AccumulateVertex(acc, vs, ve, mf.C, fn);

            if (mf.IsQuad)
            {
                Point3d p3 = verts[mf.D];
                // A quad is split along A–C into triangles ABC and ACD, and each half adds its own
                // normal.
                var fn2 = Vector3d.CrossProduct(p2 - p0, p3 - p0);
                AccumulateVertex(acc, vs, ve, mf.A, fn2);
                AccumulateVertex(acc, vs, ve, mf.C, fn2);
                AccumulateVertex(acc, vs, ve, mf.D, fn2);
            }
        }

        // Unitize and write back
        for (int i = 0; i < vc; i++)
        {
            Vector3d v = acc[i];
            // Vertices that end with a zero sum keep the zeroed normal set above.
            if (v.Unitize())
                ns.SetNormal(vs + i, new Vector3f((float)v.X, (float)v.Y, (float)v.Z));
        }
    }

    private static void AccumulateVertex(Vector3d[] acc, int start, int end, int vi, Vector3d fn)
    {
        // Face vertices outside this strand's range are skipped, so only this strand's normals
        // change.
        if (vi < start || vi >= end) return;
        acc[vi - start] += fn;
    }
}
