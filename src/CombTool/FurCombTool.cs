using System.Collections.Concurrent;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace WoollyRhino.CombTool;

/// <summary>
/// Command entry point for the fur comb tool. Picks one or more fur strand
/// meshes and a base mesh, locks the first ring (root + bend), then hands off
/// to the <see cref="CombController"/> modal loop.
/// </summary>
internal static class FurCombTool
{
    // Session memory. The -1 radius sentinel means "not yet captured this
    // session" — Run() resolves it on first use to 5% of the base mesh's bbox
    // diagonal. After that, every comb session opens with the radius/stiffness/
    // strength mult/effect/strength mode the user last used.
    private static double _radiusWorld = -1.0;
    private static double _stiffness = 0.25;
    private static double _strengthMult = 1.5;
    private static int _brushEffect = 0;    // index into the BrushEffect list (View)
    private static int _strengthMode = 1;   // index into the Strength list

    // Fixed strand width.
    private const int StrandWidth = 2;

    /// <summary>
    /// Runs the dot-collection comb tool. Always locks the first ring
    /// (root + bend) so the filter is stable across every stroke.
    /// </summary>
    public static void Run(RhinoDoc doc)
    {
        if (doc == null)
        {
            RhinoApp.WriteLine("No active document.");
            return;
        }

        // --- Pick strand meshes ---
        var furGo = new GetObject();
        furGo.SetCommandPrompt("Select fur strand meshes to comb");
        furGo.GeometryFilter = ObjectType.Mesh;
        furGo.SubObjectSelect = false;
        furGo.GetMultiple(1, 0);
        if (furGo.CommandResult() != Result.Success) return;

        int lockCount = 2;   // root + bend, exactly
        RhinoApp.WriteLine($"CombFurStrands: locking first ring (lockCount={lockCount}).");
        var furIds = new HashSet<Guid>();
        foreach (var obj in furGo.Objects()) furIds.Add(obj.ObjectId);

        // --- Build strand data (the slowest step on big scenes — run it in
        // parallel across however many cores the machine has, and let the user
        // bail out with Esc) ---
        RhinoApp.WriteLine("CombFurStrands: Building strand data — press Esc to cancel...");
        var objRefs = furGo.Objects();
        int count = objRefs.Length;
        var slots = new MeshObject[count];

        bool cancelled = false;
        var cts = new CancellationTokenSource();
        EventHandler onEscape = (_, __) => cts.Cancel();
        RhinoApp.EscapeKeyPressed += onEscape;
        try
        {
            var opts = new ParallelOptions
            {
                CancellationToken = cts.Token,
                MaxDegreeOfParallelism = Environment.ProcessorCount,
            };
            Parallel.For(0, count, opts, i =>
            {
                Mesh mesh = objRefs[i].Mesh();
                // Strands need more vertices than the locked rows (root + bend), or there is
                // nothing left to comb. Null or short meshes leave their slot null and are dropped
                // after the loop.
                if (mesh == null || mesh.Vertices.Count <= lockCount) return;
                // Each iteration writes only its own slot index, so the array needs no locking.
                // Slot order keeps the selection order.
                slots[i] = new MeshObject(objRefs[i].ObjectId, mesh, lockCount, StrandWidth);
            });
        }
        catch (OperationCanceledException) { cancelled = true; }
        finally
        {
            // Unhook before disposing the token source so a late Escape press cannot cancel a
            // disposed source.
            RhinoApp.EscapeKeyPressed -= onEscape;
            cts.Dispose();
        }
        if (cancelled) { RhinoApp.WriteLine("CombFurStrands: Cancelled during load."); return; }

        var objects = new List<MeshObject>();
        foreach (var s in slots) if (s != null) objects.Add(s);
        if (objects.Count == 0) { RhinoApp.WriteLine("CombFurStrands: No valid meshes found."); return; }

        // Sample each strand ROOT point (every strand's row 0).
        var roots = new List<Point3d>();
        foreach (var obj in objects)
            foreach (var s in obj.Strands)
                roots.Add(s.OrigPos[0]);

        // --- Base mesh: auto-detect, or ask the user to pick ---
        Mesh baseMesh = AcquireBase(doc, furIds, roots, out string baseLabel);
        if (baseMesh == null) { RhinoApp.WriteLine("CombFurStrands: No base — cancelled."); return; }
        // Base meshes without normals get them here before the controller uses them.
        if (baseMesh.Normals.Count == 0) baseMesh.Normals.ComputeNormals();

        RhinoApp.WriteLine($"CombFurStrands: Base = {baseLabel}.");
        doc.Objects.UnselectAll();
        doc.Views.Redraw();

        int totalStrands = 0;
        foreach (var o in objects) totalStrands += o.Strands.Count;
        RhinoApp.WriteLine($"CombFurStrands: {objects.Count} object(s), {totalStrands} strand(s) locked.");

        // Brush defaults. The size option is denominated in world units, so we anchor
        // its range to the geometry: default 5% of the base mesh's bounding-box
        // diagonal, bounds from 0.01% → 400% of same.
        //
        // Size, Stiffness and the other settings persist across sessions. The -1
        // sentinel covers only the unset state: 5%-of-diagonal fallback one time.
        double diag = baseMesh.GetBoundingBox(accurate: true).Diagonal.Length;
        // A degenerate base (all points coincident) would make every size bound zero. A unit
        // diagonal keeps the option range usable.
        if (diag < 1e-9) diag = 1.0;
        if (_radiusWorld <= 0.0)
        {
            // For example, a diagonal of 37.4 gives 1.87. Rounding to two decimals can give zero
            // on tiny scenes, so the next line clamps to 0.01.
            _radiusWorld = Math.Round(0.05 * diag, 2);
            if (_radiusWorld <= 0.0) _radiusWorld = 0.01;
        }

        // Brush visualization. Active on entry.
        var conduit = new BrushConduit { RadiusWorld = _radiusWorld };
        conduit.Enabled = true;

        // --- Modal command loop ---
        var radiusOpt = new OptionDouble(_radiusWorld, diag * 0.0001, diag * 4.0);
        var stiffnessOpt = new OptionDouble(_stiffness, 0.01, 1.0);
        var strengthMultOpt = new OptionDouble(_strengthMult, 0.01, 20.0);
        var ctrl = new CombController(doc, objects, baseMesh, conduit,
                                      radiusOpt, stiffnessOpt, strengthMultOpt,
                                      (BrushEffect)_brushEffect,
                                      (StrengthMode)_strengthMode);

        RhinoApp.WriteLine("CombFurStrands: hold LMB + drag to comb. Set Radius / Stiffness / StrengthMult / BrushEffect / Strength on the command line, Undo to step back, Enter/Esc to finish.");

        // Hijack LMB-down so a click on the model doesn't trigger Rhino selection
        // — every drag stays under the brush until the user releases LMB or ends
        // the command.
        var mouseCb = new CombMouseCallback(ctrl) { Enabled = true };

        try
        {
            while (true)
            {
                // Command-line options:
                //   - Radius / Stiffness / StrengthMult: numeric entries seeded
                //     with their current values.
                //   - BrushEffect: list of View / Base / Both / Flatten.
                //   - Strength: list of Velocity / Constant.
                //   - Undo: step back one stroke.
                // Enter/Esc (anything other than an option) ends the loop.
                var go = new GetOption();
                go.SetCommandPrompt("Combing — drag to comb, or pick an option");
                go.AcceptNothing(true);
                go.AddOptionDouble("Radius", ref radiusOpt);
                go.AddOptionDouble("Stiffness", ref stiffnessOpt);
                go.AddOptionDouble("StrengthMult", ref strengthMultOpt);
                go.AddOptionList("BrushEffect",
                    new List<string> { "View", "Base", "Both", "Flatten" },
                    (int)ctrl.CurrentEffect);
                go.AddOptionList("Strength",
                    new List<string> { "Velocity", "Constant" },
                    (int)ctrl.CurrentStrength);
                go.AddOption("Undo");

                var r = go.Get();
                // Enter, Esc or anything that is not an option ends combing. Numeric options
                // update their OptionDouble through the ref and need no branch here.
                if (r != GetResult.Option) break;

                var pick = go.Option();
                // A null pick is skipped and the prompt is shown again.
                if (pick == null) continue;

                if (pick.EnglishName == "Undo")
                    ctrl.PerformUndo();
                else if (pick.EnglishName == "BrushEffect")
                    // Switch the active effect immediately.
                    ctrl.SetEffectFromList(pick.CurrentListOptionIndex);
                else if (pick.EnglishName == "Strength")
                    // Switch the active strength mode.
                    ctrl.SetStrengthFromList(pick.CurrentListOptionIndex);
            }
        }
        finally
        {
            // Teardown order: first stop new mouse input from reaching the controller, then stop
            // its worker, then hide the brush.
            mouseCb.Enabled = false;
            ctrl.StopWorker();
            conduit.Enabled = false;
            doc.Views.Redraw();
        }

        // Persist the user's comb settings as future-session defaults.
        _radiusWorld = radiusOpt.CurrentValue;
        _stiffness = stiffnessOpt.CurrentValue;
        _strengthMult = strengthMultOpt.CurrentValue;
        _brushEffect = (int)ctrl.CurrentEffect;              // preserved across sessions
        _strengthMode = (int)ctrl.CurrentStrength;           // preserved across sessions

        RhinoApp.WriteLine("CombFurStrands: Done.");
    }

    /// <summary>
    /// Build the base MESH the comb tool projects onto. Use auto-detect (the
    /// closest candidate object whose surface lies near the strand roots); if
    /// no candidate qualifies, ask the user to pick.
    /// </summary>
    private static Mesh AcquireBase(RhinoDoc doc, HashSet<Guid> furIds, List<Point3d> roots, out string label)
    {
        label = null;

        var auto = DetectBase(doc, furIds, roots);
        if (auto != null)
        {
            // An auto-detected candidate is used only if it meshes to at least one face. Otherwise
            // the user is asked to pick.
            Mesh m = QualityMesh(auto);
            if (m != null && m.Faces.Count > 0)
            {
                label = DescribeObject(auto) + " (auto-detected)";
                return m;
            }
        }

        RhinoApp.WriteLine("CombFurStrands: couldn't auto-detect the base — please select it.");
        var baseGo = new GetObject();
        baseGo.SetCommandPrompt("Select base under the hair");
        baseGo.GeometryFilter = ObjectType.Mesh
                              | ObjectType.SubD | ObjectType.Brep | ObjectType.Extrusion | ObjectType.Surface;
        baseGo.SubObjectSelect = false;
        // Strand meshes are excluded from the pick so a strand cannot become its own base.
        baseGo.SetCustomGeometryFilter((rhObj, geom, ci) => !furIds.Contains(rhObj.Id));
        baseGo.Get();
        if (baseGo.CommandResult() != Result.Success) return null;

        RhinoObject baseObj = baseGo.Object(0).Object();
        Mesh picked = QualityMesh(baseObj);
        // Unlike the auto path, a picked base is not checked for faces here.
        if (picked == null) return null;
        label = DescribeObject(baseObj) + " (selected)";
        return picked;
    }

    /// <summary>
    /// Root↔base-geometry distance check: the median distance from the sampled
    /// strand ROOTS to a candidate's surface must lie within the threshold.
    /// No parent linkage — pure proximity.
    /// </summary>
    private static RhinoObject DetectBase(RhinoDoc doc, HashSet<Guid> furIds, List<Point3d> roots)
    {
        if (roots == null || roots.Count == 0) return null;

        // Sample the roots — proximity doesn't need every one — then derive a
        // distance budget from their bbox size.
        var samples = new List<Point3d>(Math.Min(roots.Count, 64));
        // For example, 1000 roots give a stride of 15 and 67 samples. Below 128 roots the stride
        // is 1, so every root is used.
        int stride = Math.Max(1, roots.Count / 64);
        for (int i = 0; i < roots.Count; i += stride) samples.Add(roots[i]);

        double scale = new BoundingBox(samples).Diagonal.Length;
        if (scale < 1e-9) scale = 1.0;
        // The threshold scales with the spread of the roots, not the candidate. For a root bbox
        // diagonal of 20, it is 1.0 and the early-exit bound is 0.5.
        double threshold = 0.05 * scale;          // "within 5% of the scene scale"
        double exactThreshold = 0.5 * threshold;  // stop the search once a base has the roots within half the threshold

        // Candidates = overlapping objects. Smallest first so the most likely
        // base gets checked soonest (and can trigger an early exit).
        var enumSettings = new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            ObjectTypeFilter = ObjectType.Mesh
                             | ObjectType.SubD | ObjectType.Brep | ObjectType.Extrusion | ObjectType.Surface,
        };
        var overlapping = new List<(RhinoObject Obj, double Diag)>();
        foreach (var obj in doc.Objects.GetObjectList(enumSettings))
        {
            if (obj == null || furIds.Contains(obj.Id)) continue;
            if (obj.Geometry is not GeometryBase geom) continue;
            BoundingBox bb = geom.GetBoundingBox(accurate: false);
            if (!bb.IsValid) continue;
            // Inflate by the threshold so roots sitting just off a flat or thin base still count
            // as inside its box.
            bb.Inflate(threshold);
            int hits = 0;
            foreach (var pt in samples) if (bb.Contains(pt)) hits++;
            // Requiring 90% coverage lets a few stray roots miss while still rejecting objects
            // that cover only part of the hair.
            if (hits >= samples.Count * 0.9)   // must cover ≥90% of the sampled roots
                overlapping.Add((obj, bb.Diagonal.Length));
        }
        if (overlapping.Count == 0) return null;
        overlapping.Sort((a, b) => a.Diag.CompareTo(b.Diag));

        RhinoObject best = null;
        double bestScore = double.MaxValue;
        double[] rootDist = new double[samples.Count];
        foreach (var (obj, _) in overlapping)
        {
            Mesh test = CheapMesh(obj);
            if (test == null || test.Faces.Count == 0) continue;

            for (int i = 0; i < samples.Count; i++)
            {
                int idx = test.ClosestPoint(samples[i], out Point3d cp, 0.0);
                // A failed closest-point lookup counts as infinitely far. The median ignores it
                // unless most samples fail.
                rootDist[i] = idx >= 0 ? samples[i].DistanceTo(cp) : double.MaxValue;
            }
            // The median keeps a few roots on a neighbouring object from dragging the score up, as
            // a mean would.
            double score = Median(rootDist);   // typical root-to-surface distance

            if (score < bestScore) { bestScore = score; best = obj; }
            // Since candidates are sorted smallest first, stopping here prefers the
            // tightest-fitting object that is close enough.
            if (bestScore <= exactThreshold) break;   // good enough — stop searching
        }
        // Even the best candidate is rejected when its median distance exceeds the threshold.
        return bestScore <= threshold ? best : null;
    }

    /// <summary>Short human-friendly identifier for a Rhino object.</summary>
    private static string DescribeObject(RhinoObject obj)
    {
        if (obj == null) return "(unknown)";
        string name = obj.Attributes?.Name;
        if (!string.IsNullOrEmpty(name)) return $"\"{name}\"";
        string id = obj.Id.ToString();
        return $"{obj.ObjectType} [{(id.Length >= 8 ? id.Substring(0, 8) : id)}]";
    }

    private static double Median(double[] values)
    {
        // With no values, the median returns MaxValue, which fails every threshold.
        if (values == null || values.Length == 0) return double.MaxValue;
        // The array is copied before sorting because the caller reuses rootDist for every
        // candidate.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        int n = sorted.Length;
        return n % 2 == 1 ? sorted[n / 2] : 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]);
    }

    /// <summary>
    /// Coarse (FastRenderMesh) mesh for roots-near-surface base detection.
    /// Cheap; the accepted base is re-meshed with <see cref="QualityMesh"/>.
    /// </summary>
    private static Mesh CheapMesh(RhinoObject obj)
    {
        if (obj?.Geometry is not GeometryBase geom) return null;
        // The document's own mesh is returned without duplicating it. It is only read here.
        if (geom is Mesh mesh) return mesh;
        if (geom is SubD subD) return Mesh.CreateFromSubD(subD, 1);
        if (geom is Brep brep) return JoinPieces(Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh));
        if (geom is Extrusion ext)
        {
            Brep b = ext.ToBrep();
            if (b != null) return JoinPieces(Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh));
            return null;
        }
        if (geom is Surface surface) return Mesh.CreateFromSurface(surface, MeshingParameters.FastRenderMesh);
        return JoinPieces(obj.GetMeshes(MeshType.Render));
    }

    /// <summary>
    /// High-quality (QualityRenderMesh) mesh of a base object, so points
    /// snapped to it sit close to the real surface. Accuracy here matters more
    /// than speed: this mesh is built once at pick-time.
    /// </summary>
    private static Mesh QualityMesh(RhinoObject obj)
    {
        if (obj?.Geometry is not GeometryBase geom) return null;

        Mesh mesh = null;
        // The document mesh is duplicated so that computing normals or other later changes do not
        // alter the scene object.
        if (geom is Mesh m) mesh = m.DuplicateMesh();
        else if (geom is SubD subD) mesh = Mesh.CreateFromSubD(subD, 3);
        else if (geom is Brep brep) mesh = JoinPieces(Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh));
        else if (geom is Extrusion ext)
        {
            Brep b = ext.ToBrep();
            if (b != null) mesh = JoinPieces(Mesh.CreateFromBrep(b, MeshingParameters.QualityRenderMesh));
        }
        else if (geom is Surface surface) mesh = Mesh.CreateFromSurface(surface, MeshingParameters.QualityRenderMesh);

        // Types not handled above, and meshing failures, fall back to the object's existing render
        // meshes, which can also be null.
        if (mesh == null) mesh = JoinPieces(obj.GetMeshes(MeshType.Render));   // last-ditch fallback
        return mesh;
    }

    private static Mesh JoinPieces(Mesh[] pieces)
    {
        if (pieces == null || pieces.Length == 0) return null;
        // A single piece is returned as is, with no copy.
        if (pieces.Length == 1) return pieces[0];
        var combined = new Mesh();
        foreach (var p in pieces) if (p != null) combined.Append(p);
        // Null pieces are skipped. If nothing with faces remains, null is returned instead of an
        // empty mesh.
        return combined.Faces.Count > 0 ? combined : null;
    }
}
