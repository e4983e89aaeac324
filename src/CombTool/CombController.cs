/*
 * Runs an interactive brush that bends fur strands grown on a base mesh. Process is called for
 * each mouse event. When a stroke starts it saves an undo snapshot, builds a screen-space grid and
 * swaps the document objects for light preview meshes. On each move it picks a brush center from
 * the hair, the held hair depth, the base surface or the nearest strand root, smooths that center
 * and queues a BrushJob. One background thread consumes the bounded queue through ProcessJob,
 * which moves strand tips in parallel and records which objects changed. On release FinishStroke
 * waits for the queue to empty, shows the objects again and replaces the changed ones inside one
 * undo record. The grid, preview meshes and dirty set are shared between the UI thread and the
 * worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;

namespace WoollyRhino.CombTool
{
    /// <summary>
    /// Holds one combing session. The constructor starts a background thread that waits on the job
    /// queue until StopWorker completes it, so StopWorker must be called before the controller is
    /// dropped.
    /// </summary>
    internal sealed class CombController
    {
        // ------------------------------------------------------------ options

        public readonly OptionDouble OptRadius;
        public readonly OptionDouble OptStiffness;
        public readonly OptionDouble OptStrength;

        /// <summary>
        /// Multiplies the brush's pixel radius when querying the screen grid. This widens the
        /// search so strands whose grid entry lies outside the brush circle can still be tested
        /// against their ring samples. For example, a radius of 1 world unit at 0.1 world units per
        /// pixel is 10 px, padded to a 25 px query.
        /// </summary>
        private const double BroadphasePad = 2.5;
        /// <summary>
        /// Used as two separate thresholds in ProcessJob: a root normal whose dot with the view
        /// direction is above this is skipped as facing away, and a brush weight below this is
        /// treated as no contact.
        /// </summary>
        private const double OcclusionEps = 0.0001;

        /// <summary>
        /// These read the live option values. Each job copies the radius and stiffness when it is
        /// queued, so a change during a stroke affects only later jobs.
        /// </summary>
        private double RadiusWorld => OptRadius.CurrentValue;
        private double Stiffness   => OptStiffness.CurrentValue;
        private double StrengthMult=> OptStrength.CurrentValue;

        private BrushEffect _effect;
        private StrengthMode _strength;

        public BrushEffect CurrentEffect => _effect;
        public StrengthMode CurrentStrength => _strength;

        // ------------------------------------------------------------ state

        private readonly RhinoDoc _doc;
        /// <summary>
        /// The list order fixes each object's GlobalBase offset. The index mi into this list is the
        /// key used by _dirtyObjects, _hiddenObjects and _previewMeshes.
        /// </summary>
        private readonly List<MeshObject> _objects;
        /// <summary>
        /// The skin surface used for ray picking and for surface normals at strand roots.
        /// </summary>
        private readonly Mesh _baseMesh;
        /// <summary>
        /// Unit face normals cached once in the constructor. A face whose normal cannot be unitized
        /// gets +Z instead.
        /// </summary>
        private readonly Vector3d[] _baseFaceNormals;
        private readonly BrushConduit _conduit;

        /// <summary>
        /// One frame is pushed when each stroke starts. FinishStroke pops it again when the stroke
        /// changed nothing; PerformUndo pops it to restore.
        /// </summary>
        private readonly Stack<UndoFrame> _undoStack = new Stack<UndoFrame>();
        /// <summary>
        /// The previous brush point and its timestamp. Process derives the stroke direction and the
        /// screen speed from the difference to the current event.
        /// </summary>
        private Point3d _prevHit = Point3d.Unset;
        private long _prevTick;
        /// <summary>
        /// Last value of the combing flag, so Process can detect press and release edges.
        /// </summary>
        private bool _wasDragging;

        /// <summary>
        /// Running stroke direction. Each new unit step contributes 35% and the old direction keeps
        /// 65%.
        /// </summary>
        private Vector3d _smoothDir = Vector3d.Unset;
        private const double DirSmoothing = 0.35;

        /// <summary>
        /// Smoothed brush center. Each event moves it halfway toward the newly resolved center.
        /// </summary>
        private Point3d _smoothCenter = Point3d.Unset;
        private const double CenterSmoothing = 0.5;

        /// <summary>
        /// Set once the brush center has come from the hair. While set, losing the hair keeps the
        /// brush at the smoothed center's depth instead of dropping to the skin.
        /// </summary>
        private bool _lastOnHair;

        /// <summary>
        /// Center shown by the conduit, smoothed separately from the brush center.
        /// </summary>
        private Point3d _dispCenter = Point3d.Unset;

        /// <summary>
        /// Fallback depth source for the hover cursor when nothing has been hit yet.
        /// </summary>
        private readonly Point3d _baseCenter;

        /// <summary>
        /// Ground-plane state saved by PinGroundPlane; _gpPinned says whether RestoreGroundPlane
        /// has anything to undo.
        /// </summary>
        private bool _gpPinned;
        private bool _gpWasAuto;
        private double _gpSavedAlt;

        /// <summary>
        /// Indexed like _objects. It is created at stroke start and set to null at stroke end. The
        /// worker copies the reference once per job rather than reading this field repeatedly.
        /// </summary>
        private PreviewMesh[] _previewMeshes;

        /// <summary>
        /// Depth of the last base or hair hit. It starts at -1, and any value not above 1e-6 counts
        /// as none yet.
        /// </summary>
        private double _lastBaseDepth = -1.0;

        /// <summary>
        /// Screen-space index of strand roots and ring samples for one viewport and camera
        /// location. It is null between strokes and after undo; the worker reads its own copy of
        /// the reference.
        /// </summary>
        private ScreenGrid _grid;

        /// <summary>
        /// Filled by the worker under a lock on this set. It is read and cleared on the UI thread
        /// after DrainWorker.
        /// </summary>
        private readonly HashSet<int> _dirtyObjects = new HashSet<int>();
        /// <summary>
        /// Objects actually hidden for the current stroke, guarded by _hideLock because StopWorker
        /// may restore them at any time.
        /// </summary>
        private readonly HashSet<int> _hiddenObjects = new HashSet<int>();
        private readonly object _hideLock = new object();
        private readonly Thread _brushThread;
        /// <summary>
        /// Capacity 4. When the queue is full, Process drops the oldest queued job so the newest
        /// cursor movement is applied.
        /// </summary>
        private readonly BlockingCollection<BrushJob> _jobQueue = new BlockingCollection<BrushJob>(4);
        /// <summary>
        /// Checked by the worker before each job; once false, the worker exits at the next item it
        /// takes.
        /// </summary>
        private volatile bool _workerRunning = true;
        // Jobs queued or running; DrainWorker waits for it to reach zero.
        private int _pendingJobs;

        /// <summary>
        /// Redraws from Process are limited to one per 33 ms, about 30 per second.
        /// </summary>
        private long _lastRedrawTick;
        private const long RedrawIntervalMs = 33;

        /// <summary>
        /// Cache key for _grid: the grid is rebuilt when the viewport id or the camera location
        /// changes.
        /// </summary>
        private Guid _cachedVpId = Guid.Empty;
        private Point3d _cachedCamLoc = Point3d.Unset;

        /// <summary>
        /// Speed mapping for velocity strength: up to 40 px/s gives zero strength, and 1400 px/s or
        /// more gives full strength.
        /// </summary>
        private const double DeadPxSec = 40.0;
        private const double FullPxSec = 1400.0;

        /// <summary>
        /// Base fraction of the way a tip moves per job at strength 1; CombAlignRate halves it for
        /// comb effects.
        /// </summary>
        private const double PushStep = 0.4;
        /// <summary>
        /// Comb targets are tilted this many degrees out of the tangent plane, away from the skin.
        /// </summary>
        private const double CombLoftDeg = 12.0;
        private const double CombAlignRate = 0.5;

        // Above this many strands the preview is subsampled.
        private const int LargeGroomThreshold = 100000;
        private const int PreviewPercent = 20;
        /// <summary>
        /// Fixed in the constructor from the total strand count across all objects.
        /// </summary>
        private readonly bool _subsamplePreview;

        /// <summary>
        /// Caches base-mesh normals, lays out global strand indices and starts the worker. It calls
        /// ComputeFaceNormals on the mesh passed in, so it changes that mesh's normal data.
        /// </summary>
        public CombController(RhinoDoc doc,
                              List<MeshObject> objects,
                              Mesh baseMesh,
                              BrushConduit conduit,
                              OptionDouble optRadius,
                              OptionDouble optStiffness,
                              OptionDouble optStrength,
                              BrushEffect effect,
                              StrengthMode strength)
        {
            _doc = doc;
            _objects = objects;
            _baseMesh = baseMesh;
            _conduit = conduit;

            _effect = effect;
            _strength = strength;
            // The bounding-box center provides the hover fallback depth in Process.
            _baseCenter = _baseMesh.GetBoundingBox(true).Center;

            // Face normals are computed before they are read, so the cache never holds stale or
            // missing values.
            _baseMesh.FaceNormals.ComputeFaceNormals();
            _baseFaceNormals = new Vector3d[_baseMesh.Faces.Count];
            for (int fi = 0; fi < _baseFaceNormals.Length; fi++)
            {
                Vector3d n = _baseMesh.FaceNormals[fi];
                if (!n.Unitize()) n = Vector3d.ZAxis;
                _baseFaceNormals[fi] = n;
            }

            OptRadius = optRadius;
            OptStiffness = optStiffness;
            OptStrength = optStrength;

            // Assign global data bases in group order.
            int total = 0;
            // Each object's strands get a contiguous range of global indices. For example, objects
            // with 300 and 500 strands get bases 0 and 300 and a total of 800. GlobalBase + si
            // then indexes the grid's per-strand arrays.
            foreach (MeshObject obj in objects)
            {
                obj.GlobalBase = total;
                total += obj.Strands.Count;
            }

            _subsamplePreview = total > LargeGroomThreshold;
            if (_subsamplePreview)
                RhinoApp.WriteLine($"CombFurStrands: {total} strands — preview subsampled to ~{PreviewPercent}%.");

            // A background thread does not keep the process alive if StopWorker is never reached.
            _brushThread = new Thread(BrushWorker) { IsBackground = true, Name = "CombBrushWorker" };
            _brushThread.Start();
        }

        /// <summary>
        /// Stops the background brush worker thread.
        /// </summary>
        public void StopWorker()
        {
            // Hidden objects are shown first, so an interrupted stroke does not leave them
            // invisible. CompleteAdding then ends the worker's enumeration, and Join waits at most
            // 500 ms for it.
            RestoreHairObjects();
            _workerRunning = false;
            _jobQueue.CompleteAdding();
            _brushThread.Join(500);
        }

        /// <summary>
        /// Sets the brush effect from a dropdown selection index.
        /// </summary>
        public void SetEffectFromList(int listIndex)
        {
            // Indices outside 0 to 3 are ignored. The cast relies on the dropdown order matching
            // the enum's underlying values.
            if (listIndex >= 0 && listIndex <= 3)
            {
                _effect = (BrushEffect)listIndex;
                RhinoApp.WriteLine($"CombFurStrands: Brush effect = {_effect}.");
            }
        }

        /// <summary>
        /// Sets strength mode from a dropdown selection index.
        /// </summary>
        public void SetStrengthFromList(int listIndex)
        {
            // Indices other than 0 and 1 are ignored; the cast maps the index straight to the enum
            // value.
            if (listIndex >= 0 && listIndex <= 1)
            {
                _strength = (StrengthMode)listIndex;
                RhinoApp.WriteLine($"CombFurStrands: Strength = {_strength}.");
            }
        }

        /// <summary>
        /// The counter is raised before a job is added and lowered when the worker finishes it or
        /// when Process evicts it from the queue. Zero therefore means nothing is queued or
        /// running. The calling thread polls every 5 ms.
        /// </summary>
        private void DrainWorker()
        {
            // This waits until the queue is empty and the job the worker took last has finished.
            while (Volatile.Read(ref _pendingJobs) > 0)
                Thread.Sleep(5);
        }

        // Deterministic per-strand preview subsample.
        private bool InPreviewSample(int mi, int si)
        {
            // Without subsampling, every strand is drawn.
            if (!_subsamplePreview)
                return true;

            // Packs the object index into the high 32 bits and the strand index into the low 32
            // bits. The product wraps modulo 2^64 and the remainder mod 100 is compared with 20,
            // which keeps roughly a fifth of the strands. The same pair always gives the same
            // answer, so each stroke previews the same strands.
            ulong key = ((ulong)(uint)mi << 32) | (uint)si;
            return (key * 2654435761UL) % 100UL < PreviewPercent;
        }

        /// <summary>
        /// Hiding the hair objects changes the scene extents that an automatic ground-plane
        /// altitude follows. Freezing the altitude at its current value keeps the plane still
        /// during the stroke. Any exception leaves the plane unpinned.
        /// </summary>
        private void PinGroundPlane()
        {
            try
            {
                GroundPlane gp = _doc.GroundPlane;
                // Only an enabled plane with automatic altitude is pinned; otherwise
                // RestoreGroundPlane does nothing.
                if (gp is not null && gp.Enabled && gp.AutoAltitude)
                {
                    _gpWasAuto = true;
                    _gpSavedAlt = gp.Altitude;
                    gp.AutoAltitude = false;
                    gp.Altitude = _gpSavedAlt;
                    _gpPinned = true;
                }
            }
            catch
            {
            }
        }

        private void RestoreGroundPlane()
        {
            // The altitude stays at the saved value; only the automatic flag is turned back on.
            if (!_gpPinned)
                return;

            try
            {
                GroundPlane gp = _doc.GroundPlane;
                if (gp is not null)
                    gp.AutoAltitude = _gpWasAuto;
            }
            catch
            {
            }

            // Cleared even if restoring threw, so a second call does nothing.
            _gpPinned = false;
        }

        // Lines-only preview while brushing; mesh is rebuilt once at FinishStroke.
        private void HideHairObjects()
        {
            // The plane is pinned before any object disappears.
            PinGroundPlane();

            lock (_hideLock)
                _hiddenObjects.Clear();

            // A fresh preview set is built for each stroke from the strands' current state.
            _previewMeshes = new PreviewMesh[_objects.Count];
            for (int mi = 0; mi < _objects.Count; mi++)
            {
                MeshObject obj = _objects[mi];
                List<int> sample = new List<int>();
                for (int si = 0; si < obj.Strands.Count; si++)
                    if (InPreviewSample(mi, si))
                        sample.Add(si);

                _previewMeshes[mi] = obj.BuildPreview(sample);

                // Only objects that Hide reports as hidden are recorded, so RestoreHairObjects
                // shows only what this stroke hid.
                if (_doc.Objects.Hide(obj.ObjectId, false))
                    lock (_hideLock)
                        _hiddenObjects.Add(mi);
            }

            // From here on, the conduit draws the preview meshes in place of the hidden objects.
            _conduit.PreviewMeshes = _previewMeshes;
            _conduit.ShowPreview = true;
        }

        private void RestoreHairObjects()
        {
            int[] toShow;
            // The set is copied and cleared under the lock, and Show runs outside it. A later
            // call, such as StopWorker after FinishStroke, then finds the set empty and does
            // nothing.
            lock (_hideLock)
            {
                toShow = new int[_hiddenObjects.Count];
                _hiddenObjects.CopyTo(toShow);
                _hiddenObjects.Clear();
            }

            foreach (int mi in toShow)
                _doc.Objects.Show(_objects[mi].ObjectId, false);

            RestoreGroundPlane();
        }

        private void FinishStroke()
        {
            // Draining first ensures no job is still writing tip offsets or dirty flags while the
            // meshes are rebuilt.
            DrainWorker();
            RestoreHairObjects();

            // A stroke that changed nothing drops its undo snapshot and tears down the preview
            // without opening an undo record.
            if (_dirtyObjects.Count == 0)
            {
                // This removes the snapshot pushed by Process when the stroke began.
                _undoStack.Pop();
                _conduit.ShowPreview = false;
                _conduit.PreviewMeshes = null;
                _previewMeshes = null;
                _grid = null;
                _doc.Views.Redraw();
                return;
            }

            // All replacements share one undo record, so a single Rhino undo reverts the whole
            // stroke.
            uint recordSerial = _doc.BeginUndoRecord("Comb Fur Strands");

            // RebuildMesh builds the full mesh from the strands' live positions for each object
            // touched in the stroke.
            foreach (int mi in _dirtyObjects)
                _doc.Objects.Replace(_objects[mi].ObjectId, _objects[mi].RebuildMesh());

            _doc.EndUndoRecord(recordSerial);

            _dirtyObjects.Clear();
            _conduit.ShowPreview = false;
            _conduit.PreviewMeshes = null;
            _previewMeshes = null;
            // Clearing the grid forces EnsureGrid to rebuild it when the next stroke starts.
            _grid = null;
            _doc.Views.Redraw();
        }

        public void PerformUndo()
        {
            if (_undoStack.Count == 0)
            {
                RhinoApp.WriteLine("CombFurStrands: Nothing to undo.");
                return;
            }

            // Any queued job must finish before the snapshot overwrites strand state.
            DrainWorker();

            UndoFrame frame = _undoStack.Pop();
            // After restoring, every strand is rebuilt with the current stiffness, which may
            // differ from the stiffness used during the stroke.
            frame.RestoreTo(_objects);

            foreach (MeshObject obj in _objects)
                foreach (StrandData sd in obj.Strands)
                    sd.Rebuild(Stiffness);

            uint recordSerial = _doc.BeginUndoRecord("Comb Fur Undo");

            for (int mi = 0; mi < _objects.Count; mi++)
            {
                // Objects for which MarkAllTouchedDirty returns false are skipped and keep their
                // document mesh.
                if (!_objects[mi].MarkAllTouchedDirty())
                    continue;

                _doc.Objects.Replace(_objects[mi].ObjectId, _objects[mi].RebuildMesh());
            }

            _doc.EndUndoRecord(recordSerial);

            _dirtyObjects.Clear();
            // Clearing the grid makes the next stroke rebuild it.
            _grid = null;
            _doc.Views.Redraw();
            RhinoApp.WriteLine($"CombFurStrands: Undo — {_undoStack.Count} stroke(s) remaining.");
        }

        /// <summary>
        /// Moller-Trumbore against an explicit ray.
        /// </summary>
        private static List<(double T, int Face, Point3d Pt)> AllMeshRayHits(Mesh mesh, Point3d o, Vector3d d)
        {
            // Tests every face by brute force and returns all hits unsorted. A quad is split into
            // triangles ABC and ACD, and both halves report the same face index.
            List<(double T, int Face, Point3d Pt)> results = new List<(double T, int Face, Point3d Pt)>();
            MeshVertexList verts = mesh.Vertices;

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace f = mesh.Faces[i];
                Point3d a = verts[f.A];
                Point3d b = verts[f.B];
                Point3d c = verts[f.C];

                if (RayTri(o, d, a, b, c, out double t, out Point3d pt))
                    results.Add((t, i, pt));

                if (f.IsQuad &&
                    RayTri(o, d, a, c, verts[f.D], out double t2, out Point3d pt2))
                    results.Add((t2, i, pt2));
            }

            return results;
        }

        private static bool RayTri(Point3d o, Vector3d d,
                                   Point3d a, Point3d b, Point3d c,
                                   out double t, out Point3d pt)
        {
            // Möller–Trumbore ray–triangle test. A determinant near zero means the ray is parallel
            // to the triangle. u and v are barycentric coordinates that must stay inside the
            // triangle. Both windings are accepted. A hit at or behind the origin is rejected.
            // Because callers pass a unit direction, t is the distance along the ray.
            t = -1.0;
            pt = Point3d.Unset;

            Vector3d e1 = b - a;
            Vector3d e2 = c - a;
            Vector3d p = Vector3d.CrossProduct(d, e2);
            double det = e1 * p;
            if (det > -1e-12 && det < 1e-12)
                return false;

            double inv = 1.0 / det;
            Vector3d s = o - a;
            double u = (s * p) * inv;
            if (u < 0.0 || u > 1.0)
                return false;

            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = (d * q) * inv;
            if (v < 0.0 || u + v > 1.0)
                return false;

            double dist = (e2 * q) * inv;
            if (dist < 1e-12)
                return false;

            t = dist;
            pt = o + d * dist;
            return true;
        }

        /// <summary>
        /// Casts the pixel's frustum ray against the base mesh. It prefers the nearest face whose
        /// normal points back toward the camera and falls back to the nearest hit of any kind. The
        /// returned normal is flipped, if needed, to face the viewer.
        /// </summary>
        private bool ResolveHit(RhinoViewport vp, double px, double py, out SurfaceHit hit)
        {
            hit = new SurfaceHit { IsValid = false };

            Vector3d camDir = vp.CameraDirection;
            camDir.Unitize();

            Line frustum;
            if (!vp.GetFrustumLine((int)px, (int)py, out frustum))
                return false;

            Vector3d rayDir = frustum.Direction;
            rayDir.Unitize();

            List<(double T, int Face, Point3d Pt)> hits = AllMeshRayHits(_baseMesh, frustum.From, rayDir);

            int front = -1;
            double bestT = double.MaxValue;
            Point3d bestPt = Point3d.Unset;

            foreach ((double t, int face, Point3d pt) in hits)
            {
                if (t < 0.0)
                    continue;

                // A positive dot with the camera direction means the face points away from the
                // viewer, so it is back-facing and skipped in this first pass.
                if (_baseFaceNormals[face] * camDir > 1e-6)
                    continue;

                if (t < bestT)
                {
                    bestT = t;
                    front = face;
                    bestPt = pt;
                }
            }

            // The first pass found no front-facing hit, for example when looking at the inside of
            // the mesh, so this pass takes the nearest hit regardless of facing.
            if (front < 0)
            {
                foreach ((double t, int face, Point3d pt) in hits)
                {
                    if (t < 0.0)
                        continue;

                    if (t < bestT)
                    {
                        bestT = t;
                        front = face;
                        bestPt = pt;
                    }
                }

                if (front < 0)
                    return false;
            }

            // The smooth normal at the closest mesh point is preferred; the cached face normal is
            // used when no point is found or the normal is zero.
            MeshPoint cp = _baseMesh.ClosestMeshPoint(bestPt, 0.0);
            Vector3d n = cp is not null ? _baseMesh.NormalAt(cp) : _baseFaceNormals[front];
            if (n.IsZero)
                n = _baseFaceNormals[front];
            if (n * camDir > 0.0)
                n = -n;

            hit.Point = bestPt;
            hit.Normal = n;
            hit.IsValid = true;
            return true;
        }

        /// <summary>
        /// Used when the ray misses the skin while combing. It snaps to the strand whose projected
        /// root is nearest the cursor within 120 px. The result is the root's original position,
        /// with the surface normal there or the camera direction as normal.
        /// </summary>
        private bool ResolveFromStrands(RhinoViewport vp, double px, double py, out SurfaceHit hit)
        {
            hit = new SurfaceHit { IsValid = false };

            ScreenGrid grid = _grid;
            if (grid is null)
                return false;

            Vector3d camDir = vp.CameraDirection;
            camDir.Unitize();

            const double maxPx = 120.0;
            double maxDist2 = maxPx * maxPx;
            int bestObj = -1;
            int bestSi = -1;

            // The limit shrinks to each closer root, so after the loop the best index pair is the
            // nearest one.
            foreach ((int, int) e in grid.QueryList(px, py, maxPx))
            {
                int objIdx = e.Item1;
                int si = e.Item2;
                int global = _objects[objIdx].GlobalBase + si;
                ScreenPt sp = grid.ScreenRoot[global];
                double dx = px - sp.X;
                double dy = py - sp.Y;
                double d2 = dx * dx + dy * dy;
                if (d2 < maxDist2)
                {
                    maxDist2 = d2;
                    bestObj = objIdx;
                    bestSi = si;
                }
            }

            if (bestObj < 0)
                return false;

            StrandData sd = _objects[bestObj].Strands[bestSi];
            Point3d sp0 = sd.OrigPos[0];

            MeshPoint cp = _baseMesh.ClosestMeshPoint(sp0, 0.0);
            Vector3d n = cp is not null ? _baseMesh.NormalAt(cp) : camDir;
            if (n.IsZero)
                n = camDir;
            if (n * camDir > 0.0)
                n = -n;

            hit.Point = sp0;
            hit.Normal = n;
            hit.IsValid = true;
            return true;
        }

        /// <summary>
        /// Finds the hair point under the cursor in two passes over ring samples within 10 px. The
        /// first pass finds the nearest sample depth. The second averages every such sample no
        /// deeper than that depth plus the brush radius. For example, nearest depth 50 and radius 2
        /// average all samples up to depth 52. It reports the nearest depth, not the average
        /// point's depth.
        /// </summary>
        private bool ResolveHairPoint(RhinoViewport vp, double px, double py, double worldR,
                                       out Point3d hairPt, out double hairDepth)
        {
            hairPt = Point3d.Unset;
            hairDepth = double.MaxValue;

            ScreenGrid grid = _grid;
            if (grid is null)
                return false;

            Point3d camLoc = vp.CameraLocation;
            Vector3d camZ = vp.CameraZ;

            // Depth is measured along -CameraZ from the camera location, the same measure
            // CameraDepth computes.
            double rayDx = -camZ.X;
            double rayDy = -camZ.Y;
            double rayDz = -camZ.Z;
            const double maxHoverPx2 = 10.0 * 10.0;

            List<(int, int)> nearby = grid.QueryList(px, py, 10.0);

            double nearestDepth = double.MaxValue;
            foreach ((int objIdx, int si) in nearby)
            {
                int global = _objects[objIdx].GlobalBase + si;
                RingSample[] ring = grid.RingSamples[global];

                foreach (RingSample rs in ring)
                {
                    double sdx = px - rs.X;
                    double sdy = py - rs.Y;
                    if (sdx * sdx + sdy * sdy > maxHoverPx2)
                        continue;

                    double depth = (rs.W.X - camLoc.X) * rayDx +
                                   (rs.W.Y - camLoc.Y) * rayDy +
                                   (rs.W.Z - camLoc.Z) * rayDz;
                    if (depth < nearestDepth)
                        nearestDepth = depth;
                }
            }

            if (nearestDepth == double.MaxValue)
                return false;

            double depthThreshold = nearestDepth + worldR;

            double sumX = 0.0, sumY = 0.0, sumZ = 0.0;
            int count = 0;

            foreach ((int objIdx, int si) in nearby)
            {
                int global = _objects[objIdx].GlobalBase + si;
                RingSample[] ring = grid.RingSamples[global];

                foreach (RingSample rs in ring)
                {
                    double sdx = px - rs.X;
                    double sdy = py - rs.Y;
                    if (sdx * sdx + sdy * sdy > maxHoverPx2)
                        continue;

                    double depth = (rs.W.X - camLoc.X) * rayDx +
                                   (rs.W.Y - camLoc.Y) * rayDy +
                                   (rs.W.Z - camLoc.Z) * rayDz;
                    if (depth > depthThreshold)
                        continue;

                    sumX += rs.W.X;
                    sumY += rs.W.Y;
                    sumZ += rs.W.Z;
                    count++;
                }
            }

            if (count == 0)
                return false;

            hairPt = new Point3d(sumX / count, sumY / count, sumZ / count);
            hairDepth = nearestDepth;
            return true;
        }

        /// <summary>
        /// Signed distance of p along -CameraZ from the camera; points in front of the camera give
        /// positive values.
        /// </summary>
        private static double CameraDepth(RhinoViewport vp, Point3d p)
        {
            Point3d camLoc = vp.CameraLocation;
            Vector3d camZ = vp.CameraZ;

            double rayDx = -camZ.X;
            double rayDy = -camZ.Y;
            double rayDz = -camZ.Z;

            return (p.X - camLoc.X) * rayDx +
                   (p.Y - camLoc.Y) * rayDy +
                   (p.Z - camLoc.Z) * rayDz;
        }

        /// <summary>
        /// Intersects the pixel's frustum ray with the plane perpendicular to the view axis at the
        /// given depth. The ray is reversed if it points away from the view. numer is the depth of
        /// the ray's start. For example, a start depth of 1, a target of 10 and denom 1 move 9
        /// units along the ray.
        /// </summary>
        private static bool ViewPlanePoint(RhinoViewport vp, double px, double py, double depth, out Point3d world)
        {
            world = Point3d.Unset;
            if (depth <= 1e-6)
                return false;

            Point3d camLoc = vp.CameraLocation;
            Vector3d camZ = vp.CameraZ;
            camZ.Unitize();

            Line frustum;
            if (!vp.GetFrustumLine((int)px, (int)py, out frustum))
                return false;

            Vector3d rayDir = frustum.Direction;
            rayDir.Unitize();

            double denom = rayDir * -camZ;
            if (denom < 0.0)
            {
                rayDir = -rayDir;
                denom = -denom;
            }
            // A ray almost parallel to the plane has no usable intersection.
            if (denom <= 1e-6)
                return false;

            double numer = (frustum.From - camLoc) * -camZ;
            world = frustum.From + rayDir * ((depth - numer) / denom);
            return true;
        }

        /// <summary>
        /// Rebuilds the grid when there is none, the viewport changed, or the camera moved more
        /// than 1e-6. Only the camera location is compared, so a change of target or lens with the
        /// same location keeps the old grid.
        /// </summary>
        private void EnsureGrid(RhinoViewport vp)
        {
            Point3d camLoc = vp.CameraLocation;
            if (_grid is null || vp.Id != _cachedVpId || camLoc.DistanceTo(_cachedCamLoc) > 1e-6)
            {
                _grid = ScreenGrid.Build(_objects, vp, 120);
                _cachedVpId = vp.Id;
                _cachedCamLoc = camLoc;
            }
        }

        /// <summary>
        /// Called for every cursor event. It handles the stroke's press and release edges first,
        /// then resolves the brush center, updates the conduit, queues a job if the brush moved,
        /// and redraws at most every 33 ms.
        /// </summary>
        internal void Process(RhinoViewport vp, int px, int py, bool combing)
        {
            long tickNow = Stopwatch.GetTimestamp();

            if (combing && !_wasDragging)
            {
                // The snapshot is taken before any job runs. The grid is built before
                // HideHairObjects so hair lookup works from the first event.
                _undoStack.Push(new UndoFrame(_objects));
                EnsureGrid(vp);
                _prevHit = Point3d.Unset;
                _prevTick = tickNow;
                _smoothDir = Vector3d.Unset;
                _smoothCenter = Point3d.Unset;
                _lastOnHair = false;

                HideHairObjects();
            }

            // The stroke ends on the first event with combing off, before this event's hover
            // handling.
            if (!combing && _wasDragging)
                FinishStroke();

            _wasDragging = combing;

            // The base hit is resolved on every call, for both hover and combing, and its depth is
            // remembered for the hover fallback.
            bool baseHit = ResolveHit(vp, px, py, out SurfaceHit baseHitInfo);
            double baseDepth = baseHit ? CameraDepth(vp, baseHitInfo.Point) : double.MaxValue;
            if (baseHit)
                _lastBaseDepth = baseDepth;

            SurfaceHit brushHit = new SurfaceHit { IsValid = false };
            bool brushValid = false;
            Point3d displayCenter = Point3d.Unset;
            Vector3d displayNormal = vp.CameraDirection;

            if (combing)
            {
                Guid vpId = vp.Id;
                Point3d camLoc = vp.CameraLocation;
                // Hair lookup needs a grid built for this exact viewport and camera location;
                // after the camera moves mid-stroke it is skipped.
                bool gridForVp = _grid is not null && vpId == _cachedVpId && camLoc.DistanceTo(_cachedCamLoc) <= 1e-6;

                bool hairFound = false;
                Point3d hairPoint = Point3d.Unset;
                double hairDepth = double.MaxValue;
                if (gridForVp)
                    hairFound = ResolveHairPoint(vp, px, py, RadiusWorld, out hairPoint, out hairDepth);

                Point3d effCenter = Point3d.Unset;
                Vector3d effNormal = vp.CameraDirection;
                bool effValid = false;

                // Hair wins only when it lies nearer than the base surface. Once the brush is on
                // hair, it follows the cursor at the smoothed center's depth when hair is lost, so
                // it does not drop through to the skin.
                if (hairFound && hairDepth < baseDepth - 1e-6)
                {
                    effCenter = hairPoint;
                    effNormal = baseHit ? baseHitInfo.Normal : vp.CameraDirection;
                    effValid = true;
                    _lastOnHair = true;
                    _lastBaseDepth = hairDepth;
                }
                else if (_lastOnHair && _smoothCenter.IsValid &&
                         ViewPlanePoint(vp, px, py, CameraDepth(vp, _smoothCenter), out effCenter))
                {
                    effNormal = baseHit ? baseHitInfo.Normal : vp.CameraDirection;
                    effValid = true;
                }
                else if (baseHit)
                {
                    effCenter = baseHitInfo.Point;
                    effNormal = baseHitInfo.Normal;
                    effValid = true;
                }
                else
                {
                    // This can rebuild the grid mid-stroke when the viewport or camera changed,
                    // which also makes hair lookup possible on the next event.
                    EnsureGrid(vp);
                    if (ResolveFromStrands(vp, px, py, out SurfaceHit fromStrand))
                    {
                        effCenter = fromStrand.Point;
                        effNormal = fromStrand.Normal;
                        effValid = true;
                    }
                }

                if (effValid)
                {
                    // The first center of a stroke is taken as is; later ones move halfway. For
                    // example, from (0,0,0) toward (2,0,0) the center becomes (1,0,0).
                    if (!_smoothCenter.IsValid)
                        _smoothCenter = effCenter;
                    else
                        _smoothCenter = _smoothCenter + (effCenter - _smoothCenter) * CenterSmoothing;

                    brushHit.Point = _smoothCenter;
                    brushHit.Normal = effNormal;
                    brushHit.IsValid = true;
                    brushValid = true;
                    displayCenter = _smoothCenter;
                    displayNormal = effNormal;
                }
            }
            else if (baseHit)
            {
                displayCenter = baseHitInfo.Point;
                displayNormal = baseHitInfo.Normal;
            }
            else
            {
                // With no hit, the hover cursor sits at the last hit depth, or at the base
                // center's depth if there has been none.
                double planeDepth = _lastBaseDepth > 1e-6 ? _lastBaseDepth : CameraDepth(vp, _baseCenter);
                if (ViewPlanePoint(vp, px, py, planeDepth, out Point3d viewPlaneWorld))
                {
                    displayCenter = viewPlaneWorld;
                    displayNormal = vp.CameraDirection;
                }
            }

            if (_conduit is not null)
            {
                bool hasCenter = displayCenter.IsValid;
                if (hasCenter)
                {
                    // While combing, the displayed center follows the brush exactly; while
                    // hovering it eases 35% toward each new position.
                    double dispWeight = combing ? 1.0 : DirSmoothing;
                    if (!_dispCenter.IsValid)
                        _dispCenter = displayCenter;
                    else
                        _dispCenter = _dispCenter + (displayCenter - _dispCenter) * dispWeight;
                }
                else
                {
                    _dispCenter = Point3d.Unset;
                }

                _conduit.Center = hasCenter ? _dispCenter : Point3d.Unset;
                _conduit.Normal = displayNormal;
                _conduit.ActiveVpId = vp.Id;
                _conduit.RadiusWorld = RadiusWorld;
                // This is non-short-circuit & on two bools; the brush ring is drawn as active only
                // while combing with a valid center.
                _conduit.IsActive = combing & brushValid;
            }

            // A job needs a previous point, so the first valid event of a stroke only records its
            // position.
            if (combing & brushValid && _prevHit.IsValid)
            {
                Vector3d rawDir = brushHit.Point - _prevHit;
                if (rawDir.SquareLength > 1e-16)
                {
                    // Speed is measured in screen pixels: the previous point is projected to
                    // client coordinates and its distance to the cursor is divided by the elapsed
                    // seconds. For example, 70 px in 0.05 s gives 1400 px/s, which is full
                    // velocity strength.
                    Point2d pp = vp.WorldToClient(_prevHit);
                    double dxPx = px - pp.X;
                    double dyPx = py - pp.Y;
                    double dPx = Math.Sqrt(dxPx * dxPx + dyPx * dyPx);
                    double tickDelta = (double)(tickNow - _prevTick) / Stopwatch.Frequency;
                    double speedPxSec = tickDelta > 1e-5 ? dPx / tickDelta : 0.0;

                    Vector3d stepDir = rawDir;
                    stepDir.Unitize();
                    // The first step sets the direction outright; later steps blend 35% in. If the
                    // blend cancels to zero, the newest step is used.
                    if (!_smoothDir.IsValid || _smoothDir.IsZero)
                        _smoothDir = stepDir;
                    else
                    {
                        _smoothDir = _smoothDir * (1.0 - DirSmoothing) + stepDir * DirSmoothing;
                        if (!_smoothDir.Unitize())
                            _smoothDir = stepDir;
                    }

                    Vector3d viewDir = vp.CameraDirection;
                    viewDir.Unitize();

                    var job = new BrushJob(brushHit.Point,
                                           brushHit.Normal,
                                           _smoothDir,
                                           viewDir,
                                           speedPxSec,
                                           _effect,
                                           _strength,
                                           StrengthMult,
                                           vp,
                                           RadiusWorld,
                                           Stiffness);

                    // The count is raised before TryAdd, so DrainWorker cannot see zero while this
                    // job is on its way into the queue.
                    Interlocked.Increment(ref _pendingJobs);
                    // When the queue is full, the oldest queued job is taken out and its count
                    // released, and the new job is added in its place.
                    if (!_jobQueue.TryAdd(job))
                    {
                        if (_jobQueue.TryTake(out _))
                            Interlocked.Decrement(ref _pendingJobs);
                        _jobQueue.TryAdd(job);
                    }
                }
            }

            // If the brush is lost while combing, the last valid point is kept, so the next job's
            // direction spans the gap.
            if (combing & brushValid)
            {
                _prevHit = brushHit.Point;
                _prevTick = tickNow;
            }
            else if (!combing)
            {
                _prevHit = Point3d.Unset;
            }

            // Coalesced redraw.
            if ((tickNow - _lastRedrawTick) * 1000L / Stopwatch.Frequency >= RedrawIntervalMs)
            {
                _doc.Views.Redraw();
                _lastRedrawTick = tickNow;
            }
        }

        // -------------------------------------------------- background thread

        private void BrushWorker()
        {
            // The loop blocks until a job arrives and ends after CompleteAdding. Any exception
            // from a job is swallowed; the finally block still lowers the pending count so
            // DrainWorker can return.
            foreach (BrushJob job in _jobQueue.GetConsumingEnumerable())
            {
                if (!_workerRunning)
                    return;
                try { ProcessJob(job); } catch { }
                finally { Interlocked.Decrement(ref _pendingJobs); }
            }
        }

        /// <summary>
        /// Maps speed linearly from the dead zone to the full speed and clamps the result to 0–1,
        /// then applies smoothstep. For example, 720 px/s gives u = 0.5 and a response of 0.5.
        /// </summary>
        private static double VelocityResponse(double speedPxSec)
        {
            double u = (speedPxSec - DeadPxSec) / (FullPxSec - DeadPxSec);
            u = u < 0.0 ? 0.0 : u > 1.0 ? 1.0 : u;
            return u * u * (3.0 - 2.0 * u);
        }

        /// <summary>
        /// Caches the surface normal at the strand root on first use. The fallback is returned
        /// without being cached, so a later call tries the lookup again.
        /// </summary>
        private Vector3d EnsureBaseNormal(StrandData sd, Vector3d fallback)
        {
            Vector3d bn = sd.BaseNormal;
            if (bn.IsValid)
                return bn;

            MeshPoint cp = _baseMesh.ClosestMeshPoint(sd.OrigPos[0], 0.0);
            if (cp is not null)
            {
                Vector3d n = _baseMesh.NormalAt(cp);
                if (!n.IsZero && n.Unitize())
                {
                    sd.BaseNormal = n;
                    return n;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Runs on the worker thread for one queued brush sample. It computes the strength and a
        /// target direction shared by all strands, then adjusts every strand within reach in
        /// parallel.
        /// </summary>
        private void ProcessJob(BrushJob job)
        {
            RhinoViewport vp = job.Viewport;
            Point3d center = job.BrushCenter;
            double worldR = job.RadiusWorld;

            if (worldR <= 1e-9)
                return;

            Point2d cc = vp.WorldToClient(center);
            double cx = cc.X;
            double cy = cc.Y;

            // World units per pixel at the brush center convert the world radius into a pixel
            // search radius. If that scale is unusable, the search covers the whole grid.
            double worldPerPx = BrushConduit.PxToWorld(vp, center, 1.0);
            double searchPx = worldPerPx > 1e-9 ? worldR / worldPerPx * BroadphasePad : 1.0e6;

            // Constant mode uses the user multiplier. Velocity mode ignores it and uses the speed
            // response, so a near-still cursor changes nothing.
            double strengthMult;
            if (job.Strength == StrengthMode.Constant)
            {
                strengthMult = job.StrengthMult;
            }
            else
            {
                strengthMult = VelocityResponse(job.SpeedPxSec);
                if (strengthMult <= 1e-5)
                    return;
            }

            Vector3d nml = job.SurfaceNormal;
            // The stroke and view directions are both projected into the tangent plane of the
            // brush normal; a projection of near-zero length counts as missing.
            Vector3d stepTan = job.CombDir - nml * (job.CombDir * nml);
            Vector3d viewDir = job.ViewDir;
            Vector3d viewProj = viewDir - nml * (viewDir * nml);
            bool hasStep = stepTan.SquareLength > 1e-14;
            bool hasView = viewProj.SquareLength > 1e-14;

            if (hasStep) stepTan.Unitize();
            if (hasView) viewProj.Unitize();

            bool flattenMode = job.Effect == BrushEffect.Flatten;
            bool baseMode    = job.Effect == BrushEffect.Base;

            // Flatten needs no shared direction. Base follows the stroke only. Both blends from
            // the view toward the stroke by strength; for example, strength 0.25 gives 75% view
            // and 25% stroke. View adds the two directions.
            Vector3d targetDirShared = Vector3d.Zero;
            if (!flattenMode)
            {
                Vector3d targetDirRaw;
                switch (job.Effect)
                {
                    case BrushEffect.Base:
                        if (hasStep) targetDirRaw = stepTan;
                        else return;
                        break;
                    case BrushEffect.Both:
                    {
                        double m = strengthMult;
                        m = m < 0.0 ? 0.0 : m > 1.0 ? 1.0 : m;
                        if (hasStep && hasView)      targetDirRaw = viewProj * (1.0 - m) + stepTan * m;
                        else if (hasStep)            targetDirRaw = stepTan;
                        else if (hasView)            targetDirRaw = viewProj;
                        else return;
                        break;
                    }
                    default: // View
                        if (hasStep && hasView)      targetDirRaw = stepTan + viewProj;
                        else if (hasStep)            targetDirRaw = stepTan;
                        else if (hasView)            targetDirRaw = viewProj;
                        else return;
                        break;
                }

                double tdLen = targetDirRaw.Length;
                if (tdLen < 1e-10) return;
                targetDirRaw.Unitize();

                // The blend can leave the tangent plane, so it is projected and unitized again.
                targetDirShared = targetDirRaw - nml * (targetDirRaw * nml);
                if (targetDirShared.SquareLength < 1e-14)
                    return;
                targetDirShared.Unitize();
            }

            // The grid is copied once because the UI thread may set the field to null at any
            // moment.
            ScreenGrid grid = _grid;
            if (grid is null)
                return;

            List<(int, int)> indices = grid.QueryList(cx, cy, searchPx);
            if (indices.Count == 0)
                return;

            // The set removes duplicate pairs, so each strand is handled by at most one parallel
            // iteration per job.
            HashSet<(int, int)> candidates = new HashSet<(int, int)>(indices);

            // For example, full strength gives 0.4.
            double pushBase = PushStep * strengthMult;

            // Read once; the UI thread can null the array at any moment on mouse-up.
            PreviewMesh[] pms = _previewMeshes;

            var localDirty = new ConcurrentDictionary<int, byte>();
            // Each iteration writes only its own strand's offset and normal. Dirty objects are
            // gathered in a concurrent map and merged afterwards.
            Parallel.ForEach(candidates, pair =>
            {
                int mi = pair.Item1;
                int si = pair.Item2;
                int global = _objects[mi].GlobalBase + si;
                StrandData sd = _objects[mi].Strands[si];

                Point3d sp0 = sd.OrigPos[0];
                // A strand whose root is farther than the radius plus its length cannot reach the
                // brush, so it is rejected before any other work.
                if (sp0.DistanceTo(center) > worldR + sd.StrandLength)
                    return;

                Vector3d bn = EnsureBaseNormal(sd, nml);
                // Strands whose root normal faces away from the viewer, on the far side of the
                // surface, are left alone.
                if (bn.IsValid && bn * viewDir > OcclusionEps)
                    return;

                RingSample[] ring = grid.RingSamples[global];

                // The brush weight is the largest smoothstep falloff times the sample's T weight
                // over ring samples inside the radius. For example, a sample at half the radius
                // with T = 0.8 gives 0.5 × 0.8 = 0.4.
                double brushScale = 0.0;
                for (int ri = 0; ri < ring.Length; ri++)
                {
                    double dist = center.DistanceTo(ring[ri].W);
                    if (dist > worldR)
                        continue;
                    double falloff = SmoothStep(1.0 - dist / worldR);
                    double weighted = falloff * ring[ri].T;
                    if (weighted > brushScale)
                        brushScale = weighted;
                }

                if (brushScale < OcclusionEps)
                    return;

                // Flatten lays the tip direction into the root's tangent plane at full strand
                // length and moves the tip offset part of the way there. For example, a push of
                // 0.4 and weight 0.5 move it 20% of the way.
                if (flattenMode)
                {
                    Point3d sBase = sd.OrigPos[0];
                    MeshPoint cp = _baseMesh.ClosestMeshPoint(sBase, 0.0);
                    Vector3d surfN = cp is not null ? _baseMesh.NormalAt(cp) : nml;
                    if (surfN.IsZero) surfN = nml;

                    Vector3d proj = sd.OrigPos[^1] + sd.TipOffset - sBase;
                    proj = proj - surfN * (proj * surfN);
                    if (proj.SquareLength < 1e-14)
                        return;

                    proj.Unitize();

                    Point3d newTipPos = sBase + proj * sd.StrandLength;
                    Vector3d targetOffset = newTipPos - sd.OrigPos[^1];

                    double flattenBlend = pushBase * brushScale;
                    if (flattenBlend > 1.0) flattenBlend = 1.0;
                    if (flattenBlend <= 0.0)
                        return;

                    sd.TipOffset = sd.TipOffset + (targetOffset - sd.TipOffset) * flattenBlend;
                }
                else
                {
                    // For example, a push of 0.4, weight 0.5 and align rate 0.5 give a blend of
                    // 0.1.
                    double blend = pushBase * brushScale * CombAlignRate;
                    if (blend > 1.0) blend = 1.0;
                    if (blend <= 0.0)
                        return;

                    Point3d root = sd.OrigPos[0];
                    Vector3d curVec = sd.OrigPos[^1] - root;

                    // The original root-to-tip distance is kept as the new tip's distance, so
                    // combing turns the tip without changing that length.
                    double L = curVec.Length;
                    if (L < 1e-9) return;

                    Vector3d n = nml;
                    Vector3d target = targetDirShared;

                    // Base mode works in the strand's own root tangent plane, caching the root
                    // normal and projecting the shared target into that plane.
                    if (baseMode)
                    {
                        Vector3d ax = sd.BaseNormal;
                        if (!ax.IsValid)
                        {
                            MeshPoint cp = _baseMesh.ClosestMeshPoint(root, 0.0);
                            ax = cp is not null ? _baseMesh.NormalAt(cp) : nml;
                            if (ax.IsZero) ax = nml;
                            ax.Unitize();
                            sd.BaseNormal = ax;
                        }
                        n = ax;

                        Vector3d tgtProj = targetDirShared - n * (targetDirShared * n);
                        if (tgtProj.SquareLength > 1e-14)
                        {
                            tgtProj.Unitize();
                            target = tgtProj;
                        }
                    }
                    else if (curVec * n < 0.0)
                    {
                        n = -n;
                    }

                    const double loftRad = CombLoftDeg * Math.PI / 180.0;
                    // The target is tilted 12 degrees toward the normal: about 0.978 along the
                    // target and 0.208 along the normal.
                    Vector3d overshoot = target * Math.Cos(loftRad) + n * Math.Sin(loftRad);
                    if (!overshoot.Unitize()) overshoot = target;

                    // The current direction includes the existing offset, so each job builds on
                    // earlier ones. A zero direction falls back to the original.
                    Vector3d curDir = sd.OrigPos[^1] + sd.TipOffset - root;
                    if (curDir.SquareLength < 1e-14) curDir = curVec;
                    curDir.Unitize();

                    // The new tip sits at distance L from the root along the blended direction,
                    // and the offset is stored relative to the original tip.
                    Vector3d blended = curDir * (1.0 - blend) + overshoot * blend;
                    if (!blended.Unitize()) blended = overshoot;

                    Point3d newTip = root + blended * L;
                    sd.TipOffset = newTip - sd.OrigPos[^1];
                }

                // Stiffness comes from the job, so it is the value that was current when the event
                // was queued.
                sd.Rebuild(job.Stiffness);
                _objects[mi].MarkStrandDirty(si);

                // pms is null after the stroke has ended, and then preview writes are skipped.
                if (pms is not null && pms[mi] is not null)
                    pms[mi].WriteStrand(si, sd.LivePos);

                localDirty[mi] = 1;
            });

            // Publish dirty flags under lock to avoid racing FinishStroke.
            if (!localDirty.IsEmpty)
            {
                lock (_dirtyObjects)
                {
                    foreach (int mi in localDirty.Keys)
                        _dirtyObjects.Add(mi);
                }
            }
        }

        /// <summary>
        /// Clamps t to 0–1 and eases it: 0 gives 0, 0.5 gives 0.5 and 1 gives 1, with zero slope at
        /// both ends.
        /// </summary>
        private static double SmoothStep(double t)
        {
            t = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
            return t * t * (3.0 - 2.0 * t);
        }
    }
}
