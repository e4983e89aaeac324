/*
 * Lets the user brush extra hair strands onto a surface or mesh, styled to match an existing
 * strand mesh. The first selected strand mesh supplies the settings: the exact values stamped by
 * FurSettings when its vertex count still matches, otherwise estimates from MeshAnalyser. All of
 * these can be changed as inline options while picking the base. The base is converted to a mesh,
 * and FillGetPoint then ray-casts the cursor onto it on every mouse move, appending StrandData to
 * a list it shares with FillBrushConduit, which draws the preview. On Enter, each strand becomes a
 * ribbon mesh. The ribbons are either joined into the source object or added as a new object, with
 * a fresh FurSettings stamp and inside one undo record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace WoollyRhino.FillTool
{
    public sealed class WrFillCommand : Command
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed command object.
        /// </summary>
        public static WrFillCommand Instance { get; private set; }
        public WrFillCommand() { Instance = this; }
        public override string EnglishName => "wrFill";

        /// <summary>
        /// The doc and mode arguments are not passed on: FillFurStrands looks up the active
        /// document itself. The command reports Success even when the user cancels partway.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            FillFurStrands();
            return Result.Success;
        }

        // ------------------------------------------------------------------
        private void FillFurStrands()
        {
            // The document string table holds the remembered settings under the "FillFur" and
            // "FurHair" sections, read here as defaults and written back further down.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            StringTable stringTable = doc.Strings;

        // --- 1. Pick existing fur strand mesh(es) to do statistical read from ---
        GetObject existingGo = new GetObject();
        existingGo.SetCommandPrompt("Select existing fur/hair strand mesh(es) to fill into");
        existingGo.GeometryFilter = ObjectType.Mesh;
        existingGo.SubObjectSelect = false;
        // Minimum of one object and a maximum of 0, which means no upper limit on how many meshes
        // can be picked.
        existingGo.GetMultiple(1, 0);
        if (existingGo.CommandResult() != Result.Success || existingGo.ObjectCount == 0)
            return;

        // Record selected IDs so they can be excluded from the base-surface pick.
        var furIds = new HashSet<Guid>();
        // Every selected mesh is recorded, though only object 0 is analysed and later joined into;
        // the rest only serve to be excluded from the base pick.
        foreach (ObjRef selObjRef in existingGo.Objects())
            furIds.Add(selObjRef.ObjectId);

        // Build a descriptor from the first selected mesh.
        ObjRef existingRef = existingGo.Object(0);
        // Mesh() yields null for a non-mesh reference, which the check below turns into an early
        // return.
        Mesh furMesh = existingRef.Mesh();
        // May be null; later reads go through ?. so the averaging path still works without a
        // document object.
        RhinoObject furRhObj = doc.Objects.Find(existingRef.ObjectId);
        if (furMesh == null)
        {
            RhinoApp.WriteLine("FillFurStrands: Not a mesh.");
            return;
        }

        RhinoApp.WriteLine("FillFurStrands: Analysing existing strand mesh…");
        // Density in the descriptor is the already-corrected value; the raw nearest-neighbour
        // figure is only printed for comparison.
        var desc = MeshAnalyser.Analyse(furMesh);
        RhinoApp.WriteLine($"  VertsPerStrand: {desc.VertsPerStrand}  Length: {desc.Length}  Density: {desc.Density:F2} strands/unit²");
        RhinoApp.WriteLine($"  Curl: {desc.Curl}  Gravity: {desc.Gravity}  Width: {desc.Width}");
        RhinoApp.WriteLine($"  Source roots: {desc.DiagRootCount}  meanNND: {desc.DiagMeanNND:F4}  " +
                           $"raw 1/NND²: {desc.DiagRawDensity:F2}  (corrected ×0.25 = {desc.Density:F2})");

        // ---- 1b. If the source was written by WrHairCommand, prefer the exact
        // stamped settings. Vertex counts must still match, otherwise the
        // geometry has been edited/joined since creation and we fall back to
        // the averaging read.
        bool exact = FurSettings.TryRead(furRhObj, out var stamped);
        // A stamp whose vertex count differs from the live mesh describes geometry that no longer
        // exists, so the estimated values are used instead.
        if (exact && stamped.VertCount != furMesh.Vertices.Count)
        {
            exact = false;
            RhinoApp.WriteLine("FillFurStrands: source mesh was joined/edited since " +
                               "creation — averaging settings from geometry.");
        }
        if (exact)
            RhinoApp.WriteLine("FillFurStrands: using exact settings stamped by the " +
                               "source wrHair command.");

        // In the estimated branch, the detected count can still be replaced by a per-object
        // user-dictionary value just below.
        int vertsPerStrand = exact ? stamped.VertsPerStrand : desc.VertsPerStrand;
        if (!exact)
        {
            // A VertsPerStrand value stored on the object overrides the detected one.
            int dictVps = furRhObj?.Attributes.UserDictionary.GetInteger("VertsPerStrand", 0) ?? 0;
            // Values of 0 or 1 are ignored, because a strand needs at least two points to have one
            // segment.
            if (dictVps > 1) vertsPerStrand = dictVps;
        }

        double strandsPerUnitSquared = exact ? stamped.Density      : desc.Density;
        double length                = exact ? stamped.Length       : desc.Length;
        double lengthVar             = exact ? stamped.LengthVar    : desc.LengthVar;
        double curl                  = exact ? stamped.Curl         : desc.Curl;
        double gravity               = exact ? stamped.Gravity      : desc.Gravity;
        double strandWidth           = exact ? stamped.Width        : desc.Width;
        // After the prompt, segments is recomputed from the VertsPerStrand option, so the value
        // chosen here only matters until then.
        int    segments              = exact ? stamped.Segments     : vertsPerStrand - 1;
        // The seed never comes from the stamp; it is shared with the "FurHair" section and
        // defaults to 0 when missing or unparsable.
        int    seed                  = int.TryParse(stringTable.GetValue("FurHair","Seed"), out int sd) ? sd : 0;
        // Without a stamp or stored value, mode 2 (surface-oriented ribbons) is the default.
        int    ribbonMode            = exact ? stamped.RibbonMode
                                             : (int.TryParse(stringTable.GetValue("FurHair","RibbonMode"), out int rm) ? rm : 2);
        // Geometry analysis gives no wind, so wind is zero unless the exact stamp supplies it.
        double windX  = exact ? stamped.WindX : 0.0;
        double windY  = exact ? stamped.WindY : 0.0;
        double windZ  = exact ? stamped.WindZ : 0.0;
        Color rootColor = exact ? Color.FromArgb(stamped.RootArgb) : desc.RootColor;
        Color tipColor  = exact ? Color.FromArgb(stamped.TipArgb)  : desc.TipColor;

        // --- 2. Derive defaults ---
        BoundingBox furBBox = furMesh.GetBoundingBox(true);
        // A degenerate (zero-size) bounding box would make the radius bounds below collapse to
        // zero, so 1.0 is used instead.
        double modelDiag = furBBox.Diagonal.Length;
        if (modelDiag < 1e-9) modelDiag = 1.0;

        // Default radius is 5% of the fur mesh diagonal rounded to two decimals, e.g. diagonal
        // 12.34 gives 0.617, rounded to 0.62. A tiny mesh with diagonal 0.08 rounds 0.004 to 0,
        // which the next line lifts to 0.01.
        double radiusWorld    = double.TryParse(stringTable.GetValue("FillFur", "RadiusWorld"), out double rw)
                                ? rw : Math.Round(modelDiag * 0.05, 2);
        if (radiusWorld <= 0) radiusWorld = 0.01;

        double densityScale        = double.TryParse(stringTable.GetValue("FillFur", "DensityScale"), out double ds)
                                     ? ds : 1.0;

        // Joining into the source is the default when nothing has been stored.
        bool joinToSource     = bool.TryParse(stringTable.GetValue("FillFur", "JoinToSource"), out bool dj) ? dj : true;

        // --- 3. Pick base surface/mesh to paint onto ---
        // Surfaces, polysurfaces and meshes are accepted; the selected fur
        // meshes are filtered out.
        GetObject baseGo = new GetObject();
        baseGo.SetCommandPrompt("Select base surface/mesh to paint strands onto");
        baseGo.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh;
        baseGo.SubObjectSelect = false;
        // Rejects every object picked in step 1, so a strand mesh cannot be chosen as its own
        // base.
        baseGo.SetCustomGeometryFilter((RhinoObject rhObj, GeometryBase geom, ComponentIndex ci) =>
        {
            return !furIds.Contains(rhObj.Id); // reject selected fur meshes
        });

        // Options that appear inline in the base-select prompt, letting the
        // operator adjust any parameter before picking.
        OptionInteger    optVertPerStrand = new OptionInteger(vertsPerStrand, 2, 256);
        // The lower and upper bounds limit what the user can type; the VertsPerStrand minimum of 2
        // keeps segments at least 1, which BuildStrandData divides by.
        OptionDouble     optDensity       = new OptionDouble(strandsPerUnitSquared, 0.001, 100000);
        OptionDouble     optDensityScale  = new OptionDouble(densityScale, 0.01, 100);
        OptionDouble     optLength        = new OptionDouble(length, 0.001, 1000);
        OptionDouble     optLengthVar     = new OptionDouble(lengthVar, 0.0, 1.0);
        OptionDouble     optCurl          = new OptionDouble(curl, 0.0, 100);
        OptionDouble     optGravity       = new OptionDouble(gravity, 0.0, 100);
        OptionInteger    optSeed          = new OptionInteger(seed, 0, int.MaxValue);
        OptionDouble     optWidth         = new OptionDouble(strandWidth, 0.001, 100);
        OptionInteger    optRibbonMode    = new OptionInteger(ribbonMode, 0, 2);
        OptionDouble     optWindX         = new OptionDouble(windX, -1000, 1000);
        OptionDouble     optWindY         = new OptionDouble(windY, -1000, 1000);
        OptionDouble     optWindZ         = new OptionDouble(windZ, -1000, 1000);
        OptionColor      optRootColor     = new OptionColor(rootColor);
        OptionColor      optTipColor      = new OptionColor(tipColor);
        // Radius bounds here scale with the fur mesh diagonal; the brush's own Radius option
        // inside FillGetPoint is rebuilt with bounds from the base mesh diagonal.
        OptionDouble     optRadius        = new OptionDouble(radiusWorld, modelDiag * 0.0001, modelDiag * 4);
        // The first label names the false state and the second the true state, so "JoinToSource"
        // shows when joining is on.
        OptionToggle     optJoin          = new OptionToggle(joinToSource, "Separate", "JoinToSource");

        baseGo.AddOptionInteger("VertsPerStrand", ref optVertPerStrand, "Vertices per strand (detected)");
        baseGo.AddOptionDouble ("Density",        ref optDensity,       "Hairs per unit area (estimated)");
        baseGo.AddOptionDouble ("DensityScale",   ref optDensityScale,  "Manual density multiplier (override)");
        baseGo.AddOptionDouble ("Length",         ref optLength,        "Base hair length (detected)");
        baseGo.AddOptionDouble ("LengthVar",      ref optLengthVar,     "Length variation (detected)");
        baseGo.AddOptionDouble ("Curl",           ref optCurl,          "Curl/waviness (detected)");
        baseGo.AddOptionDouble ("Gravity",        ref optGravity,       "Gravity droop (detected)");
        baseGo.AddOptionInteger("Seed",           ref optSeed,          "Random seed");
        baseGo.AddOptionDouble ("Width",          ref optWidth,         "Ribbon width (detected)");
        baseGo.AddOptionInteger("RibbonMode",     ref optRibbonMode,    "0=WorldZ 1=Camera 2=Surface");
        baseGo.AddOptionDouble ("WindX",          ref optWindX,         "Wind X");
        baseGo.AddOptionDouble ("WindY",          ref optWindY,         "Wind Y");
        baseGo.AddOptionDouble ("WindZ",          ref optWindZ,         "Wind Z");
        baseGo.AddOptionColor  ("RootColor",      ref optRootColor,     "Root vertex color (detected)");
        baseGo.AddOptionColor  ("TipColor",       ref optTipColor,      "Tip vertex color (detected)");
        baseGo.AddOptionDouble ("Radius",         ref optRadius,        "Brush radius in model units");
        baseGo.AddOptionToggle ("Join",           ref optJoin);

        GetResult baseGetRes;
        // Changing an option ends Get with GetResult.Option and updates the option's CurrentValue
        // in place, so the prompt is simply re-issued until an object is picked or the user exits.
        do { baseGetRes = baseGo.Get(); }
        while (baseGetRes == GetResult.Option);

        // Esc or any other non-object result leaves without saving any of the changed options.
        if (baseGetRes != GetResult.Object)
            return;

        // Apply any option changes made during the prompt.
        vertsPerStrand          = optVertPerStrand.CurrentValue;
        // A strand with N points has N-1 segments, e.g. VertsPerStrand 8 gives 7 segments.
        segments                = vertsPerStrand - 1;
        strandsPerUnitSquared   = optDensity.CurrentValue;
        length                  = optLength.CurrentValue;
        densityScale            = optDensityScale.CurrentValue;
        lengthVar               = optLengthVar.CurrentValue;
        curl                    = optCurl.CurrentValue;
        gravity                 = optGravity.CurrentValue;
        seed                    = optSeed.CurrentValue;
        strandWidth             = optWidth.CurrentValue;
        ribbonMode              = optRibbonMode.CurrentValue;
        windX                   = optWindX.CurrentValue;
        windY                   = optWindY.CurrentValue;
        windZ                   = optWindZ.CurrentValue;
        rootColor               = optRootColor.CurrentValue;
        tipColor                = optTipColor.CurrentValue;
        radiusWorld             = optRadius.CurrentValue;
        joinToSource            = optJoin.CurrentValue;

        // GeomToMesh returns a copy or a newly meshed object, so the normal computation below does
        // not alter the document geometry.
        Mesh baseMesh = GeomToMesh(baseGo.Object(0).Geometry());
        if (baseMesh == null)
        {
            RhinoApp.WriteLine("FillFurStrands: Cannot convert base to mesh.");
            return;
        }
        // Vertex normals are needed for the per-face normals in step 4 and for NormalAt during
        // brushing.
        baseMesh.Normals.ComputeNormals();
        baseMesh.RebuildNormals();

        doc.Objects.UnselectAll();
        doc.Views.Redraw();

        double baseArea = 0;
        // The area only feeds the estimate printed below; if the mass properties fail, the
        // estimate reads 0. Example: area 4, density 50, scale 0.5 gives ~100 strands.
        var ap = AreaMassProperties.Compute(baseMesh);
        if (ap != null) baseArea = ap.Area;
        RhinoApp.WriteLine($"FillFurStrands: base area = {baseArea:F3} unit²  ->  " +
            $"~{(int)(baseArea * strandsPerUnitSquared * densityScale)} strands at full coverage " +
            $"(density {strandsPerUnitSquared:F2} × scale {densityScale:F2}).");

        // Strands are counted from the vertex count: a ribbon strand has a vertex pair per spine point
        // and one tip vertex, 2 * vertsPerStrand - 1 in all.
        RhinoApp.WriteLine($"FillFurStrands: {furMesh.Vertices.Count / (2 * vertsPerStrand - 1)} existing strands, " +
            $"VertsPerStrand={vertsPerStrand}, baseMesh faces={baseMesh.Faces.Count}, " +
            $"DensityScale={densityScale}, Join={joinToSource}.");

        // Persist fill settings
        stringTable.SetString("FillFur", "VertsPerStrand", vertsPerStrand.ToString());
        // The seed is stored under "FurHair", the same key read at the start, so the next run
        // starts from this seed.
        stringTable.SetString("FurHair",  "Seed",           seed.ToString());
        stringTable.SetString("FillFur",  "RadiusWorld",    radiusWorld.ToString());
        stringTable.SetString("FillFur",  "DensityScale",   densityScale.ToString());
        stringTable.SetString("FillFur",  "JoinToSource",   joinToSource.ToString());

        // --- 4. Pre-compute per-face data ---
        int faceCount = baseMesh.Faces.Count;
        // Indexed by base mesh face index; the brush uses it for back-face culling and as a
        // fallback normal.
        FaceRecord[] faceRecs = new FaceRecord[faceCount];

        for (int fi = 0; fi < faceCount; fi++)
        {
            MeshFace f = baseMesh.Faces[fi];
            var verts  = baseMesh.Vertices;

            // Vertex coordinates are single precision, so the sum stays in float before the
            // division by 4 or 3.
            if (!f.IsTriangle)
                faceRecs[fi].Centroid = new Point3d(
                    (verts[f.A].X + verts[f.B].X + verts[f.C].X + verts[f.D].X) / 4.0,
                    (verts[f.A].Y + verts[f.B].Y + verts[f.C].Y + verts[f.D].Y) / 4.0,
                    (verts[f.A].Z + verts[f.B].Z + verts[f.C].Z + verts[f.D].Z) / 4.0);
            else
                faceRecs[fi].Centroid = new Point3d(
                    (verts[f.A].X + verts[f.B].X + verts[f.C].X) / 3.0,
                    (verts[f.A].Y + verts[f.B].Y + verts[f.C].Y) / 3.0,
                    (verts[f.A].Z + verts[f.B].Z + verts[f.C].Z) / 3.0);

            // The face normal is the normalised sum of the corner vertex normals rather than a
            // cross product, e.g. three vertex normals of (0,0,1) sum to (0,0,3) and unitise back
            // to (0,0,1).
            Vector3d n = (Vector3d)baseMesh.Normals[f.A]
                       + (Vector3d)baseMesh.Normals[f.B]
                       + (Vector3d)baseMesh.Normals[f.C];
            if (!f.IsTriangle) n += (Vector3d)baseMesh.Normals[f.D];
            n.Unitize();
            faceRecs[fi].Normal = n;
        }

        // --- 5. Interactive brush loop ---
        List<StrandData> newStrands = new List<StrandData>();
        // The conduit reads the same list that FillGetPoint appends to; both sides lock on the
        // list object itself.
        var brushConduit = new FillBrushConduit(newStrands) { RadiusWorld = radiusWorld };
        brushConduit.Enabled = true;

        // Density and density scale are passed separately so the scale can still change
        // mid-session. The seeded generator is replaced at the start of every stroke in
        // OnMouseMove.
        var gp = new FillGetPoint(
            doc, baseMesh, faceRecs, newStrands, brushConduit,
            radiusWorld, strandsPerUnitSquared, densityScale,
            length, lengthVar, curl, segments, gravity, strandWidth,
            rootColor, tipColor, ribbonMode,
            new Vector3d(windX, windY, windZ),
            new Random(seed));

        gp.SetCommandPrompt("Hold LMB + drag to fill  |  Radius  DensityScale  |  Undo = revert stroke  |  Enter to commit");
        // With Enter accepted as "nothing", the loop below reads GetResult.Nothing as the commit
        // signal.
        gp.AcceptNothing(true);
        gp.AcceptEnterWhenDone(true);
        // Without object snap, e.Point stays on the raw cursor ray, which is what the brush
        // projects onto the base mesh.
        gp.PermitObjectSnap(false);

        // Strands are spawned from OnMouseMove while LMB is held; this loop
        // runs until Enter commits or Esc cancels, handling inline options.
        bool cancelled = false;
        while (true)
        {
            // A plain click returns GetResult.Point and is ignored; strands are added only by the
            // mouse-move handler.
            var res = gp.Get();
            if (res == GetResult.Cancel) { cancelled = true; break; }
            if (res == GetResult.Nothing) { break; } // Enter / right-click to commit
            if (res == GetResult.Option)
            {
                var opt = gp.Option();
                // Radius and DensityScale changes also return GetResult.Option, but need no
                // handling here because OnMouseMove reads their current values itself.
                if (opt != null && opt.EnglishName == "Undo")
                    gp.PerformUndo();
            }
        }

        // The preview has to stop drawing before the real geometry is added, otherwise the lines
        // would stay on screen over the final ribbons.
        brushConduit.Enabled = false;

        // Brush radius and scale are remembered even when the session is cancelled.
        stringTable.SetString("FillFur", "RadiusWorld",  gp.RadiusWorld.ToString());
        stringTable.SetString("FillFur", "DensityScale", gp.DensityScale.ToString());

        if (cancelled || newStrands.Count == 0)
        {
            doc.Views.Redraw();
            RhinoApp.WriteLine(cancelled ? "FillFurStrands: Cancelled — no strands added." : "FillFurStrands: No strands added.");
            return;
        }

        RhinoApp.WriteLine($"FillFurStrands: Building {newStrands.Count} ribbon mesh(es)…");
        FillDiagnostics.Report(newStrands);

        StrandData[] strandArr = newStrands.ToArray();
        Mesh[]       ribbonArr = new Mesh[strandArr.Length];

        // Each iteration reads one StrandData and writes only its own slot of ribbonArr, so slots
        // keep the order of newStrands.
        Parallel.For(0, strandArr.Length, i =>
        {
            ribbonArr[i] = BuildRibbon(strandArr[i], strandWidth, ribbonMode);
        });

        Mesh newStrandsMesh = new Mesh();
        var validRibbons = new List<Mesh>(ribbonArr.Length);
        // BuildRibbon returns null for a strand with fewer than two points; such strands are
        // dropped here.
        foreach (var rb in ribbonArr)
            if (rb != null) validRibbons.Add(rb);
        newStrandsMesh.Append(validRibbons);
        newStrandsMesh.Normals.ComputeNormals();
        newStrandsMesh.Compact();

        // Everything from here to EndUndoRecord, either the replace or the add, undoes as one
        // step.
        uint undoRecord = doc.BeginUndoRecord("Fill Fur Strands");

        // Build the exact FurSettings block — lossless round-trip via FurSettings.
        var fs = new FurSettings
        {
            Length        = length,
            LengthVar     = lengthVar,
            Curl          = curl,
            Gravity       = gravity,
            Width         = strandWidth,
            Density       = strandsPerUnitSquared,   // description density (pre-scale)
            Segments      = segments,
            RibbonMode    = ribbonMode,
            VertsPerStrand = vertsPerStrand,
            RootArgb      = rootColor.ToArgb(),
            TipArgb       = tipColor.ToArgb(),
            WindX         = windX,
            WindY         = windY,
            WindZ         = windZ,
        };

        // Joining duplicates the source mesh, appends the ribbons and replaces the object under
        // the same id. The new stamp's VertCount therefore matches the combined mesh, and a later
        // run takes the exact-settings path.
        if (joinToSource)
        {
            Mesh combined = furMesh.DuplicateMesh();
            combined.Append(newStrandsMesh);
            combined.Normals.ComputeNormals();
            combined.Compact();
            doc.Objects.Replace(existingRef, combined);

            // Looked up again after Replace so the stamp is written to the attributes of the
            // object now in the document.
            RhinoObject replacedRhObj = doc.Objects.Find(existingRef.ObjectId);

            // Write the updated header in-place so reopening shows correct totals.
            fs.VertCount = combined.Vertices.Count;
            if (replacedRhObj != null)
            {
                fs.Write(replacedRhObj.Attributes);
                replacedRhObj.CommitChanges();
            }
            // The total divides by the current 2·VertsPerStrand-1 vertices per strand, so it
            // counts correctly only when the source strands used the same VertsPerStrand.
            RhinoApp.WriteLine($"FillFurStrands: Joined {newStrands.Count} strand(s) into source. " +
                               $"Total: {combined.Vertices.Count / (2 * vertsPerStrand - 1)} strands.");
        }
        else
        {
            // Copying the source attributes keeps its layer, colour and other object properties;
            // fs.Write then puts this fill's settings onto the copy.
            ObjectAttributes attrs = furRhObj?.Attributes.Duplicate()
                                     ?? new ObjectAttributes();

            fs.VertCount = newStrandsMesh.Vertices.Count;
            fs.Write(attrs);

            // The new object's stamp carries the vertex count of the new strands alone, matching
            // what this object holds.
            Guid newId = doc.Objects.AddMesh(newStrandsMesh, attrs);
            RhinoApp.WriteLine($"FillFurStrands: Added {newStrands.Count} strand(s) as separate mesh (id {newId}).");
        }

        // Closes the record opened before the replace/add branch; the early returns above all
        // happen before it was opened.
        doc.EndUndoRecord(undoRecord);
        doc.Views.Redraw();
    }

    // ------------------------------------------------------------------
    // Ribbon mesh for one strand — quads along the strand, tapering to a
    // single tip vertex, with root-to-tip vertex colors.
    // ------------------------------------------------------------------
    private Mesh BuildRibbon(StrandData sd, double width, int ribbonMode)
    {
        // pts and dirs are parallel arrays; dirs[0] is the surface normal at the root, as set by
        // BuildStrandData.
        Point3d[]  pts  = sd.Pts;
        Vector3d[] dirs = sd.Dirs;
        int last = pts.Length - 1;
        // At least two points are needed for a direction and one face.
        if (last < 1) return null;

        Mesh ribbon = new Mesh();
        for (int k = 0; k <= last; k++)
        {
            Vector3d along;
            // End points use a one-sided difference and inner points a central one, e.g. for pts
            // (0,0,0),(0,0,1),(1,0,2) the middle direction is (1,0,2)-(0,0,0), unitised.
            if (k == 0)         along = pts[1] - pts[0];
            else if (k == last) along = pts[k] - pts[k - 1];
            else                along = pts[k + 1] - pts[k - 1];
            along.Unitize();

            // Mode 2 takes the side from the surface normal stored as the root's direction; modes 0
            // and 1 both use world Z here, so Camera mode gives the same result as WorldZ in this
            // builder.
            Vector3d side = ribbonMode == 2
                            ? Vector3d.CrossProduct(along, dirs[0])
                            : Vector3d.CrossProduct(along, Vector3d.ZAxis);
            // The cross product vanishes when the strand runs parallel to the reference, e.g.
            // straight up in WorldZ mode; world X then gives a usable side vector.
            if (side.IsZero || !side.Unitize())
                side = Vector3d.CrossProduct(along, Vector3d.XAxis);
            side.Unitize();

            // Width falls linearly to zero at the tip, e.g. with last=4, point k=2 gets taper 0.5
            // and half-width width·0.25, and k=4 gets 0.
            double taper     = 1.0 - (double)k / last;
            double halfWidth = width * 0.5 * taper;
            Color  col       = LerpColor(sd.Root, sd.Tip, (double)k / last);

            // Each non-tip point adds a pair at indices 2k and 2k+1, and the tip adds one vertex
            // at 2·last, so a strand has 2·last+1 vertices, the count the command divides by.
            if (k < last)
            {
                ribbon.Vertices.Add(pts[k] - side * halfWidth);
                ribbon.Vertices.Add(pts[k] + side * halfWidth);
                ribbon.VertexColors.Add(col);
                ribbon.VertexColors.Add(col);
            }
            else
            {
                ribbon.Vertices.Add(pts[k]);
                ribbon.VertexColors.Add(col);
            }
        }

        // Quad seg joins pair seg to pair seg+1. Example last=3, vertices 0..6: quads (0,1,3,2)
        // and (2,3,5,4), then tip triangle (4,5,6).
        for (int seg = 0; seg < last - 1; seg++)
        {
            int vi = seg * 2;
            ribbon.Faces.AddFace(vi, vi + 1, vi + 3, vi + 2);
        }
        // Index of the first vertex of the last pair before the tip; the tip vertex is the next
        // index.
        int tipBase = (last - 1) * 2;
        ribbon.Faces.AddFace(tipBase, tipBase + 1, tipBase + 2);

        ribbon.Normals.ComputeNormals();
        return ribbon;
    }

    /// <summary>
    /// Returns a new mesh in every non-null case, or null for geometry that is neither a mesh, a
    /// Brep nor a surface.
    /// </summary>
    private Mesh GeomToMesh(GeometryBase geom)
    {
        if (geom is Mesh mesh)
            return mesh.DuplicateMesh();

        // A coarse meshing preset keeps the face count down; every brush ray tests every face, so
        // face count governs mouse-move cost.
        MeshingParameters mp = MeshingParameters.FastRenderMesh;

        if (geom is Brep brep)
        {
            // One mesh comes back per Brep face; appending them gives a single mesh whose face
            // indices match the FaceRecord array built later.
            Mesh[] parts = Mesh.CreateFromBrep(brep, mp);
            if (parts == null || parts.Length == 0) return null;
            Mesh joined = new Mesh();
            foreach (Mesh part in parts)
                joined.Append(part);
            return joined;
        }

        if (geom is Surface srf)
            return Mesh.CreateFromSurface(srf, mp);

        return null;
    }

    /// <summary>
    /// Alpha is always 255 and t is clamped, e.g. (0,0,0) to (200,100,50) at t=0.5 gives
    /// (100,50,25).
    /// </summary>
    private Color LerpColor(Color from, Color to, double t)
    {
        t = WrMath.Clamp(t, 0.0, 1.0);
        return Color.FromArgb(255,
            (int)Math.Round(from.R + (to.R - from.R) * t),
            (int)Math.Round(from.G + (to.G - from.G) * t),
            (int)Math.Round(from.B + (to.B - from.B) * t));
    }

    // ------------------------------------------------------------------
    // GetPoint subclass — live brush fill
    // ------------------------------------------------------------------
    private class FillGetPoint : GetPoint
    {
        private readonly RhinoDoc          _doc;
        private readonly Mesh              _baseMesh;
        private readonly FaceRecord[]      _faceRecs;
        private readonly List<StrandData>  _strands;
        private readonly FillBrushConduit  _conduit;

        public double RadiusWorld  { get; private set; }
        public double DensityScale { get; private set; }   // mutable — updated via inline option
        private readonly double  _density;
        private readonly double  _densityScale;
        private readonly double  _length, _lengthVar, _curl, _gravity, _width;
        private readonly int     _segments;
        private readonly int     _ribbonMode;
        private readonly Color   _rootColor, _tipColor;
        private readonly Vector3d _wind;

        /// <summary>
        /// Replaced with a freshly seeded generator at every stroke start.
        /// </summary>
        private Random _rng;
        /// <summary>
        /// Button state from the previous mouse move; comparing it with the current state detects
        /// the press that starts a stroke.
        /// </summary>
        private bool   _lmbWasDown;

        // Each strand costs a ClosestMeshPoint + NormalAt. Cap the number of
        // new strands per mouse-move tick so that a fast drag over a
        // high-density surface cannot stall the UI thread.
        private const int SpawnCapPerTick = 400;

        // Inline brush option tokens — must be fields so they stay alive
        // through all GetPoint.Get() cycles (Rhino holds CurrentValue by ref).
        private OptionDouble _optRadius;
        private OptionDouble _optDensityScale;

        // Fractional spawn carry — without this, tiny radii need many brush
        // moves before rounding up to a whole strand, and the user sees several
        // seconds of dead brushing before the first strand appears.
        private double _spawnAccum;

        // Throttle Views.Redraw() during drag so a high-density surface with
        // thousands of spawned strands doesn't redraw on every mouse-move event.
        private long _lastRedrawTick;
        /// <summary>
        /// Compared against elapsed milliseconds derived from Stopwatch ticks in OnMouseMove.
        /// </summary>
        private const long RedrawIntervalMs = 30;

        // Minimum spacing between strand roots, derived from the density.
        private double _minDist;

        // Spatial-hash grid for _minDist check. Uniform-cell hash where cell size
        // equals _minDist, so any point within distance d=_minDist of a query lies
        // in a cell at most 1 step away in each axis. Keyed by packed (ix,iy,iz)
        // triplets; each cell holds the root points of strands within it.
        // The grid is rebuilt from all current strand roots at each Left-down.
        private readonly Dictionary<(int, int, int), List<Point3d>> _spacingGrid = new();
        /// <summary>
        /// 1.0 is only a placeholder cell size when there is no minimum distance; TooClose returns
        /// early in that case anyway.
        /// </summary>
        private double _cellSize = 1.0;

        // LIFO stack: each entry is the strand-list length captured at LMB-down.
        // PerformUndo pops and truncates _strands back to that count.
        private readonly Stack<int> _undoStack = new();

        /// <summary>
        /// The strand list and conduit are the command's own objects, so strands added here are
        /// exactly the ones later built into ribbons.
        /// </summary>
        public FillGetPoint(
            RhinoDoc doc, Mesh baseMesh, FaceRecord[] faceRecs,
            List<StrandData> strands, FillBrushConduit conduit,
            double radiusWorld, double density, double densityScale,
            double length, double lengthVar, double curl,
            int segments, double gravity, double width,
            Color rootColor, Color tipColor, int ribbonMode,
            Vector3d wind, Random rng)
        {
            _doc          = doc;
            _baseMesh     = baseMesh;
            _faceRecs     = faceRecs;
            _strands      = strands;
            _conduit      = conduit;
            RadiusWorld   = radiusWorld;
            DensityScale  = densityScale;
            _density      = density;
            _densityScale = densityScale;
            _length       = length;
            _lengthVar    = lengthVar;
            _curl         = curl;
            _segments     = segments;
            _gravity      = gravity;
            _width        = width;
            _rootColor    = rootColor;
            _tipColor     = tipColor;
            _ribbonMode   = ribbonMode;
            _wind         = wind;
            _rng          = rng;

            // Radius range scales with the base mesh diagonal.
            double bbDiag = _baseMesh.GetBoundingBox(true).Diagonal.Length;
            if (bbDiag < 1e-9) bbDiag = 1.0;

            _optRadius       = new OptionDouble(RadiusWorld, bbDiag * 0.0001, bbDiag * 4);
            _optDensityScale = new OptionDouble(DensityScale, 0.01, 100.0);
            AddOptionDouble("Radius",       ref _optRadius,       "Brush radius in model units");
            AddOptionDouble("DensityScale", ref _optDensityScale, "Manual density multiplier (override)");
            // Selecting Undo returns GetResult.Option to the command loop, which matches its
            // English name and calls PerformUndo.
            AddOption("Undo");
        }

        /// <summary>
        /// Example: stack holds 0 and 120 and the list has 250 strands; popping 120 removes 130
        /// strands. The count check covers a list that is already shorter.
        /// </summary>
        public void PerformUndo()
        {
            if (_undoStack.Count == 0) { RhinoApp.WriteLine("FillFurStrands: Nothing to undo."); return; }
            int restoreCount = _undoStack.Pop();
            lock (_strands)
            {
                if (restoreCount < _strands.Count)
                    _strands.RemoveRange(restoreCount, _strands.Count - restoreCount);
            }
            // The conduit caches its preview lines, so it must be told to rebuild them from the
            // shortened list.
            _conduit.MarkPreviewDirty();
            _doc.Views.Redraw();
            RhinoApp.WriteLine($"FillFurStrands: Undo — {_strands.Count} strand(s) remaining, {_undoStack.Count} stroke(s) left to undo.");
        }

        // Returns all (t, faceIndex, hitPt) hits on the front face of baseMesh along (o + t·d).
        // camDir is used only for the back-face-cull check (front-only filter).
        private List<(double t, int faceIdx, Point3d pt)> AllMeshRayHits(
            Mesh mesh, Point3d o, Vector3d d, Vector3d camDir)
        {
            // Quads are tested as triangles ABC and ACD split along the A–C diagonal. The cull
            // uses precomputed FaceRecord normals, so mesh must be the base mesh those records
            // were built from.
            var hits  = new List<(double, int, Point3d)>();
            var verts = mesh.Vertices;
            for (int fi = 0; fi < mesh.Faces.Count; fi++)
            {
                // Back-face cull: front = dot(faceNormal, camDir) ≤ 0
                if (_faceRecs[fi].Normal * camDir > 1e-6) continue;

                MeshFace f = mesh.Faces[fi];
                if (RayTri(o, d, verts[f.A], verts[f.B], verts[f.C],
                           out double ta, out Point3d pa))
                    hits.Add((ta, fi, pa));
                if (f.IsQuad && RayTri(o, d, verts[f.A], verts[f.C], verts[f.D],
                           out double tb, out Point3d pb))
                    hits.Add((tb, fi, pb));
            }
            return hits;
        }

        /// <summary>
        /// Möller–Trumbore ray–triangle test: u and v are barycentric coordinates, and t is the
        /// distance along d when d is unit length.
        /// </summary>
        private static bool RayTri(Point3d o, Vector3d d,
                                   Point3d a, Point3d b, Point3d c,
                                   out double t, out Point3d pt)
        {
            t  = -1; pt = Point3d.Unset;
            var e1  = b - a; var e2  = c - a;
            var h   = Vector3d.CrossProduct(d, e2);
            double det = e1 * h;
            // A near-zero determinant means the ray is parallel to the triangle's plane.
            if (det > -1e-12 && det < 1e-12) return false;
            var inv = 1.0 / det;
            var s   = o - a;
            double u = s * h * inv;
            if (u < 0 || u > 1) return false;
            var q   = Vector3d.CrossProduct(s, e1);
            double v = d * q * inv;
            if (v < 0 || u + v > 1) return false;
            double tt = e2 * q * inv;
            // Hits at or behind the ray origin are rejected, so every returned t is positive.
            if (tt < 1e-12) return false;
            t  = tt;
            pt = o + d * tt;
            return true;
        }

        /// <summary>
        /// Runs for every mouse move while Get is active and does all the work: option sync, stroke
        /// start/end bookkeeping, hit finding, spawning and repaint.
        /// </summary>
        protected override void OnMouseMove(GetPointMouseEventArgs e)
        {
            // Pick up any inline option changes.
            RadiusWorld  = _optRadius.CurrentValue;
            DensityScale = _optDensityScale.CurrentValue;

            RhinoViewport vp = e.Viewport;
            bool lmbDown = e.LeftButtonDown;

            // On the press that starts a stroke, the current count is saved for Undo and the
            // spacing grid is rebuilt with the density scale in effect now.
            if (lmbDown && !_lmbWasDown)
            {
                lock (_strands) _undoStack.Push(_strands.Count);
                // Fresh seed for each stroke — otherwise the same seeded sequence
                // produces identical spawn positions across strokes.
                _rng = new Random(Guid.NewGuid().GetHashCode());
                _spawnAccum = 0.0;
                RebuildSpacingGrid();
            }
            // Releasing the button drops any fractional carry, so a new stroke starts from zero.
            if (!lmbDown)
                _spawnAccum = 0.0;
            _lmbWasDown = lmbDown;

            // e.Point is a world point; it is projected back to client pixels and truncated so the
            // frustum line goes through the cursor pixel.
            var mousePt = vp.WorldToClient(e.Point);
            int mx = (int)mousePt.X;
            int my = (int)mousePt.Y;

            bool   validHit = ResolveBrushCenter(vp, mx, my,
                                                 out Point3d  hitPtWorld,
                                                 out Vector3d hitPtNormal);

            // IsActive selects the brighter circle colour while strands are being painted.
            _conduit.RadiusWorld = RadiusWorld;
            _conduit.BrushCenter = validHit ? hitPtWorld : Point3d.Unset;
            _conduit.ActiveVpId  = vp.Id;
            _conduit.IsActive    = lmbDown && validHit;

            if (lmbDown && validHit)
                Scatter(hitPtWorld, hitPtNormal, vp);

            // Throttled repaint — at most one redraw per RedrawIntervalMs.
            long nowTick = Stopwatch.GetTimestamp();
            // Elapsed milliseconds are tick difference × 1000 / Frequency, e.g. 350,000 ticks at
            // 10,000,000 per second is 35 ms, so a redraw happens. Redraws are only triggered from
            // mouse moves.
            if ((nowTick - _lastRedrawTick) * 1000 / Stopwatch.Frequency >= RedrawIntervalMs)
            {
                _doc.Views.Redraw();
                _lastRedrawTick = nowTick;
            }
        }

        /// <summary>
        /// Finds the nearest camera-facing hit under the cursor with a camera-facing normal,
        /// falling back to the nearest hit on any face.
        /// </summary>
        private bool ResolveBrushCenter(
            RhinoViewport vp, int mx, int my,
            out Point3d hitPt, out Vector3d hitNormal)
        {
            hitPt     = Point3d.Unset;
            hitNormal = Vector3d.Unset;

            Vector3d camDir = vp.CameraDirection;
            camDir.Unitize();

            Line ray;
            // The frustum line runs from the near to the far clip plane through the pixel, so t
            // counts from the near plane.
            if (!vp.GetFrustumLine(mx, my, out ray)) return false;

            Vector3d rayDir = ray.Direction;
            rayDir.Unitize();

            // Front-face hits only — faces whose outward normal points toward the camera.
            var front = AllMeshRayHits(_baseMesh, ray.From, rayDir, camDir);

            int    bestFace = -1;
            double bestT    = double.MaxValue;
            Point3d bestPt   = Point3d.Unset;

            // The smallest t is the hit nearest the camera.
            foreach (var (t, faceIdx, pt) in front)
            {
                if (t >= 0 && t < bestT)
                    { bestT = t; bestFace = faceIdx; bestPt = pt; }
            }

            if (bestFace >= 0)
            {
                // An interpolated normal at the exact hit point gives smoother brush orientation
                // than the flat face normal, which is only the fallback.
                MeshPoint mp = _baseMesh.ClosestMeshPoint(bestPt, 0.0);
                Vector3d  n  = mp != null ? _baseMesh.NormalAt(mp) : _faceRecs[bestFace].Normal;
                if (n.IsZero) n = _faceRecs[bestFace].Normal;
                // Strands grow along this normal, so it is flipped toward the viewer.
                if (n * camDir > 0.0) n = -n;   // ensure front-facing

                hitPt     = bestPt;
                hitNormal = n;
                return true;
            }

            // No front-face hit at cursor — fall back to any face so the brush
            // preview can still appear when only back faces are under the cursor.
            int    fallbackFace = -1;
            double fallbackT    = double.MaxValue;
            Point3d fallbackPt  = Point3d.Unset;
            foreach (var (t, faceIdx, pt) in AllMeshRayHitsUnfiltered(_baseMesh, ray.From, rayDir))
            {
                if (t >= 0 && t < fallbackT)
                    { fallbackT = t; fallbackFace = faceIdx; fallbackPt = pt; }
            }

            if (fallbackFace >= 0)
            {
                // Back-face hits use the flat face normal, again flipped toward the camera.
                Vector3d n = _faceRecs[fallbackFace].Normal;
                if (n * camDir > 0.0) n = -n;
                hitPt     = fallbackPt;
                hitNormal = n;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same face loop as AllMeshRayHits without the back-face cull.
        /// </summary>
        private static List<(double t, int faceIdx, Point3d pt)> AllMeshRayHitsUnfiltered(
            Mesh mesh, Point3d o, Vector3d d)
        {
            var hits  = new List<(double, int, Point3d)>();
            var verts = mesh.Vertices;
            for (int fi = 0; fi < mesh.Faces.Count; fi++)
            {
                MeshFace f = mesh.Faces[fi];
                if (RayTri(o, d, verts[f.A], verts[f.B], verts[f.C],
                           out double ta, out Point3d pa))
                    hits.Add((ta, fi, pa));
                if (f.IsQuad && RayTri(o, d, verts[f.A], verts[f.C], verts[f.D],
                           out double tb, out Point3d pb))
                    hits.Add((tb, fi, pb));
            }
            return hits;
        }

        // ── Spatial hash for minimum-spacing enforcement ──────────────
        // Rebuilt at each LMB-down from the current density and all existing
        // strand roots.
        private void RebuildSpacingGrid()
        {
            double densityNow = _density * DensityScale;
            _minDist = densityNow > 1e-12
                       ? 1.0 / Math.Sqrt(densityNow)
                       : 0.0;

            // The cell side equals the minimum spacing, which is what lets TooClose search only
            // the neighbouring cells.
            _cellSize = _minDist > 1e-9 ? _minDist : 1.0;
            _spacingGrid.Clear();
            if (_minDist <= 0.0) return; // zero density — no spacing constraint

            lock (_strands)
                foreach (var sd in _strands)
                    if (sd.Pts != null && sd.Pts.Length > 0)
                        GridAdd(sd.Pts[0]);
        }

        private (int, int, int) CellOf(Point3d p)
        {
            // Floor, not a cast, so negative coordinates land in the right cell, e.g. -0.05/0.1
            // floors to -1, where a cast would give 0 and merge two cells.
            return ((int)Math.Floor(p.X / _cellSize),
                    (int)Math.Floor(p.Y / _cellSize),
                    (int)Math.Floor(p.Z / _cellSize));
        }

        private void GridAdd(Point3d p)
        {
            var key = CellOf(p);
            // Buckets are created lazily, so only occupied cells exist in the dictionary.
            if (!_spacingGrid.TryGetValue(key, out var bucket))
            {
                bucket = new List<Point3d>(4);
                _spacingGrid[key] = bucket;
            }
            bucket.Add(p);
        }

        // True when a new point `p` lies closer than the packing radius to any
        // existing strand root. Hash-grid: a neighbour within distance <= _minDist
        // sits in one of the 27 cells around p's cell (since cell side = _minDist).
        private bool TooClose(Point3d p)
        {
            // With zero density there is no spacing rule and every sample is accepted.
            if (_minDist <= 0.0) return false;
            var ck    = CellOf(p);
            double dSq = _minDist * _minDist;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var key = (ck.Item1 + dx, ck.Item2 + dy, ck.Item3 + dz);
                        if (!_spacingGrid.TryGetValue(key, out var bucket)) continue;
                        for (int i = 0; i < bucket.Count; i++)
                        {
                            Point3d q = bucket[i];
                            double ex = p.X - q.X, ey = p.Y - q.Y, ez = p.Z - q.Z;
                            // Squared distances avoid a square root, and the strict test allows
                            // roots exactly _minDist apart, e.g. with _minDist 0.1 a root 0.1 away
                            // is accepted and one 0.099 away is not.
                            if (ex * ex + ey * ey + ez * ez < dSq) return true;
                        }
                    }
            return false;
        }

        // Spawn Poisson-accumulated strands within the brush disk.
        private void Scatter(Point3d center, Vector3d centerN, RhinoViewport vp)
        {
            double r = RadiusWorld;
            if (r <= 1e-9) return;

            // The brush frame is built directly from centerN.
            Vector3d n = centerN;
            if (n.IsZero || !n.Unitize()) n = Vector3d.ZAxis;

            // Tangent frame built from n (NOT from the camera). Camera-derived
            // frames would shift the brush radius lobes when the user orbits.
            // Reference vector = world Z unless n is (near) vertical.
            Vector3d u = Vector3d.CrossProduct(n, Vector3d.ZAxis);
            if (u.IsZero || !u.Unitize())
                u = Vector3d.CrossProduct(n, Vector3d.XAxis);
            u.Unitize();
            Vector3d v = Vector3d.CrossProduct(n, u);
            v.Unitize();

            // Continuous density — accumulate the exact target count per move.
            // On larger radii the target can be fractional (0.33, 2.4, …), so
            // carry the remainder forward; otherwise moves that don't cross the
            // integer boundary would never spawn.
            double area = Math.PI * r * r;
            // Example: density 10, r 0.1, scale 1 adds 10·0.0314 = 0.314 per move; after four
            // moves the carry is 1.257, one strand spawns and 0.257 remains.
            _spawnAccum += _density * area * DensityScale;
            int spawnCount = (int)_spawnAccum;
            _spawnAccum -= spawnCount;
            // The cap applies after the carry was reduced, so strands above the cap are dropped
            // rather than carried forward.
            if (spawnCount > SpawnCapPerTick) spawnCount = SpawnCapPerTick;
            if (spawnCount <= 0) return;

            bool anyAdded = false;

            for (int i = 0; i < spawnCount; i++)
            {
                double angle = _rng.NextDouble() * Math.PI * 2.0;
                // Uniform disk: sqrt on radius
                double rDist  = Math.Sqrt(_rng.NextDouble()) * r;

                Point3d sp = center
                             + u * (Math.Cos(angle) * rDist)
                             + v * (Math.Sin(angle) * rDist);

                // The disk sample lies on a flat plane, so it is snapped to the nearest mesh point
                // within 1.5·r; null means nothing was that close.
                var cp = _baseMesh.ClosestMeshPoint(sp, r * 1.5);
                if (cp == null) continue;

                var hitP = cp.Point;
                // Snapping can pull points outward on curved surfaces, so those landing beyond
                // 1.05·r of the centre are discarded.
                if (hitP.DistanceTo(center) > r * 1.05) continue;

                // Enforce minimum spacing — skip if too close to any existing root.
                if (TooClose(hitP)) continue;

                // Uses the surface normal at the snapped root rather than the brush centre normal,
                // so strands follow local curvature.
                Vector3d hitN = _baseMesh.NormalAt(cp);
                if (hitN.IsZero) hitN = n;

                lock (_strands)
                    _strands.Add(BuildStrandData(hitP, hitN));

                // Adding the root immediately makes later samples in this same move respect its
                // spacing too.
                GridAdd(hitP);
                anyAdded = true;
            }

            // Repaint the conduit preview with the latest strands we just added.
            if (anyAdded) _conduit.MarkPreviewDirty();
        }

        /// <summary>
        /// Example length variation: length 2, lengthVar 0.25, random 0.75 gives factor 1+0.25·0.5
        /// = 1.125, so 2.25 total. _segments is at least 1 because VertsPerStrand is at least 2.
        /// </summary>
        private StrandData BuildStrandData(Point3d root, Vector3d normal)
        {
            double totalLen = _length * (1.0 + _lengthVar * (_rng.NextDouble() * 2.0 - 1.0));
            // A factor of zero or less, possible with lengthVar 1 and a zero draw, falls back to
            // the base length.
            if (totalLen <= 0) totalLen = _length;
            double segLen = totalLen / _segments;

            // Random phase within ±π/4 so neighbouring strands don't curl in lockstep.
            double phaseOffset = (_rng.NextDouble() - 0.5) * Math.PI * 0.5;

            Vector3d normalDir = normal; normalDir.Unitize();
            // Same tangent-frame construction as the brush: world Z as reference, switching to X
            // when the normal is vertical.
            Vector3d tangent   = Vector3d.CrossProduct(normalDir, Vector3d.ZAxis);
            if (tangent.IsZero || !tangent.Unitize())
                tangent = Vector3d.CrossProduct(normalDir, Vector3d.XAxis);
            tangent.Unitize();
            Vector3d bitangent = Vector3d.CrossProduct(normalDir, tangent);
            bitangent.Unitize();

            var pts  = new Point3d[_segments + 1];
            var dirs = new Vector3d[_segments + 1];
            pts[0]   = root;
            dirs[0]  = normalDir;

            // Each step blends the normal with a curl that grows linearly with t, a downward pull
            // growing with t², and wind growing with t. After unitising, every segment is exactly
            // segLen long. Example: normal (1,0,0) with gravity 1 at t=1 gives (1,0,-1), 45°
            // downward.
            for (int i = 0; i < _segments; i++)
            {
                double t    = (double)(i + 1) / _segments;
                Vector3d dir = normalDir
                               + tangent   * (Math.Sin(phaseOffset + t * Math.PI * 2.0) * _curl * t)
                               + bitangent * (Math.Cos(phaseOffset + t * Math.PI * 2.0) * _curl * t)
                               + Vector3d.ZAxis * (-_gravity * t * t)
                               + _wind * t;
                dir.Unitize();
                dirs[i + 1] = dir;
                pts[i + 1]  = pts[i] + dir * segLen;
            }

            // Every strand from one session gets the same root and tip colours; the gradient is
            // applied per vertex in BuildRibbon.
            return new StrandData { Pts = pts, Dirs = dirs, Root = _rootColor, Tip = _tipColor };
        }
    }

    // ------------------------------------------------------------------
    // DisplayConduit — live strand preview + brush circle
    // ------------------------------------------------------------------
    private class FillBrushConduit : DisplayConduit
    {
        /// <summary>
        /// Colours include alpha, so the circle and preview lines draw partly transparent.
        /// </summary>
        private static readonly Color CircleActive = Color.FromArgb(220,  80, 200,  80);
        private static readonly Color CircleIdle   = Color.FromArgb(180, 130, 230, 130);
        private static readonly Color CrossCol     = Color.FromArgb(200, 160, 230, 160);
        private static readonly Color StrandCol    = Color.FromArgb(180, 120, 230, 120);

        /// <summary>
        /// The same list FillGetPoint writes to; every read here is done under a lock on it.
        /// </summary>
        private readonly List<StrandData> _strands;

        public double   RadiusWorld { get; set; } = 1.0;
        public Point3d  BrushCenter { get; set; } = Point3d.Unset;
        public bool     IsActive    { get; set; } = false;
        // Guid.Empty draws in every viewport.
        public Guid     ActiveVpId  { get; set; } = Guid.Empty;

        // Snapshot buffers rebuilt only when _dirty — avoids re-enumerating all
        // strands on every 30 ms repaint while the brush is held.
        private Point3d[] _hlA = new Point3d[0];
        /// <summary>
        /// _hlA holds roots and _hlB tips; both grow to the strand count and are never shrunk, and
        /// only the first _hlCount entries are valid.
        /// </summary>
        private Point3d[] _hlB = new Point3d[0];
        private int       _hlCount;
        private volatile  bool _dirty = true;

        public FillBrushConduit(List<StrandData> s) { _strands = s; }

        public void MarkPreviewDirty() { _dirty = true; }

        /// <summary>
        /// The list is copied under the lock and processed outside it, so the lock is held only for
        /// the copy.
        /// </summary>
        private void RebuildPreviewBuffer()
        {
            StrandData[] snap;
            lock (_strands) snap = _strands.ToArray();
            int n = snap.Length;
            if (_hlA.Length < n) { _hlA = new Point3d[n]; _hlB = new Point3d[n]; }
            int c = 0;
            for (int i = 0; i < n; i++)
            {
                var pts = snap[i].Pts;
                if (pts == null || pts.Length < 2) continue;
                _hlA[c] = pts[0];
                _hlB[c] = pts[pts.Length - 1];
                c++;
            }
            _hlCount = c;
            _dirty   = false;
        }

        /// <summary>
        /// Includes a cube of side 2r around the brush so the circle is not clipped by the view's
        /// depth range.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (BrushCenter.IsValid)
            {
                double r = RadiusWorld > 0 ? RadiusWorld : 1.0;
                e.IncludeBoundingBox(new BoundingBox(
                    BrushCenter - new Vector3d(r, r, r),
                    BrushCenter + new Vector3d(r, r, r)));
            }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // Once a viewport id is set, other viewports draw nothing from this conduit.
            if (ActiveVpId != Guid.Empty && e.Viewport.Id != ActiveVpId)
                return;

            // Rebuild the preview-line snapshot only when something changed —
            // otherwise the 30 ms repaint enumerates thousands of strands for
            // nothing.
            if (_dirty) RebuildPreviewBuffer();

            // Local copies of the buffer arrays, so the loop keeps using one consistent pair for
            // the whole draw.
            var buf = _hlA;
            var bufB = _hlB;
            for (int i = 0; i < _hlCount; i++)
                e.Display.DrawLine(buf[i], bufB[i], StrandCol, 1);

            // Without a brush centre, for example when the cursor is off the mesh, only the
            // preview lines are drawn.
            if (!BrushCenter.IsValid) return;

            var vp = e.Viewport;
            double r = RadiusWorld;

            Vector3d camDir = vp.CameraDirection;
            camDir.Unitize();
            // A plane facing the camera makes the circle look round on screen whatever the surface
            // orientation under the brush.
            var circlePlane = new Plane(BrushCenter, camDir);

            e.Display.DrawCircle(new Circle(circlePlane, r),
                                 IsActive ? CircleActive : CircleIdle, 2);

            // The cross arms are 12% of the brush radius.
            double cross = r * 0.12;
            e.Display.DrawLine(BrushCenter - circlePlane.XAxis * cross,
                               BrushCenter + circlePlane.XAxis * cross, CrossCol, 1);
            e.Display.DrawLine(BrushCenter - circlePlane.YAxis * cross,
                               BrushCenter + circlePlane.YAxis * cross, CrossCol, 1);

            e.Display.DrawPoint(BrushCenter, PointStyle.X, 5,
                                Color.FromArgb(200, 200, 255, 120));
        }

        /// <summary>
        /// Measures how much world distance px pixels span at the depth of anchor by casting
        /// frustum rays through two pixels px apart and intersecting both with the camera-facing
        /// plane at that depth.
        /// </summary>
        public static double PxToWorld(RhinoViewport vp, Point3d anchor, double px)
        {
            // Perspective-correct world width of px screen pixels at depth `anchor`.
            var origin = vp.WorldToClient(anchor);

            // Camera-plane normal (outward).
            Vector3d camZ = vp.CameraZ;     // points from target toward camera
            camZ.Unitize();
            Point3d camLoc = vp.CameraLocation;
            // Perpendicular distance from camera to the plane through `anchor`.
            double perpDist = Math.Max(1e-6, (anchor - camLoc) * -camZ);

            Line ray0, ray1;
            if (vp.GetFrustumLine((int)origin.X, (int)origin.Y, out ray0)
                && vp.GetFrustumLine((int)origin.X + (int)px, (int)origin.Y, out ray1))
            {
                Vector3d d0 = ray0.Direction; d0.Unitize();
                Vector3d d1 = ray1.Direction; d1.Unitize();
                // Cosines between each ray and the view direction turn the plane depth into a
                // distance along that ray.
                double cos0 = d0 * -camZ;
                double cos1 = d1 * -camZ;
                if (cos0 > 1e-6 && cos1 > 1e-6)
                {
                    // Along each unit ray, the plane at depth perpDist is reached after
                    // perpDist/cos, e.g. depth 10 at cos 0.5 is 20 along the ray.
                    Point3d p0 = ray0.From + d0 * (perpDist / cos0);
                    Point3d p1 = ray1.From + d1 * (perpDist / cos1);
                    double w = p0.DistanceTo(p1);
                    if (w > 1e-10) return w;
                }
            }

            // Fallback (should rarely fire — GetFrustumLine covers normal cases).
            var anchorPx = vp.WorldToClient(anchor);
            // Fallback scale from how many pixels one construction-plane X unit covers, e.g. 50 px
            // per unit makes 10 px equal 0.2 units.
            var axisPx = vp.WorldToClient(anchor + vp.ConstructionPlane().XAxis);
            double clientDist = Math.Sqrt(Math.Pow(axisPx.X - anchorPx.X, 2) + Math.Pow(axisPx.Y - anchorPx.Y, 2));
            return clientDist > 0.001 ? px / clientDist : 1.0;
        }
    }
}
}
