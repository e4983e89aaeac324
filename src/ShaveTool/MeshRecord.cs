using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace WoollyRhino.ShaveTool;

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
            Point3d firstPos = mesh.Vertices[compVerts[0]];
            Point3d secondPos = mesh.Vertices[compVerts[1]];
            // Root is the midpoint of the two lowest-index vertices, e.g. vertices at (0,0,0) and
            // (0.02,0,0) give (0.01,0,0).
            Point3d rootMid = firstPos + (secondPos - firstPos) * 0.5;
            Point3d tipV = rootMid;
            // Starts at -1 so that even a zero distance replaces it and tipV always gets a vertex.
            double  maxDist = -1;
            foreach (int vi in compVerts)
            {
                Point3d p  = mesh.Vertices[vi];
                double  dd = p.DistanceToSquared(rootMid);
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
                Point3d bestPt = rootMid;
                double bestDiff = double.MaxValue;
                foreach (int vi in compVerts)
                {
                    Point3d p = mesh.Vertices[vi];
                    // For span 2 the targets are 0, 0.66, 1.32 and 2; the first vertex with the
                    // smallest difference wins a tie.
                    double d = Math.Abs(p.DistanceTo(rootMid) - targetDist);
                    if (d < bestDiff) { bestDiff = d; bestPt = p; }
                }
                samples[si] = bestPt;
            }

            // Spine: ordered ribbon centerline (≤ MaxSpinePts sparse points).
            Point3d[] spine = BuildSpine(compVerts, compSet, adj, mesh);

            Strands.Add(new StrandRecord(localId++,
                compVerts.ToArray(), strandFaces.ToArray(),
                rootMid, tipV, samples, spine));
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
            Point3d p = mesh.Vertices[kv.Key];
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
