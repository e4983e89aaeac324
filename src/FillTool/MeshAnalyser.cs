#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Commands;

namespace WoollyRhino.FillTool
{
    internal static class MeshAnalyser
    {
        public struct Result
        {
            public int    VertsPerStrand;
            public double Density;
            public double Length;
            public double LengthVar;
            public double Curl;
            public double Gravity;
            public double Width;
            public System.Drawing.Color RootColor;
            public System.Drawing.Color TipColor;
            public int    SampleCount;    // strands sampled
            // diagnostics
            public double DiagMeanNND;
            public double DiagRawDensity;
            public double DiagMeanSpineLen;
            public double DiagMeanDroop;
            public double DiagMeanCurl;
            public int    DiagRootCount;
        }

        private const double PoissonFactor = 0.25;
        private const double DensityCalib = 1.0;
        private const double DensityMax   = 5000.0;

        public static Result Analyse(Mesh mesh)
        {
            var result = new Result
            {
                VertsPerStrand = 8, Density = 5.0, Length = 1.0,
                LengthVar = 0.2, Curl = 0.1, Gravity = 0.3, Width = 0.02,
                RootColor = System.Drawing.Color.FromArgb(40, 25, 10),
                TipColor  = System.Drawing.Color.FromArgb(210, 180, 130),
                SampleCount = 0,
                DiagMeanNND=0, DiagRawDensity=0, DiagMeanSpineLen=0,
                DiagMeanDroop=0, DiagMeanCurl=0
            };

            // Every early return below hands back these defaults unchanged, so a mesh with fewer
            // than 2 vertices or no multi-vertex components still yields a usable parameter set.
            int nv = mesh.Vertices.Count;
            int nf = mesh.Faces.Count;
            if (nv < 2) return result;

            //  Step 1: Build vertex-vertex edge adjacency list 
            // adj[vi] = list of directly connected vertex indices.
            // A quad face produces four edges: A-B, B-C, C-D, D-A.
            var adj = new List<int>[nv];
            for (int v = 0; v < nv; v++) adj[v] = new List<int>(4);

            for (int fi = 0; fi < nf; fi++)
            {
                var f = mesh.Faces[fi];
                AddEdge(adj, f.A, f.B);
                AddEdge(adj, f.B, f.C);
                // For a triangle this closes the loop C-A; for a quad it adds C-D, and the next
                // line closes D-A.
                AddEdge(adj, f.C, f.IsQuad ? f.D : f.A);
                if (f.IsQuad) AddEdge(adj, f.D, f.A);
            }

            //  Step 2: Build vertex-face adjacency list 
            var vToF = new List<int>[nv];
            for (int v = 0; v < nv; v++) vToF[v] = new List<int>(4);

            for (int fi = 0; fi < nf; fi++)
            {
                var f = mesh.Faces[fi];
                vToF[f.A].Add(fi);
                vToF[f.B].Add(fi);
                vToF[f.C].Add(fi);
                if (f.IsQuad) vToF[f.D].Add(fi);
            }

            //  Step 3: BFS connected components (enumerate all strands) 

            bool[] visited = new bool[nv];
            var components = new List<List<int>>();
            var q = new Queue<int>();

            for (int s = 0; s < nv; s++)
            {
                if (visited[s]) continue;
                var comp = new List<int>();
                q.Enqueue(s);
                visited[s] = true;
                while (q.Count > 0)
                {
                    int cur = q.Dequeue();
                    comp.Add(cur);
                    foreach (int nb in adj[cur])
                    {
                        if (!visited[nb])
                        {
                            visited[nb] = true;
                            q.Enqueue(nb);
                        }
                    }
                }
                // Components with one vertex come only from isolated vertices and cannot form a
                // strand.
                if (comp.Count >= 2) components.Add(comp);
            }

            if (components.Count == 0) return result;

            //  Step 4: Dominant vertex count (modal vertsPerStrand) 

            // The most common vertex count across all components.
            var vcCounts = new Dictionary<int, int>();
            foreach (var c in components)
            {
                int vc = c.Count;
                if (!vcCounts.ContainsKey(vc)) vcCounts[vc] = 0;
                vcCounts[vc]++;
            }
            // Pick the most frequent.
            int modalSize = vcCounts.OrderByDescending(kv => kv.Value).First().Key;
            // A ribbon strand has two vertex rows, so the modal component size is halved and
            // rounded up to get vertices per strand; e.g. 16 vertices gives 8, 15 gives 8.
            result.VertsPerStrand = (modalSize + 1) / 2;

            //  Step 5: Sample strands for spine stats 

            bool hasColors = mesh.VertexColors.Count == nv;
            var rng        = new Random(0);
            // The fixed seed makes the random pick of up to 500 modal-size strands repeat from run
            // to run, so the same mesh always gives the same estimates.
            var sampled    = components
                .Where(c => c.Count == modalSize)
                .OrderBy(_ => rng.Next())
                .Take(500)
                .ToList();

            var spineLengths  = new List<double>(sampled.Count);
            var spineDroops   = new List<double>(sampled.Count);
            var spineCurls    = new List<double>(sampled.Count);
            var ribbonWidths  = new List<double>(sampled.Count);
            var rootColors    = new List<System.Drawing.Color>(sampled.Count);
            var tipColors     = new List<System.Drawing.Color>(sampled.Count);

            var rootPositions = new List<Point3d>(sampled.Count);

            foreach (var comp in sampled)
            {
                // Build an ordered spine from the face-adjacency graph.
                //
                // Strand meshes form a 2-vertex-wide ribbon: even and odd vertices
                // alternate along the strand, so a plain vertex nearest-neighbour
                // chain zigzags between the two rows. Instead the faces belonging
                // to this strand are walked face-to-face and their centroids are
                // taken in order.

                var pts = BuildFaceSpine(comp, mesh, vToF);
                if (pts == null || pts.Count < 2) continue;

                int vc = pts.Count;

                // Arc length (centroid spine)
                double arcLen = 0;
                for (int k = 1; k < vc; k++) arcLen += pts[k].DistanceTo(pts[k - 1]);
                if (arcLen < 1e-10) continue;

                // Straightness / gravity droop
                var tipDir  = pts[vc - 2] - pts[vc - 1];
                tipDir.Unitize();
                // The stored length is the centroid arc length scaled by 1.4; DiagMeanSpineLen
                // divides the 1.4 back out, so the two must change together.
                spineLengths.Add(arcLen * 1.4);
                rootPositions.Add(pts[vc - 1]);

                var yVec    = pts[0] - pts[vc - 1];
                double proj = yVec * tipDir;
                // Droop is the share of arc length not covered by the straight projection along
                // the root direction: a straight strand gives 0, and a strand whose tip ends level
                // with the root gives 1.
                double droop = (arcLen - proj) / arcLen;
                spineDroops.Add(Math.Max(0, droop));

                // Curl
                double directionChange = 0;
                for (int k = vc - 2; k >= 1; k--)
                {
                    var d1 = pts[k] - pts[k + 1]; d1.Unitize();
                    // For each segment this adds the chord between its unit direction and the root
                    // direction, which ranges from 0 when parallel to 2 when reversed.
                    directionChange += (d1 - tipDir).Length;
                }
                // Dividing by vc - 2 averages over the segments that were walked; a two-point
                // spine has none, so it adds no curl sample.
                if (vc > 2) spineCurls.Add(directionChange / (vc - 2));

                // Ribbon width: distance between the first two chain vertices
                var chain = OrderChain(comp, adj);
                if (chain != null && chain.Count >= 2)
                {
                    // This is the distance from a chain endpoint to its first neighbour, which
                    // across a ribbon is taken as the strand width.
                    double chainLen = ((Point3d)mesh.Vertices[chain[0]]).DistanceTo(mesh.Vertices[chain[1]]);
                    if (chainLen > 1e-10) ribbonWidths.Add(chainLen);
                }

                // Colors: vertex colors at root (last spine point) and tip (first)
                if (hasColors)
                {
                    // Colours are read from the mesh vertex nearest each spine end, because the
                    // centroids themselves carry no colour.
                    int rootVi = ClosestVert(comp, mesh, pts[vc - 1]);
                    int tipVi  = ClosestVert(comp, mesh, pts[0]);
                    if (rootVi >= 0) rootColors.Add(mesh.VertexColors[rootVi]);
                    if (tipVi  >= 0) tipColors.Add(mesh.VertexColors[tipVi]);
                }
            }

            // This counts strands picked for sampling, including any skipped above, so it can be
            // larger than the number of values averaged.
            result.SampleCount = sampled.Count;
            result.DiagMeanSpineLen = spineLengths.Count > 0 ? spineLengths.Average() / 1.4 : 0;
            result.DiagMeanDroop    = spineDroops.Count  > 0 ? spineDroops.Average()  : 0;
            result.DiagMeanCurl     = spineCurls.Count   > 0 ? spineCurls.Average()   : 0;

            //  Map to hair parameters 

            if (spineLengths.Count > 0)
            {
                double mean = spineLengths.Average();
                result.Length    = Round2(mean);
                // Length variance is the coefficient of variation, capped at 1; e.g. a mean of 2.0
                // and a deviation of 0.4 gives 0.2.
                result.LengthVar = Round2(Math.Min(1.0, StdDev(spineLengths) / Math.Max(mean, 1e-6)));
            }
            if (spineCurls.Count > 0)
                result.Curl = Round2(Math.Min(2.0, spineCurls.Average() / 2.0));
            if (spineDroops.Count > 0)
                result.Gravity = Round2(Math.Min(5.0, spineDroops.Average() * 10.0));
            if (ribbonWidths.Count > 0)
                result.Width = Round2(Math.Max(0.0001, ribbonWidths.Average()));
            if (rootColors.Count > 0) result.RootColor = MeanColor(rootColors);
            if (tipColors.Count  > 0) result.TipColor  = MeanColor(tipColors);
            // Diagnostic: mean nearest-neighbour root distance and corresponding raw density.
            double meanNND = rootPositions.Count >= 4
                ? MeanNearestNeighbourDist(rootPositions)
                : 0;
            result.DiagMeanNND    = meanNND;
            result.DiagRawDensity = meanNND > 1e-10 ? 1.0 / (meanNND * meanNND) : 0;
            result.DiagRootCount  = rootPositions.Count;

            // Density = 0.25 / NND², capped at DensityMax.
            if (meanNND > 1e-10)
            {
                // Example: a mean root spacing of 0.1 gives 0.25 / 0.01 = 25.
                double density = PoissonFactor / (meanNND * meanNND);
                result.Density = Round2(Math.Min(DensityMax, density));
            }

            return result;
        }

        /// <summary>
        /// Walk the face-adjacency graph of a strand component to produce an
        /// ordered list of face centroid points that follow the actual strand.
        ///
        /// Strand meshes are two-vertex-wide ribbons: even and odd vertices
        /// alternate along the strand, so a pure vertex nearest-neighbour chain
        /// zigzags between the two rows.
        ///
        /// Algorithm:
        ///   1. Collect all faces whose every vertex belongs to comp.
        ///   2. Start at a triangle face, or else at the face with the fewest
        ///      neighbouring candidate faces.
        ///   3. Walk face adjacency: two faces are adjacent when they share at least 2 vertices.
        ///   4. Return centroids in walk order.
        /// </summary>
        public static List<Point3d> BuildFaceSpine(List<int> comp, Mesh mesh, List<int>[] vToF)
        {
            var compSet = new HashSet<int>(comp);

            // Collect candidate faces (all face vertices in component)
            var candidateSet = new HashSet<int>();
            foreach (int vi in comp)
                foreach (int fi in vToF[vi])
                {
                    var f = mesh.Faces[fi];
                    if (compSet.Contains(f.A) && compSet.Contains(f.B) && compSet.Contains(f.C)
                        && (!f.IsQuad || compSet.Contains(f.D)))
                        candidateSet.Add(fi);
                }

            // At least two faces are needed to produce a spine with a direction.
            if (candidateSet.Count < 2) return null;

            // Find the start face
            int startFi = -1;
            foreach (int fi in candidateSet)
            {
                var f = mesh.Faces[fi];
                // The first triangle the hash set yields becomes the start, so with triangles at
                // both ends the walk may begin at either end.
                if (!f.IsQuad) { startFi = fi; break; }   // extremal triangle = chain start
            }
            // If no triangle extremals, pick the quad face with the fewest candidate neighbours
            if (startFi < 0)
            {
                int minDeg = int.MaxValue;
                foreach (int fi in candidateSet)
                {
                    int deg = FaceNeighbourCount(fi, mesh, candidateSet);
                    if (deg < minDeg) { minDeg = deg; startFi = fi; }
                }
            }
            if (startFi < 0) return null;

            // Walk face-to-face adjacency, collecting centroids
            var result  = new List<Point3d>(candidateSet.Count);
            var visited = new HashSet<int>();
            int cur     = startFi;
            // The walk follows the first unvisited neighbour and stops at a dead end; it visits
            // each face once, so it always ends.
            while (cur >= 0)
            {
                visited.Add(cur);
                result.Add(FaceCentroid(cur, mesh));
                int next = -1;
                foreach (int nb in FaceNeighbours(cur, mesh, candidateSet))
                    if (!visited.Contains(nb)) { next = nb; break; }
                cur = next;
            }

            return result.Count >= 2 ? result : null;
        }

        /// <summary>Centroid of a quad or tri face.</summary>
        public static Point3d FaceCentroid(int fi, Mesh mesh)
        {
            var f  = mesh.Faces[fi];
            var vs = mesh.Vertices;
            if (!f.IsQuad)
                return new Point3d(
                    (vs[f.A].X + vs[f.B].X + vs[f.C].X) / 3.0,
                    (vs[f.A].Y + vs[f.B].Y + vs[f.C].Y) / 3.0,
                    (vs[f.A].Z + vs[f.B].Z + vs[f.C].Z) / 3.0);
            else
                return new Point3d(
                    (vs[f.A].X + vs[f.B].X + vs[f.C].X + vs[f.D].X) / 4.0,
                    (vs[f.A].Y + vs[f.B].Y + vs[f.C].Y + vs[f.D].Y) / 4.0,
                    (vs[f.A].Z + vs[f.B].Z + vs[f.C].Z + vs[f.D].Z) / 4.0);
        }

        /// <summary>
        /// All faces in <paramref name="allowed"/> that share at least 2 vertices with face <paramref name="fi"/>.
        /// In a ribbon mesh a shared edge means at least 2 shared vertices; diagonal-only = 1 shared vertex and is excluded.
        /// </summary>
        public static IEnumerable<int> FaceNeighbours(int fi, Mesh mesh, HashSet<int> allowed)
        {
            var f  = mesh.Faces[fi];
            int[] fv = f.IsQuad ? new[]{f.A,f.B,f.C,f.D} : new[]{f.A,f.B,f.C};
            var seen = new HashSet<int>();
            // This scans every allowed face, so walking a strand costs time quadratic in its face
            // count.
            foreach (int nb in allowed)
            {
                if (nb == fi || seen.Contains(nb)) continue;
                var g  = mesh.Faces[nb];
                int[] gv = g.IsQuad ? new[]{g.A,g.B,g.C,g.D} : new[]{g.A,g.B,g.C};
                int shared = 0;
                foreach (int a in fv) foreach (int b in gv) if (a==b) shared++;
                if (shared >= 2) { seen.Add(nb); yield return nb; }
            }
        }

        static int FaceNeighbourCount(int fi, Mesh mesh, HashSet<int> allowed)
        {
            int n = 0;
            foreach (int _ in FaceNeighbours(fi, mesh, allowed)) n++;
            return n;
        }

        static int ClosestVert(List<int> comp, Mesh mesh, Point3d target)
        {
            int best = -1; double bestD = double.MaxValue;
            foreach (int vi in comp)
            {
                double d = ((Point3d)mesh.Vertices[vi]).DistanceTo(target);
                if (d < bestD) { bestD = d; best = vi; }
            }
            return best;
        }

        /// <summary>
        /// Walk the vertex-vertex adjacency graph from a degree-1 endpoint,
        /// returning an ordered chain of vertex indices.
        /// </summary>
        public static List<int> OrderChain(List<int> comp, List<int>[] adj)
        {
            var compSet = new HashSet<int>(comp);

            // Find a degree-1 endpoint within this component.
            // Falls back to comp[0] when there is none.
            int start = -1;
            foreach (int vi in comp)
                if (adj[vi].Count(nb => compSet.Contains(nb)) == 1) { start = vi; break; }
            // With no degree-1 vertex, for example in a closed loop, the walk starts from the
            // first vertex in the list.
            if (start < 0) start = comp[0];

            var ordered = new List<int>(comp.Count);
            var visited = new HashSet<int>();
            int current = start;

            while (current >= 0)
            {
                ordered.Add(current);
                visited.Add(current);
                int next = -1;
                foreach (int nb in adj[current])
                {
                    if (compSet.Contains(nb) && !visited.Contains(nb)) { next = nb; break; }
                }
                current = next;
            }

            return ordered.Count >= 2 ? ordered : null;
        }

        private static void AddEdge(List<int>[] adj, int a, int b)
        {
            // Duplicate checks keep shared edges from being listed twice, so list counts are true
            // vertex degrees.
            if (!adj[a].Contains(b)) adj[a].Add(b);
            if (!adj[b].Contains(a)) adj[b].Add(a);
        }

        // Round to 2dp to avoid double-precision noise in the parameters.
        public static double Round2(double v) => Math.Round(v, 2);

        static double StdDev(List<double> v)
        {
            if (v.Count < 2) return 0;
            double mean = v.Average();
            // This is the population deviation, dividing by n rather than n - 1.
            return Math.Sqrt(v.Average(x => (x - mean) * (x - mean)));
        }

        /// <summary>
        /// Alpha is always forced to 255, whatever the source colours hold.
        /// </summary>
        static System.Drawing.Color MeanColor(List<System.Drawing.Color> cols)
            => System.Drawing.Color.FromArgb(
                255,
                WrMath.Clamp((int)cols.Average(c => c.R), 0, 255),
                WrMath.Clamp((int)cols.Average(c => c.G), 0, 255),
                WrMath.Clamp((int)cols.Average(c => c.B), 0, 255));

        /// <summary>Mean nearest-neighbour distance using a uniform 3D spatial grid.</summary>
        public static double MeanNearestNeighbourDist(List<Point3d> pts)
        {
            if (pts.Count < 2) return 0;
            double xMin=double.MaxValue, xMax=double.MinValue,
                   yMin=double.MaxValue, yMax=double.MinValue,
                   zMin=double.MaxValue, zMax=double.MinValue;
            foreach (var p in pts)
            { if(p.X<xMin)xMin=p.X; if(p.X>xMax)xMax=p.X;
              if(p.Y<yMin)yMin=p.Y; if(p.Y>yMax)yMax=p.Y;
              if(p.Z<zMin)zMin=p.Z; if(p.Z>zMax)zMax=p.Z; }
            // This is half the bounding-box surface area, standing in for the spread of roots that
            // mostly lie on a surface.
            double vol     = Math.Max(1e-10, (xMax-xMin)*(yMax-yMin)+(xMax-xMin)*(zMax-zMin)+(yMax-yMin)*(zMax-zMin));
            // Cells are sized about 1.5 times the mean spacing per point, so the 27-cell search
            // usually covers the nearest neighbour.
            double cellSz  = Math.Max(1e-10, Math.Sqrt(vol / pts.Count) * 1.5);
            int    gx = Math.Max(1,(int)((xMax-xMin)/cellSz)+1);
            int    gy = Math.Max(1,(int)((yMax-yMin)/cellSz)+1);
            int    gz = Math.Max(1,(int)((zMax-zMin)/cellSz)+1);
            var grid = new List<int>[gx, gy, gz];
            var cells = new (int,int,int)[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                int cx=Math.Min(gx-1,(int)((pts[i].X-xMin)/cellSz));
                int cy=Math.Min(gy-1,(int)((pts[i].Y-yMin)/cellSz));
                int cz=Math.Min(gz-1,(int)((pts[i].Z-zMin)/cellSz));
                cells[i]=(cx,cy,cz);
                if (grid[cx,cy,cz]==null) grid[cx,cy,cz]=new List<int>();
                grid[cx,cy,cz].Add(i);
            }
            double sum=0; int cnt=0;
            for (int i=0;i<pts.Count;i++)
            {
                double best=double.MaxValue;
                var (cx,cy,cz)=cells[i];
                for (int dx2=-1;dx2<=1;dx2++) for(int dy2=-1;dy2<=1;dy2++) for(int dz2=-1;dz2<=1;dz2++)
                {
                    int nx=cx+dx2,ny=cy+dy2,nz=cz+dz2;
                    if(nx<0||nx>=gx||ny<0||ny>=gy||nz<0||nz>=gz) continue;
                    var cell=grid[nx,ny,nz]; if(cell==null) continue;
                    foreach(int j in cell) { if(j==i) continue; double d=pts[i].DistanceTo(pts[j]); if(d<best)best=d; }
                }
                // Points with no other point in the surrounding cells are left out of the mean
                // rather than counted as infinity.
                if(best<double.MaxValue){sum+=best;cnt++;}
            }
            return cnt>0 ? sum/cnt : 0;
        }

    }
}
