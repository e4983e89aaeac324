/*
 * Grows hair strands on a picked mesh, surface, polysurface or SubD inside an interactive Rhino
 * command. RunCommand loads saved settings from the document string table, lets the user pick an
 * object while adjusting options, turns it into one mesh, builds an area-weighted cumulative table
 * over its faces, and copies vertex, normal and face data into plain arrays. A local generator
 * places strands in parallel batches from those arrays and builds a polyline spine and a tapered,
 * colored ribbon for each, which a display conduit previews. Option changes regenerate the preview
 * until Enter, then settings are saved and the result is added as grouped polylines or one
 * vertex-colored mesh tagged with fur metadata.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;

namespace WoollyRhino.HairTool
{
    /// <summary>
    /// Registered Rhino command; the constructor stores the newest instance in the static Instance
    /// property.
    /// </summary>
    public sealed class WrHairCommand : Command
    {
        public WrHairCommand() { Instance = this; }
        public static WrHairCommand Instance { get; private set; }
        /// <summary>
        /// Name typed at the Rhino command line to run the command.
        /// </summary>
        public override string EnglishName => "wrHair";

        /// <summary>
        /// Returns Cancel when the selection or option prompt is dismissed or Esc stops generation,
        /// Failure when no usable mesh exists or nothing could be added, and Success once geometry
        /// is in the document.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // ---- helpers ----
            static double TriArea(Point3d a, Point3d b, Point3d c) =>
                Vector3d.CrossProduct(b - a, c - a).Length * 0.5;

            // Model units per inch: 0.0254 m times model units per meter.
            static double UnitScaleFromInch(UnitSystem us)
            {
                double metersPerInch = 0.0254;
                // For millimeters one meter is 1000 units, so this returns 0.0254 * 1000 = 25.4
                // model units per inch; for inches it returns 1.
                double unitsPerMeter = RhinoMath.UnitScale(UnitSystem.Meters, us);
                return metersPerInch * unitsPerMeter;
            }

            // Rounds to sig significant digits: 0.508 with sig 2 has Log10 about -0.29, floor -1,
            // factor 10^(2-1+1) = 100, and Round(50.8) / 100 gives 0.51.
            static double RoundSig(double value, int sig)
            {
                // Log10 of zero is negative infinity and NaN or infinity has no digits to keep, so
                // these come back unchanged.
                if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
                    return value;
                double factor = Math.Pow(10, sig - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value))));
                // Math.Round with no mode rounds exact halves to the nearest even digit.
                return Math.Round(value * factor) / factor;
            }

            // Reads the "R,G,B" text written when settings are saved; null, empty, a wrong number
            // of parts or a non-integer part yields the fallback.
            static Color ParseColor(string s, Color fallback)
            {
                if (string.IsNullOrEmpty(s)) return fallback;
                var parts = s.Split(',');
                if (parts.Length == 3
                    && int.TryParse(parts[0], out int r)
                    && int.TryParse(parts[1], out int g)
                    && int.TryParse(parts[2], out int b))
                    return Color.FromArgb(r, g, b);
                return fallback;
            }

            // ---- Load saved settings ----
            StringTable strings = RhinoDoc.ActiveDoc.Strings;

            // Density/Length/Width are real distances, so they scale with model units.
            // Their defaults are relative to the current doc units.
            double unitScale = UnitScaleFromInch(RhinoDoc.ActiveDoc.ModelUnitSystem);
            // Defaults are 10 hairs per square inch, 1 inch long and 0.02 inch wide, converted to
            // model units; in millimeters that is 10 / 645.16 = 0.0155 rounded to 0.016, length
            // 25.4 and width 0.508 rounded to 0.51.
            double defaultDensity = RoundSig(10.0 / (unitScale * unitScale), 2);
            double defaultLength = RoundSig(1.0 * unitScale, 3);
            double defaultWidth = RoundSig(0.02 * unitScale, 2);
            // Very large units push the defaults below the option minimums; in meters the width
            // would be 0.000508 rounded to 0.00051, so it is raised to 0.001 here.
            if (defaultLength < 0.001) defaultLength = 0.001;
            if (defaultWidth < 0.001) defaultWidth = 0.001;

            // Each value is parsed with the current culture, matching the plain ToString used when
            // saving; a missing or unparsable entry falls back to its default.
            double density = double.TryParse(strings.GetValue("FurHair", "Density"), out var dDensity) ? dDensity : defaultDensity;
            double length = double.TryParse(strings.GetValue("FurHair", "Length"), out var dLength) ? dLength : defaultLength;
            double lengthVar = double.TryParse(strings.GetValue("FurHair", "LengthVar"), out var dLenVar) ? dLenVar : 0.2;
            double curl = double.TryParse(strings.GetValue("FurHair", "Curl"), out var dCurl) ? dCurl : 0.1;
            int segments = int.TryParse(strings.GetValue("FurHair", "Segments"), out var dSeg) ? dSeg : 8;
            double gravity = double.TryParse(strings.GetValue("FurHair", "Gravity"), out var dGrav) ? dGrav : 1.0;
            int seed = int.TryParse(strings.GetValue("FurHair", "Seed"), out var dSeed) ? dSeed : 0;
            double width = double.TryParse(strings.GetValue("FurHair", "Width"), out var dWidth) ? dWidth : defaultWidth;
            Color rootColor = ParseColor(strings.GetValue("FurHair", "RootColor"), Color.FromArgb(40, 25, 10));
            Color tipColor = ParseColor(strings.GetValue("FurHair", "TipColor"), Color.FromArgb(210, 180, 130));
            int ribbonMode = int.TryParse(strings.GetValue("FurHair", "RibbonMode"), out var dRibbon) ? dRibbon : 2;
            double windX = double.TryParse(strings.GetValue("FurHair", "WindX"), out var dWindX) ? dWindX : 0.0;
            double windY = double.TryParse(strings.GetValue("FurHair", "WindY"), out var dWindY) ? dWindY : 0.0;
            double windZ = double.TryParse(strings.GetValue("FurHair", "WindZ"), out var dWindZ) ? dWindZ : 0.0;
            // Only the exact text "Polylines" selects polyline output; any other stored value
            // means mesh output.
            bool outputPolylines = strings.GetValue("FurHair", "Output") == "Polylines";

            // The bounds limit what the user may enter at the prompt; GenerateHair clamps the
            // values again before use.
            OptionDouble optDensity = new OptionDouble(density, 0.001, 1000.0);
            OptionDouble optLength = new OptionDouble(length, 0.001, 1000.0);
            OptionDouble optLengthVar = new OptionDouble(lengthVar, 0.0, 1.0);
            OptionDouble optCurl = new OptionDouble(curl, 0.0, 100.0);
            OptionInteger optSegments = new OptionInteger(segments, 2, 64);
            OptionDouble optGravity = new OptionDouble(gravity, 0.0, 100.0);
            OptionInteger optSeed = new OptionInteger(seed, 0, int.MaxValue);
            OptionDouble optWidth = new OptionDouble(width, 0.001, 100.0);
            OptionColor optRootColor = new OptionColor(rootColor);
            OptionColor optTipColor = new OptionColor(tipColor);
            OptionInteger optRibbonMode = new OptionInteger(ribbonMode, 0, 2);
            OptionDouble optWindX = new OptionDouble(windX, -1000.0, 1000.0);
            OptionDouble optWindY = new OptionDouble(windY, -1000.0, 1000.0);
            OptionDouble optWindZ = new OptionDouble(windZ, -1000.0, 1000.0);
            OptionToggle optOutput = new OptionToggle(outputPolylines, "MeshStrands", "Polylines");

            // Registers every hair option on the given getter. The options are passed by ref, so
            // the prompt updates the option objects and ReadHairOptions must be called afterwards
            // to copy their values into the locals; each new getter needs this call again.
            void AddHairOptions(GetBaseClass g)
            {
                g.AddOptionDouble("Density", ref optDensity, "Hairs per unit area");
                g.AddOptionDouble("Length", ref optLength, "Base hair length");
                g.AddOptionDouble("LengthVar", ref optLengthVar, "Length variation 0-1");
                g.AddOptionDouble("Curl", ref optCurl, "Curl and waviness");
                g.AddOptionInteger("Segments", ref optSegments, "Segments per strand");
                g.AddOptionDouble("Gravity", ref optGravity, "Gravity droop strength");
                g.AddOptionInteger("Seed", ref optSeed, "Random seed");
                g.AddOptionDouble("Width", ref optWidth, "Ribbon width");
                g.AddOptionColor("RootColor", ref optRootColor, "Color at hair root");
                g.AddOptionColor("TipColor", ref optTipColor, "Color at hair tip");
                g.AddOptionInteger("RibbonMode", ref optRibbonMode, "Ribbon orientation: 0=WorldZ 1=Camera 2=Surface");
                g.AddOptionDouble("WindX", ref optWindX, "Wind X");
                g.AddOptionDouble("WindY", ref optWindY, "Wind Y");
                g.AddOptionDouble("WindZ", ref optWindZ, "Wind Z");
                g.AddOptionToggle("Output", ref optOutput);
            }

            // Copies the option values into the captured locals that GenerateHair, OptionStateKey
            // and the save step read.
            void ReadHairOptions()
            {
                density = optDensity.CurrentValue;
                length = optLength.CurrentValue;
                lengthVar = optLengthVar.CurrentValue;
                curl = optCurl.CurrentValue;
                segments = optSegments.CurrentValue;
                gravity = optGravity.CurrentValue;
                seed = optSeed.CurrentValue;
                width = optWidth.CurrentValue;
                rootColor = optRootColor.CurrentValue;
                tipColor = optTipColor.CurrentValue;
                ribbonMode = optRibbonMode.CurrentValue;
                windX = optWindX.CurrentValue;
                windY = optWindY.CurrentValue;
                windZ = optWindZ.CurrentValue;
                outputPolylines = optOutput.CurrentValue;
            }

            // Joins every value that changes strand geometry or color into one string, so
            // comparing two keys tells whether a regeneration is needed. outputPolylines is left
            // out so switching the output mode only changes what the conduit draws.
            string OptionStateKey()
            {
                return string.Join("|", density, length, lengthVar, curl, segments, gravity, seed, width,
                    ribbonMode, windX, windY, windZ, rootColor.ToArgb(), tipColor.ToArgb());
            }

            // ---- Select source mesh ----
            GetObject gs = new GetObject();
            gs.SetCommandPrompt("Select a mesh, surface, polysurface, or SubD to grow hair on");
            // Accepts meshes, surfaces, polysurfaces and SubDs; each kind is turned into a mesh
            // below.
            gs.GeometryFilter = ObjectType.Mesh | ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.SubD;
            gs.EnableHighlight(false);
            AddHairOptions(gs);

            GetResult selRes;
            // Choosing an option during selection copies its new value and shows the prompt again;
            // any other result ends the loop.
            while (true)
            {
                selRes = gs.Get();
                if (selRes == GetResult.Option) { ReadHairOptions(); continue; }
                break;
            }
            if (selRes != GetResult.Object)
            {
                RhinoApp.WriteLine("Selection cancelled.");
                return Result.Cancel;
            }
            // Picks up any option value still pending when the object was chosen.
            ReadHairOptions();
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            RhinoObject obj = gs.Object(0).Object();
            Mesh srcMesh = null;

            // A mesh object is duplicated so the normal computation below changes only the copy.
            if (obj is MeshObject mo)
            {
                srcMesh = mo.MeshGeometry.DuplicateMesh();
            }
            else if (obj is SubDObject so)
            {
                if (so.Geometry is SubD sd)
                {
                    // Converts the SubD at display density 2; a null result falls through to the
                    // failure check below.
                    srcMesh = Mesh.CreateFromSubD(sd, 2);
                    RhinoApp.WriteLine($"Converted SubD to mesh ({srcMesh?.Faces.Count} faces).");
                }
            }
            else
            {
                // Surfaces and polysurfaces use their existing render meshes, merged into one
                // mesh; if none exist yet the array is empty and the command fails.
                var meshes = obj.GetMeshes(MeshType.Render);
                if (meshes != null && meshes.Length > 0)
                {
                    srcMesh = new Mesh();
                    foreach (var m in meshes) srcMesh.Append(m);
                    srcMesh.Compact();
                    RhinoApp.WriteLine($"Using render mesh ({srcMesh.Faces.Count} faces).");
                }
            }

            if (srcMesh == null)
            {
                RhinoApp.WriteLine("Could not get or compute a mesh.");
                return Result.Failure;
            }

            // Vertex normals are interpolated inside each face to give every strand its growth
            // direction.
            srcMesh.FaceNormals.ComputeFaceNormals();
            srcMesh.Normals.ComputeNormals();

            // ---- Build area-weighted CDF for C# sampling ----
            int faceCount = srcMesh.Faces.Count;
            double totalArea = 0.0;
            double[] faceAreas = new double[faceCount];
            // A quad's area is the sum of triangles ABC and ACD, split along diagonal A–C;
            // sampling later uses the same split so the two halves are chosen by their real areas.
            for (int i = 0; i < faceCount; i++)
            {
                MeshFace face = srcMesh.Faces[i];

                Point3d a = srcMesh.Vertices[face.A];
                Point3d b = srcMesh.Vertices[face.B];
                Point3d c = srcMesh.Vertices[face.C];
                double area = TriArea(a, b, c);
                if (face.IsQuad)
                    area += TriArea(a, c, srcMesh.Vertices[face.D]);
                faceAreas[i] = area;
                totalArea += area;
            }

            // A zero total would also divide by zero when the cumulative fractions are built.
            if (totalArea <= 0) { RhinoApp.WriteLine("Mesh has no surface area."); return Result.Failure; }

            // Build pruned CDF (only faces with area > 0)
            List<int> cdfFacesList = new List<int>();
            List<double> cdfValsList = new List<double>();
            // Cumulative area fractions rise toward 1; faces with areas 1, 0, 3 give faces [0, 2]
            // with values [0.25, 1.0], so the zero-area face can never be picked.
            double cumProb = 0.0;
            for (int i = 0; i < faceCount; i++)
            {
                if (faceAreas[i] <= 0) continue;  // zero-area faces impossible to sample
                cumProb += faceAreas[i] / totalArea;
                cdfFacesList.Add(i);
                cdfValsList.Add(cumProb);
            }

            // Rounding can leave the last value slightly under 1, which the clamp in the strand
            // loop covers.
            double[] cdfValsArr = cdfValsList.ToArray();
            int[] cdfFacesArr = cdfFacesList.ToArray();

            // Snapshot mesh data for thread-safe read access
            Point3d[] verts = new Point3d[srcMesh.Vertices.Count];
            for (int i = 0; i < verts.Length; i++) verts[i] = srcMesh.Vertices[i];

            // ComputeNormals above gives one normal per vertex, so face vertex indices index this
            // array as well.
            Vector3d[] norms = new Vector3d[srcMesh.Normals.Count];
            for (int i = 0; i < norms.Length; i++) norms[i] = srcMesh.Normals[i];

            int[] fA = new int[faceCount], fB = new int[faceCount], fC = new int[faceCount];
            int[] fD = new int[faceCount];
            // For a triangle D repeats C, so fD is read only when fIsQuad is true.
            bool[] fIsQuad = new bool[faceCount];
            for (int i = 0; i < faceCount; i++)
            {
                var f = srcMesh.Faces[i];
                fA[i] = f.A; fB[i] = f.B; fC[i] = f.C; fD[i] = f.D;
                fIsQuad[i] = f.IsQuad;
            }

            // =================================================================
            // Interactive loop: generate the strands and ribbon meshes, show
            // them through a DisplayConduit, and regenerate whenever an option
            // that affects the geometry changes.
            // =================================================================

            var hairConduit = new HairPreviewConduit();
            // Hold the latest completed generation; they are committed to the document after
            // Enter.
            Mesh hairPreview = null;
            List<Polyline> hairSpines = null;

            // ---------------------------------------------------------
            // GenerateHair — generates all strands and ribbon meshes.
            // Returns the combined mesh, the spines, and whether Esc cancelled.
            // ---------------------------------------------------------
            (Mesh mesh, List<Polyline> spines, bool cancelled) GenerateHair()
            {
                // Local copies fix the inputs for the whole parallel run. seg is at least 2 so
                // every spine has at least three points and every ribbon gets at least one quad
                // and one tip triangle.
                double dens = Math.Max(density, 0.001);
                double len = Math.Max(length, 0.001);
                double lenVar = WrMath.Clamp(lengthVar, 0.0, 1.0);
                double curl_ = Math.Max(curl, 0.0);
                int seg = Math.Max(segments, 2);
                double grav = Math.Max(gravity, 0.0);
                double wid = Math.Max(width, 0.001);
                int ribbon = ribbonMode;
                int seedVal = seed;
                Color root = rootColor, tip = tipColor;
                Vector3d wind = new Vector3d(windX, windY, windZ);

                Vector3d cameraDir = Vector3d.ZAxis;
                // The camera direction is read once per generation, so Camera-mode ribbons face
                // the view as it was then, not as it changes while orbiting.
                if (ribbon == 1)
                {
                    var vp = RhinoDoc.ActiveDoc.Views.ActiveView?.ActiveViewport;
                    if (vp != null) cameraDir = vp.CameraDirection;
                    cameraDir.Unitize();
                }

                // Expected count is density times area, truncated; 0.016 hairs per square unit on
                // 10000 square units gives 160 strands, and at least one strand is grown even when
                // the product is below 1.
                int hairCount = Math.Max(1, (int)(dens * totalArea));

                // --- Esc cancellation ---
                bool escPressed = false;
                // The handler only sets a flag, which is checked between batches; it is removed at
                // the end of the method before either return.
                EventHandler escHandler = (s, e) => escPressed = true;
                RhinoApp.EscapeKeyPressed += escHandler;

                RhinoApp.WriteLine($"Growing {hairCount} strands on {Environment.ProcessorCount} cores... (Esc to cancel)");

                // --- Pre-allocated buffers (write by index, no lock) ---
                Mesh[] ribbons = new Mesh[hairCount];
                Polyline[] spineArr = new Polyline[hairCount];
                // An int so Volatile.Read and Volatile.Write can be used on it.
                int cancelFlag = 0;   // 0=no, 1=yes (int for Volatile)
                int generated = 0;

                // --- Batch loop with Esc polling ---
                int batchSize = Math.Max(1000, hairCount / (Environment.ProcessorCount * 4));
                for (int bStart = 0; bStart < hairCount; bStart += batchSize)
                {
                    // Processes pending messages so the Esc key event can fire on this thread
                    // between batches.
                    RhinoApp.Wait();  // pump Esc

                    if (escPressed)
                    {
                        Volatile.Write(ref cancelFlag, 1);
                        RhinoApp.WriteLine($"Cancelled at {bStart} strands.");
                        break;
                    }

                    int bEnd = Math.Min(bStart + batchSize, hairCount);

                    // Parallel.For returns only after the whole batch has finished.
                    Parallel.For(bStart, bEnd, h =>
                {
                    if (Volatile.Read(ref cancelFlag) != 0) return;

                    // Per-strand Random instances (deterministic)
                    Random placeRng = new Random(seedVal * 73856093 + h * 19349663 + 1);
                    Random shapeRng = new Random(seedVal * 73856093 + h * 83492791);

                    // Pick face via CDF binary search
                    double u = placeRng.NextDouble();
                    // BinarySearch returns the index on an exact match, otherwise the complement
                    // of the next larger entry: with values [0.25, 1.0], u = 0.4 gives ~1, so
                    // entry 1 (face 2); u = 0.25 gives entry 0 (face 0).
                    int cdfIdx = Array.BinarySearch(cdfValsArr, u);
                    if (cdfIdx < 0) cdfIdx = ~cdfIdx;
                    // The clamp handles a u above the last cumulative value.
                    int tri = cdfFacesArr[WrMath.Clamp(cdfIdx, 0, cdfFacesArr.Length - 1)];
                    Point3d pa = verts[fA[tri]], pb = verts[fB[tri]], pc = verts[fC[tri]];
                    Vector3d na = norms[fA[tri]], nb = norms[fB[tri]], nc = norms[fC[tri]];

                    Point3d start;
                    Vector3d normal;

                    // Random point + interpolated normal on mesh face; a quad's ACD half is taken in
                    // proportion to its share of the quad's area.
                    if (fIsQuad[tri] && placeRng.NextDouble() > TriArea(pa, pb, pc) / faceAreas[tri])
                    {
                        // The ACD half uses the same A–C diagonal as the area sum. placeRng draws
                        // in a fixed order, face pick, then quad half for quads only, then two
                        // barycentric values, so changing that order changes every strand for a
                        // seed.
                        var acd = SampleTriangle(pa, pc, verts[fD[tri]],
                                              na, nc, norms[fD[tri]], placeRng);
                        start = acd.Item1;
                        normal = acd.Item2;
                    }
                    else
                    {
                        var abc = SampleTriangle(pa, pb, pc, na, nb, nc, placeRng);
                        start = abc.Item1;
                        normal = abc.Item2;
                    }

                    // Interpolated vertex normals can cancel to zero on sharp folds; such a strand
                    // is skipped and leaves null slots.
                    if (!normal.Unitize()) return;

                    // Total length varies by up to ±lenVar around len, floored at 0.001, then
                    // split into equal segments: len 10, lenVar 0.2 and a draw of 0.75 give 10 *
                    // 1.1 = 11, and 11 / 8 segments = 1.375.
                    double segLen = Math.Max(len * (1.0 + lenVar * (shapeRng.NextDouble() * 2 - 1)), 1e-3) / seg;
                    // A random phase keeps neighboring strands from waving in step.
                    double phase = shapeRng.NextDouble() * Math.PI * 2;
                    // The curl axis is perpendicular to the normal; crossing with X instead of Z
                    // when the normal is near vertical avoids a near-zero cross product.
                    Vector3d curlAxis = Vector3d.CrossProduct(normal,
                        Math.Abs(normal.Z) < 0.99 ? Vector3d.ZAxis : Vector3d.XAxis);
                    curlAxis.Unitize();

                    // --- Build hair spine polyline ---
                    List<Point3d> spList = new List<Point3d>(seg + 1);
                    List<Vector3d> dirList = new List<Vector3d>(seg + 1);
                    spList.Add(start);
                    dirList.Add(normal);

                    // Each segment direction adds one full sine period of curl over the strand, a
                    // downward pull growing with t², and wind growing with t² to the normal, then
                    // is unitized so every segment keeps length segLen. With a horizontal normal
                    // (1,0,0) and gravity 1, the tip segment is (1,0,-1) unitized, 45° down.
                    for (int j = 1; j <= seg; j++)
                    {
                        double t = (double)j / seg;
                        Vector3d d = normal
                                   + curlAxis * (curl_ * Math.Sin(t * Math.PI * 2 + phase))
                                   + Vector3d.ZAxis * (-grav * t * t)
                                   + wind * (t * t);
                        // A sum that cancels to zero falls back to the root normal.
                        if (!d.Unitize()) d = normal;
                        spList.Add(spList[spList.Count - 1] + d * segLen);
                        dirList.Add(d);
                    }

                    spineArr[h] = new Polyline(spList);

                    // --- Ribbon mesh ---
                    var m = new Mesh();
                    // maxV equals seg, the index of the tip point.
                    int maxV = spList.Count - 1;
                    for (int v = 0; v < spList.Count; v++)
                    {
                        // Forward difference at the root, backward at the tip and central
                        // difference in between.
                        Vector3d tangent;
                        if (v == 0)
                            tangent = spList[1] - spList[0];
                        else if (v == maxV)
                            tangent = spList[v] - spList[v - 1];
                        else
                            tangent = spList[v + 1] - spList[v - 1];
                        tangent.Unitize();

                        Vector3d binorm;
                        // Ribbon width runs across the tangent: crossed with world Z for mode 0,
                        // the camera direction for mode 1 and the root normal for mode 2; any
                        // other value behaves like mode 0.
                        switch (ribbon)
                        {
                            case 1: binorm = Vector3d.CrossProduct(tangent, cameraDir); break;
                            case 2: binorm = Vector3d.CrossProduct(tangent, dirList[0]); break;
                            default: binorm = Vector3d.CrossProduct(tangent, Vector3d.ZAxis); break;
                        }
                        // When the tangent is parallel to the chosen axis the cross product is
                        // zero, so world X is used instead.
                        if (binorm.IsZero || !binorm.Unitize())
                            binorm = Vector3d.CrossProduct(tangent, Vector3d.XAxis);
                        binorm.Unitize();

                        // Half-width tapers linearly from wid/2 at the root to 0 at the tip while
                        // the color moves from root to tip: with seg 8 and v = 2, frac is 0.75, hw
                        // is 0.375 * wid and the color is 25% toward the tip.
                        double frac = 1.0 - (double)v / maxV;
                        double hw = wid * 0.5 * frac;
                        Color col = LerpColor(root, tip, (double)v / maxV);

                        // Each non-tip spine point adds a left and right vertex at indices 2v and
                        // 2v+1; the tip adds one vertex at 2 * maxV. Colors are added in the same
                        // order so each color matches its vertex.
                        if (v < maxV)
                        {
                            m.Vertices.Add(spList[v] - binorm * hw);
                            m.Vertices.Add(spList[v] + binorm * hw);
                            m.VertexColors.Add(col);
                            m.VertexColors.Add(col);
                        }
                        else
                        {
                            m.Vertices.Add(spList[v]);
                            m.VertexColors.Add(col);
                        }
                    }

                    // Quad f joins pair f to pair f+1, going around as 2f, 2f+1, 2f+3, 2f+2, and a
                    // final triangle meets the single tip vertex: with seg 8 there are 7 quads and
                    // triangle (14, 15, 16) over 17 vertices.
                    for (int f = 0; f < maxV - 1; f++)
                    {
                        int b2 = f * 2;
                        m.Faces.AddFace(b2, b2 + 1, b2 + 3, b2 + 2);
                    }
                    int last = (maxV - 1) * 2, tv = last + 2;
                    m.Faces.AddFace(last, last + 1, tv);

                    m.Normals.ComputeNormals();
                    m.Compact();

                    // Safe: unique index per strand, lock-free
                    ribbons[h] = m;
                    // The count only sizes the result lists below.
                    Interlocked.Increment(ref generated);
                });  // end Parallel.For
                }  // end batch loop

                RhinoApp.EscapeKeyPressed -= escHandler;

                // If cancelled, discard everything and return early
                if (Volatile.Read(ref cancelFlag) != 0)
                    return (null, null, true);

                // --- Combine all strands into one composite preview mesh ---
                var combinedMesh = new Mesh();
                var validRibbons = new List<Mesh>(generated);
                var validSpines = new List<Polyline>(generated);
                // Spine and ribbon slots are filled or skipped together, and strand order is kept.
                for (int ci = 0; ci < hairCount; ci++)
                {
                    if (ribbons[ci] != null) validRibbons.Add(ribbons[ci]);
                    if (spineArr[ci] != null) validSpines.Add(spineArr[ci]);
                }
                // Merges all ribbons into the single mesh that is previewed and later committed.
                combinedMesh.Append(validRibbons);
                combinedMesh.Normals.ComputeNormals();
                combinedMesh.FaceNormals.ComputeFaceNormals();

                return (combinedMesh, validSpines, false);
            }

            // The finally block disables the conduit on every exit from the preview and option
            // loop, including the early Cancel returns.
            try
            {
            // Generate the initial preview
            var initial = GenerateHair();
            // Esc during the first generation ends the command with nothing added and no settings
            // saved.
            if (initial.cancelled)
            {
                RhinoApp.WriteLine("Cancelled.");
                return Result.Cancel;
            }
            hairPreview = initial.mesh;
            hairSpines = initial.spines;
            // Data is set on the conduit before enabling it so the first redraw has something to
            // draw.
            hairConduit.PreviewMesh = hairPreview;
            hairConduit.Spines = hairSpines;
            hairConduit.OutputPolylines = outputPolylines;
            hairConduit.SpineColor = tipColor;
            hairConduit.Enabled = true;
            doc.Views.Redraw();

            // =================================================================
            // Interactive option loop: loop until accept/cancel, reading
            // options via Get() on each pass.
            // =================================================================
            while (true)
            {
                // A new getter is built on each pass and the options added again; AcceptNothing
                // lets Enter return Nothing.
                GetOption g = new GetOption();
                g.SetCommandPrompt("Adjust hair options; press Enter to accept");
                g.AcceptNothing(true);
                AddHairOptions(g);

                GetResult res = g.Get();

                if (res == GetResult.Nothing)
                {
                    // Enter pressed — accept and break out of the loop.
                    break;
                }

                // Esc or any other result ends the command without adding geometry or saving
                // settings.
                if (res != GetResult.Option)
                {
                    RhinoApp.WriteLine("Cancelled.");
                    return Result.Cancel;
                }

                // An option changed: read the new values and regenerate if
                // anything that affects preview geometry changed.
                string beforeKey = OptionStateKey();
                ReadHairOptions();

                if (OptionStateKey() != beforeKey)
                {
                    var regen = GenerateHair();
                    if (regen.cancelled)
                    {
                        RhinoApp.WriteLine("Cancelled.");
                        return Result.Cancel;
                    }
                    hairPreview = regen.mesh;
                    hairSpines = regen.spines;
                    hairConduit.PreviewMesh = hairPreview;
                    hairConduit.Spines = hairSpines;
                }

                // Output toggle can flip without regenerating geometry.
                hairConduit.OutputPolylines = outputPolylines;
                hairConduit.SpineColor = tipColor;

                doc.Views.Redraw();
            }
            }
            finally
            {
                // Accept/cancel: hide the conduit before adding the real objects.
                hairConduit.Enabled = false;
                // Redraw removes the preview from the viewports.
                doc.Views.Redraw();
            }

            // ---- Save preferences ----
            strings.SetString("FurHair", "Density", density.ToString());
            strings.SetString("FurHair", "Length", length.ToString());
            strings.SetString("FurHair", "LengthVar", lengthVar.ToString());
            strings.SetString("FurHair", "Curl", curl.ToString());
            strings.SetString("FurHair", "Segments", segments.ToString());
            strings.SetString("FurHair", "Gravity", gravity.ToString());
            strings.SetString("FurHair", "Seed", seed.ToString());
            strings.SetString("FurHair", "Width", width.ToString());
            strings.SetString("FurHair", "RootColor", $"{rootColor.R},{rootColor.G},{rootColor.B}");
            strings.SetString("FurHair", "TipColor", $"{tipColor.R},{tipColor.G},{tipColor.B}");
            strings.SetString("FurHair", "RibbonMode", ribbonMode.ToString());
            strings.SetString("FurHair", "WindX", windX.ToString());
            strings.SetString("FurHair", "WindY", windY.ToString());
            strings.SetString("FurHair", "WindZ", windZ.ToString());
            strings.SetString("FurHair", "Output", outputPolylines ? "Polylines" : "MeshStrands");

            // =================================================================
            // Final output — add the accepted strands to the document.
            // =================================================================

            if (outputPolylines)
            {
                if (hairSpines == null || hairSpines.Count == 0)
                {
                    RhinoApp.WriteLine("Error: no strand polylines generated.");
                    return Result.Failure;
                }

                // Ensure the FurHair layer exists
                string layerName = "FurHair";
                // Passing -1 as the not-found value lets a missing layer be detected and created
                // as a top-level layer.
                int layerIdx = doc.Layers.FindByFullPath(layerName, -1);
                if (layerIdx < 0)
                {
                    layerIdx = doc.Layers.Add(new Layer { Name = layerName });
                }

                var attrs = new ObjectAttributes { LayerIndex = layerIdx };

                var added = new List<Guid>(hairSpines.Count);
                foreach (var spine in hairSpines)
                {
                    // Spines with fewer than two points are skipped, and an empty Guid marks a
                    // failed add.
                    if (spine != null && spine.Count >= 2)
                    {
                        Guid id = doc.Objects.AddPolyline(spine, attrs);
                        if (id != Guid.Empty) added.Add(id);
                    }
                }

                if (added.Count == 0)
                {
                    RhinoApp.WriteLine("Error: no polylines added.");
                    return Result.Failure;
                }

                // Create a group containing all strand polylines
                int gi = doc.Groups.Add(added);

                doc.Views.Redraw();
                RhinoApp.WriteLine(
                    $"Done! {added.Count} strand polylines added as group #{gi} on layer '{layerName}'.");
                return Result.Success;
            }

            // ---- Mesh output ----
            if (hairPreview == null)
            {
                RhinoApp.WriteLine("Error: no preview mesh to commit.");
                return Result.Failure;
            }

            // The validity log is printed only for an invalid mesh; the mesh is still committed as
            // long as it has faces.
            hairPreview.IsValidWithLog(out string logMsg);
            RhinoApp.WriteLine($"Combined mesh: {hairPreview.Vertices.Count} verts, {hairPreview.Faces.Count} faces, {hairPreview.VertexColors.Count} colors, IsValid={hairPreview.IsValid}");
            if (!hairPreview.IsValid) RhinoApp.WriteLine("Validity: " + logMsg);
            if (hairPreview.Faces.Count == 0)
            {
                RhinoApp.WriteLine("Error: no faces generated.");
                return Result.Failure;
            }

            // Vertex-color material
            string matName = "FurHair_VertexColor";
            // Render content type id for the vertex-color material; NewContentFromTypeId returns
            // null when that type is not available, which leads to the basic material below.
            Guid vertexColorTypeId = new Guid("8CBED696-CAE0-4C62-8714-F11286134CFF");
            RenderMaterial vcMat = null;
            // An existing material with this name is reused, so repeated runs add at most one.
            foreach (var mat in doc.RenderMaterials)
                if (mat.Name == matName) { vcMat = mat; break; }
            if (vcMat == null)
            {
                vcMat = RenderContentType.NewContentFromTypeId(vertexColorTypeId, doc) as RenderMaterial;
                if (vcMat != null)
                {
                    vcMat.Name = matName;
                    doc.RenderMaterials.Add(vcMat);
                }
                else
                {
                    RhinoApp.WriteLine("Warning: Cycles VertexColor unavailable — using basic material.");
                    Material basic = new Material { Name = matName };
                    // Diffuse color halfway between root and tip: (40,25,10) and (210,180,130)
                    // give (125,102,70).
                    basic.DiffuseColor = LerpColor(rootColor, tipColor, 0.5);
                    vcMat = RenderMaterial.CreateBasicMaterial(basic, doc);
                    doc.RenderMaterials.Add(vcMat);
                }
            }

            // Add to FurHair layer
            string baseLayer = "FurHair";
            // Same find-or-create layer step as in the polyline branch.
            int li = doc.Layers.FindByFullPath(baseLayer, -1);
            if (li < 0)
            {
                li = doc.Layers.Add(new Layer { Name = baseLayer });
            }

            // Store metadata for roundtrip editing
            var attr = new ObjectAttributes { LayerIndex = li };
            // The marker user string is set on the attributes before the mesh is added so the new
            // object carries it from the start.
            attr.SetUserString(FurShadedConduit.FurMarker, "1");

            // Commit the preview mesh as the final output
            Guid guid = doc.Objects.AddMesh(hairPreview, attr);
            if (guid == Guid.Empty)
            {
                RhinoApp.WriteLine("Error: AddMesh failed.");
                return Result.Failure;
            }

            // The material and fur metadata are applied on the added object's attributes and
            // stored by CommitChanges.
            RhinoObject ro = doc.Objects.FindId(guid);
            if (ro != null)
            {
                // Assign vertex-color material
                if (vcMat != null)
                {
                    // Takes the material from the object rather than its layer, so the assigned
                    // render material is used.
                    ro.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    ro.Attributes.RenderMaterial = vcMat;
                }

                // Write fur user strings for roundtrip editing
                FurSettings meta = new FurSettings
                {
                    Length = length,
                    LengthVar = lengthVar,
                    Curl = curl,
                    Gravity = gravity,
                    Width = width,
                    Density = density,
                    Segments = segments,
                    RibbonMode = ribbonMode,
                    VertsPerStrand = segments + 1,
                    RootArgb = rootColor.ToArgb(),
                    TipArgb = tipColor.ToArgb(),
                    WindX = windX, WindY = windY, WindZ = windZ,
                    VertCount = hairPreview.Vertices.Count
                };
                // Records the generation parameters and the combined vertex count on the object's
                // attributes.
                meta.Write(ro.Attributes);
                ro.CommitChanges();
            }

            doc.Views.Redraw();
            // Reports "none" when no material could be created.
            RhinoApp.WriteLine($"Done! {hairPreview.Faces.Count} faces on layer '{baseLayer}', material '{vcMat?.TypeName ?? "none"}'. ID={guid}");

            return Result.Success;
        }

        // -------------------------------------------------------
        // Uniform random point + interpolated normal on a triangle
        // -------------------------------------------------------
        internal static (Point3d pt, Vector3d norm) SampleTriangle(
            Point3d pa, Point3d pb, Point3d pc,
            Vector3d na, Vector3d nb, Vector3d nc, Random r)
        {
            // Two uniform draws whose sum exceeds 1 are reflected back into the triangle, which
            // keeps points uniform over its area: u = 0.7, v = 0.6 become 0.3 and 0.4 with w =
            // 0.3. The normal is blended with the same weights and not unitized here; the caller
            // does that.
            double u = r.NextDouble(), v = r.NextDouble();
            if (u + v > 1.0) { u = 1.0 - u; v = 1.0 - v; }
            double w = 1.0 - u - v;
            return (new Point3d(u * pa.X + v * pb.X + w * pc.X,
                                u * pa.Y + v * pb.Y + w * pc.Y,
                                u * pa.Z + v * pb.Z + w * pc.Z),
                    new Vector3d(u * na.X + v * nb.X + w * nc.X,
                                 u * na.Y + v * nb.Y + w * nc.Y,
                                 u * na.Z + v * nb.Z + w * nc.Z));
        }

        // Color interpolation
        internal static Color LerpColor(Color a, Color b, double t)
        {
            // t is clamped to 0–1, channels are truncated by the int cast, and the result is
            // always opaque.
            t = WrMath.Clamp(t, 0.0, 1.0);
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                  (int)(a.G + (b.G - a.G) * t),
                                  (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// DisplayConduit that draws the interactive hair preview while the
        /// options are being adjusted: the ribbon mesh in false colors, or the
        /// strand polylines in the spine color.
        /// </summary>
        private sealed class HairPreviewConduit : DisplayConduit
        {
            /// <summary>
            /// Set by the command between redraws; the conduit only reads them.
            /// </summary>
            public Mesh PreviewMesh;
            public List<Polyline> Spines;
            public bool OutputPolylines;
            public Color SpineColor = Color.FromArgb(210, 180, 130);

            /// <summary>
            /// Adds the preview mesh to the view bounds so it is not clipped by the viewport.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                if (PreviewMesh != null && PreviewMesh.Vertices.Count > 0)
                    e.IncludeBoundingBox(PreviewMesh.GetBoundingBox(false));
            }

            /// <summary>
            /// Draws after document objects, showing polylines in the spine color or the ribbon
            /// mesh shaded by its vertex colors, depending on OutputPolylines.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (OutputPolylines)
                {
                    if (Spines != null)
                    {
                        foreach (var p in Spines)
                        {
                            if (p != null && p.Count > 1)
                                e.Display.DrawPolyline(p, SpineColor);
                        }
                    }
                }
                else if (PreviewMesh != null && PreviewMesh.Faces.Count > 0)
                {
                    e.Display.DrawMeshFalseColors(PreviewMesh);
                }
            }
        }
    }
}
