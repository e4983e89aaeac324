/*
 * Runs an interactive fur-shaving session. The user selects strand meshes, and a base object under
 * their roots is found automatically or picked. A point-getting loop then collects global ids of
 * strands to remove into a set shared with a brush display conduit. Ids run across all selected
 * meshes because each MeshRecord starts at the running strand total. On Enter the affected meshes
 * are rebuilt without those strands inside one undo record, and their stored vertex counts are
 * refreshed. Esc discards the strokes, and the brush radius carries over through the static field
 * and the document string table.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace WoollyRhino.ShaveTool
{
    internal static class ShaveFurTool
    {
        /// <summary>
        /// -1 means no radius is known yet; Run replaces any non-positive value with a size derived
        /// from the base, and afterwards keeps the last Radius option value.
        /// </summary>
        private static double _radiusWorld = -1.0;

        public static void Run(RhinoDoc doc)
        {
            if (doc == null) { RhinoApp.WriteLine("No active document."); return; }

            var bag = doc.Strings;
            // A value saved earlier in this document overrides the static one; a missing or
            // unparsable entry leaves it unchanged.
            if (double.TryParse(bag.GetValue("ShaveFur", "RadiusWorld"), out double r))
                _radiusWorld = r;

            var go = new GetObject();
            go.SetCommandPrompt("Select fur strand meshes to shave");
            go.GeometryFilter = ObjectType.Mesh;
            go.SubObjectSelect = false;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return;

            var selectedIds = new HashSet<Guid>();
            foreach (var o in go.Objects()) selectedIds.Add(o.ObjectId);

            RhinoApp.WriteLine("ShaveFurStrands: Building strand data...");

            var meshRecords = new List<MeshRecord>();
            // Each record's strands start at the running total: with 120 strands in the first
            // mesh, the second mesh's ids start at 120.
            int globalStrandId = 0;
            foreach (var obj in go.Objects())
            {
                var mesh = obj.Mesh();
                // Meshes with fewer than two vertices are skipped silently, while meshes that
                // yield no strands get a warning.
                if (mesh == null || mesh.Vertices.Count < 2) continue;
                var rec = new MeshRecord(obj.ObjectId, mesh, globalStrandId);
                if (rec.Strands.Count == 0)
                {
                    RhinoApp.WriteLine($"  Warning: no strands in mesh {obj.ObjectId} — skipped.");
                    continue;
                }
                globalStrandId += rec.Strands.Count;
                meshRecords.Add(rec);
            }
            if (meshRecords.Count == 0)
            {
                RhinoApp.WriteLine("ShaveFurStrands: No valid meshes.");
                return;
            }

            // ---- Resolve the base object under the strands -----------------
            var roots = new List<Point3d>();
            foreach (var rec in meshRecords)
                foreach (var s in rec.Strands) roots.Add(s.Root);

            string baseLabel;
            Mesh  baseMesh = AcquireBase(doc, selectedIds, roots, out baseLabel);
            if (baseMesh == null)
            {
                RhinoApp.WriteLine("ShaveFurStrands: No base — cancelled.");
                return;
            }
            baseMesh.Normals.ComputeNormals();
            RhinoApp.WriteLine($"ShaveFurStrands: Base = {baseLabel}.");

            // Clearing the selection lets FurShadedConduit, which skips selected objects, draw the
            // strand meshes with vertex colors during the session.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // Counts strands by vertex count so mixed strand sizes show in the log, e.g. "300
            // strand(s) × 9 verts".
            var vertCounts = new Dictionary<int, int>();
            int totalStrands = 0;
            foreach (var rec in meshRecords)
            {
                totalStrands += rec.Strands.Count;
                foreach (var s in rec.Strands)
                {
                    int vc = s.VertIndices.Length;
                    if (!vertCounts.ContainsKey(vc)) vertCounts[vc] = 0;
                    vertCounts[vc]++;
                }
            }
            RhinoApp.WriteLine($"ShaveFurStrands: {meshRecords.Count} mesh(es), {totalStrands} strand(s).");
            foreach (var pair in vertCounts)
                RhinoApp.WriteLine($"  {pair.Value} strand(s) × {pair.Key} verts");

            double bboxDiag = baseMesh.GetBoundingBox(true).Diagonal.Length;
            // A degenerate base box would make the default radius zero, so 1 is used instead.
            if (bboxDiag < 1e-9) bboxDiag = 1.0;

            // ---- Shave brush conduit --------------------------------------
            if (_radiusWorld <= 0.0)
            {
                // The default is 5% of the base diagonal rounded to two decimals: a diagonal of 40
                // gives 2.0, while 0.08 gives 0.004, which rounds to 0 and falls back to 0.01.
                _radiusWorld = Math.Round(0.05 * bboxDiag, 2);
                if (_radiusWorld <= 0) _radiusWorld = 0.01;
            }

            // Filled with global strand ids during the session; the conduit and the point getter
            // share this same set, and it is read after the loop to decide what to remove.
            var clippedIds = new HashSet<int>();
            var conduit    = new ShaveBrushConduit(meshRecords, clippedIds) { RadiusWorld = _radiusWorld };
            conduit.Enabled = true;
            doc.Views.Redraw();

            var gp = new ShaveGetPoint(doc, meshRecords, conduit, clippedIds, _radiusWorld, baseMesh);
            gp.SetCommandPrompt(
                "Hold LMB + drag to shave  |  Radius  |  Undo option = revert stroke  |  Enter = commit  |  Esc = cancel");
            gp.AcceptNothing(true);
            gp.AcceptEnterWhenDone(true);
            gp.PermitObjectSnap(false);

            bool commit = false;
            // The loop exits only on Cancel or on Enter with no point (Nothing, treated as
            // commit); the Undo option reverts through PerformUndo without leaving the session.
            while (true)
            {
                var res = gp.Get();
                if (res == GetResult.Cancel) break;
                if (res == GetResult.Nothing) { commit = true; break; }
                if (res == GetResult.Option)
                {
                    var opt = gp.Option();
                    if (opt != null && opt.EnglishName == "Undo")
                        gp.PerformUndo();
                }
            }

            conduit.Enabled = false;
            // The radius is saved even on cancel, so the next run in this document starts with the
            // last size chosen.
            _radiusWorld = gp.OptRadius.CurrentValue;
            bag.SetString("ShaveFur", "RadiusWorld", _radiusWorld.ToString());

            if (!commit || clippedIds.Count == 0)
            {
                RhinoApp.WriteLine(commit ? "ShaveFurStrands: Nothing painted." : "ShaveFurStrands: Cancelled.");
                doc.Views.Redraw();
                return;
            }

            // All replacements share one undo record, so a single undo restores every shaved mesh.
            var record = doc.BeginUndoRecord("Shave Fur Strands");
            int totalClipped = 0;
            foreach (var rec in meshRecords)
            {
                // Only this record's strands are taken from the shared set; meshes with none are
                // not replaced.
                var mine = new HashSet<int>();
                foreach (var s in rec.Strands)
                    if (clippedIds.Contains(s.GlobalStrandId)) mine.Add(s.GlobalStrandId);
                if (mine.Count == 0) continue;
                doc.Objects.Replace(rec.ObjectId, rec.Rebuild(mine));
                var ro = doc.Objects.Find(rec.ObjectId);
                // The object is looked up again after Replace so the new mesh's vertex count
                // reaches its FurSettings; RefreshVertCount ignores objects without the settings
                // marker.
                FurSettings.RefreshVertCount(ro, (ro?.Geometry as Mesh)?.Vertices.Count ?? 0);
                totalClipped += mine.Count;
            }
            doc.EndUndoRecord(record);
            doc.Views.Redraw();
            RhinoApp.WriteLine($"ShaveFurStrands: Removed {totalClipped} strand(s). {totalStrands - totalClipped} remaining.");
        }

        // ------------------------------------------------------------------
        // Base resolution: auto-detect → user pick
        // ------------------------------------------------------------------
        private static Mesh AcquireBase(RhinoDoc doc, HashSet<Guid> furIds, List<Point3d> roots, out string label)
        {
            // Returns a quality mesh of the base plus a log label, trying auto-detection first and
            // then a manual pick that excludes the fur meshes; null means the pick was cancelled
            // or produced no mesh.
            label = null;

            var detected = DetectBase(doc, furIds, roots);
            if (detected != null)
            {
                var m = QualityMesh(detected);
                // An auto-detected object that meshes to no faces falls through to the manual
                // pick.
                if (m != null && m.Faces.Count > 0)
                {
                    label = DescribeObject(detected) + " (auto-detected)";
                    return m;
                }
            }

            RhinoApp.WriteLine("ShaveFurStrands: couldn't auto-detect the base — please select it.");

            var go = new GetObject();
            go.SetCommandPrompt("Select base surface/mesh under the strands");
            go.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.SubD | ObjectType.Mesh | ObjectType.Brep | ObjectType.Surface;
            go.SubObjectSelect = false;
            go.SetCustomGeometryFilter((RhinoObject rhObj, GeometryBase geom, ComponentIndex ci) =>
                !furIds.Contains(rhObj.Id));
            go.Get();
            if (go.CommandResult() != Result.Success) return null;

            var picked = go.Object(0).Object();
            var pm = QualityMesh(picked);
            // If meshing fails, the label stays null and null is returned, which Run reports as
            // cancelled.
            if (pm != null) label = DescribeObject(picked) + " (selected)";
            return pm;
        }

        private static RhinoObject DetectBase(RhinoDoc doc, HashSet<Guid> furIds, List<Point3d> roots)
        {
            // Picks the non-fur object whose bounding box holds nearly all sampled roots and whose
            // coarse mesh lies closest to them by median distance, or returns null.
            if (roots == null || roots.Count == 0) return null;

            var sample = new List<Point3d>(Math.Min(roots.Count, 64));
            // Roots are thinned by striding: 1000 roots give step 15 and 67 samples, while fewer
            // than 128 roots give step 1 and keep all.
            int step = Math.Max(1, roots.Count / 64);
            for (int i = 0; i < roots.Count; i += step) sample.Add(roots[i]);

            double sceneDiag = new BoundingBox(sample).Diagonal.Length;
            if (sceneDiag < 1e-9) sceneDiag = 1.0;

            // Tolerances scale with the spread of the samples: with a 10-unit spread, boxes grow
            // by 0.5, a median up to 0.25 ends the search early, and up to 0.5 is accepted.
            double containTol = 0.05 * sceneDiag;
            double matchTol = 0.5 * containTol;

            // Hidden and locked objects are included so a base the user has hidden or locked can
            // still be found.
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                ObjectTypeFilter = ObjectType.PolysrfFilter | ObjectType.SubD | ObjectType.Mesh | ObjectType.Brep | ObjectType.Surface,
            };

            var candidates = new List<(RhinoObject o, double diag)>();
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (obj == null || furIds.Contains(obj.Id)) continue;
                var geom = obj.Geometry;
                if (geom == null) continue;
                var bbox = geom.GetBoundingBox(false);
                if (!bbox.IsValid) continue;
                bbox.Inflate(containTol);

                int inside = 0;
                foreach (var p in sample) if (bbox.Contains(p)) inside++;
                // At least 90% of the samples must fall inside the inflated box; with 67 samples
                // that means 61.
                if (inside < sample.Count * 0.9) continue;

                candidates.Add((obj, bbox.Diagonal.Length));
            }
            if (candidates.Count == 0) return null;
            // Smallest boxes are tried first, so by the time the early exit triggers, tighter
            // candidates have been measured before larger enclosing ones.
            candidates.Sort((a, b) => a.diag.CompareTo(b.diag));

            RhinoObject best = null;
            double bestScore = double.MaxValue;
            var dist = new double[sample.Count];
            foreach (var (o, _) in candidates)
            {
                var cheap = CheapMesh(o);
                if (cheap == null || cheap.Faces.Count == 0) continue;

                for (int i = 0; i < sample.Count; i++)
                {
                    // A failed closest-point search counts as infinitely far, which raises the
                    // median rather than lowering it.
                    int fi = cheap.ClosestPoint(sample[i], out Point3d pt, 0.0);
                    dist[i] = fi >= 0 ? sample[i].DistanceTo(pt) : double.MaxValue;
                }
                // Using the median keeps a few stray roots far from the surface from disqualifying
                // a good candidate.
                double med = Median(dist);
                if (med < bestScore) { bestScore = med; best = o; }
                if (bestScore <= matchTol) break;
            }

            // Even the best match is rejected if its median distance exceeds the containment
            // tolerance.
            return (best != null && bestScore <= containTol) ? best : null;
        }

        private static string DescribeObject(RhinoObject obj)
        {
            if (obj == null) return "(unknown)";
            string name = obj.Attributes?.Name;
            if (!string.IsNullOrEmpty(name)) return "\"" + name + "\"";
            string id = obj.Id.ToString();
            return $"{obj.ObjectType} [{(id.Length >= 8 ? id.Substring(0, 8) : id)}]";
        }

        private static double Median(double[] values)
        {
            if (values == null || values.Length == 0) return double.MaxValue;
            var s = (double[])values.Clone();
            Array.Sort(s);
            int n = s.Length;
            // Even counts average the middle pair: {1, 3, 4, 9} gives 3.5.
            return n % 2 == 1 ? s[n / 2] : 0.5 * (s[n / 2 - 1] + s[n / 2]);
        }

        /// <summary>
        /// Builds a coarse mesh used only for distance scoring. An existing mesh is returned
        /// directly, SubD is meshed at density 1, and breps, extrusions and surfaces use fast
        /// render settings. Any other type falls back to its render meshes.
        /// </summary>
        private static Mesh CheapMesh(RhinoObject obj)
        {
            var geom = obj?.Geometry;
            if (geom == null) return null;
            switch (geom)
            {
                case Mesh m: return m;
                case SubD sd: return Mesh.CreateFromSubD(sd, 1);
                case Brep brep: return JoinPieces(Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh));
                case Extrusion ex:
                {
                    var b = ex.ToBrep();
                    return b != null ? JoinPieces(Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh)) : null;
                }
                case Surface srf: return Mesh.CreateFromSurface(srf, MeshingParameters.FastRenderMesh);
                default: return JoinPieces(obj.GetMeshes(MeshType.Render));
            }
        }

        /// <summary>
        /// Builds a finer mesh for the session. An existing mesh is duplicated, SubD uses density
        /// 3, and breps, extrusions and surfaces use quality render settings. An unlisted type or a
        /// null result falls back to render meshes.
        /// </summary>
        private static Mesh QualityMesh(RhinoObject obj)
        {
            var geom = obj?.Geometry;
            if (geom == null) return null;

            Mesh built = null;
            switch (geom)
            {
                case Mesh m: built = m.DuplicateMesh(); break;
                case SubD sd: built = Mesh.CreateFromSubD(sd, 3); break;
                case Brep brep:
                    built = JoinPieces(Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh));
                    break;
                case Extrusion ex:
                {
                    var b = ex.ToBrep();
                    if (b != null) built = JoinPieces(Mesh.CreateFromBrep(b, MeshingParameters.QualityRenderMesh));
                    break;
                }
                case Surface srf:
                    built = Mesh.CreateFromSurface(srf, MeshingParameters.QualityRenderMesh);
                    break;
            }
            if (built == null)
                built = JoinPieces(obj.GetMeshes(MeshType.Render));
            return built;
        }

        private static Mesh JoinPieces(Mesh[] pieces)
        {
            // Null or empty input gives null and a single piece is returned as is; otherwise null
            // entries are skipped, and a result without faces gives null.
            if (pieces == null || pieces.Length == 0) return null;
            if (pieces.Length == 1) return pieces[0];
            var mm = new Mesh();
            foreach (var m in pieces) if (m != null) mm.Append(m);
            return mm.Faces.Count > 0 ? mm : null;
        }
    }
}
