using System.Diagnostics;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input.Custom;

namespace WoollyRhino.ShaveTool;

/// <summary>
/// Drag-paint delete pass for fur strands. While the left button is held, <see cref="PaintAt(RhinoViewport, Point3d)"/>
/// stages every strand with a sample inside the brush sphere; the brush center is computed once per
/// mouse-move event by <see cref="OnMouseMove"/>.
///
/// <list type="bullet">
/// <item>Over hair in front of the base mesh: averaged hair sample points, smoothed.</item>
/// <item>After hair was hit in a stroke: the smoothed anchor is held.</item>
/// <item>Otherwise: the base mesh hit point.</item>
/// </list>
/// Every stroke pushes an undo frame.
/// </summary>
internal sealed class ShaveGetPoint : GetPoint
{
  public readonly OptionDouble OptRadius;

  private readonly RhinoDoc _doc;
  private readonly List<MeshRecord> _records;
  private readonly ShaveBrushConduit _conduit;
  private readonly HashSet<int> _toDelete;
  private readonly Mesh _baseMesh;
  private readonly Vector3d[] _baseFaceNormals;
  private readonly Point3d _baseCenter;
  private bool _wasDragging;

  /// <summary>Cursor-local candidate grid; rebuilt when the viewport or camera changes.</summary>
  private ScreenGrid? _grid;
  private Guid _cachedVpId = Guid.Empty;
  private Point3d _cachedCamLoc = Point3d.Unset;

  // Whether hair has been hit during the current stroke.
  private bool _lastOnHair;

  // Last known camera depth under the cursor; places the hover circle when the ray misses the base mesh.
  private double _lastBaseDepth = -1.0;

  // Smoothed brush center while dragging. Reset at the start of every stroke and while the button is up.
  private Point3d _smoothCenter = Point3d.Unset;

  /// <summary>EMA on the draw circle so it does not jump; paint uses <see cref="_smoothCenter"/>.</summary>
  private Point3d _dispCenter = Point3d.Unset;

  private long _lastRedrawTick;
  private const long RedrawIntervalMs = 33; // ~30 fps cap

  /// <summary>Broadphase pad: multiple of the screen-space brush radius used for the grid query.</summary>
  private const double BroadphasePad = 2.5;

  private const double OcclusionEps = 1.0e-4;

  /// <summary>Per-event lerp factor for smoothed motion. Lower = smoother but laggier.</summary>
  private const double CenterSmoothing = 0.5;

  private double RadiusWorld => OptRadius.CurrentValue;

  /// <summary>Screen pixels within which hair samples count as "under the cursor" when resolving hovered depth.</summary>
  private const double HoverTolPx = 10.0;

  private readonly Stack<UndoFrame> _undoStack = new();

  public ShaveGetPoint(
    RhinoDoc doc,
    List<MeshRecord> records,
    ShaveBrushConduit conduit,
    HashSet<int> toDelete,
    double radiusWorld,
    Mesh baseMesh)
  {
    _doc = doc;
    _records = records;
    _conduit = conduit;
    _toDelete = toDelete;
    _baseMesh = baseMesh;
    // Face normals are computed and unitized once here. Degenerate faces fall back to +Z so the
    // facing test never reads a zero vector.
    _baseMesh.FaceNormals.ComputeFaceNormals();

    _baseFaceNormals = new Vector3d[_baseMesh.Faces.Count];
    for (int fi = 0; fi < _baseFaceNormals.Length; fi++)
    {
      Vector3d n = _baseMesh.FaceNormals[fi];
      if (!n.Unitize()) n = Vector3d.ZAxis;
      _baseFaceNormals[fi] = n;
    }

    BoundingBox bb = _baseMesh.GetBoundingBox(true);
    _baseCenter = bb.Center;
    double diag = bb.Diagonal.Length;
    // A flat or empty mesh gets a unit diagonal, so the radius bounds stay positive.
    if (diag < 1.0e-9) diag = 1.0;

    // The radius is limited to between diag·1e-4 and four times the bounding-box diagonal.
    OptRadius = new OptionDouble(radiusWorld, diag * 1.0e-4, diag * 4.0);
    AddOptionDouble("Radius", ref OptRadius);
    AddOption("Undo");

    // Each record gets the flat index of its first strand. The grid and PaintAt rely on these
    // offsets being contiguous in record order.
    int gb = 0;
    foreach (MeshRecord rec in records)
    {
      rec.GlobalBase = gb;
      gb += rec.Strands.Count;
    }
  }

  public void PerformUndo()
  {
    if (_undoStack.Count == 0)
    {
      RhinoApp.WriteLine("ShaveFurStrands: Nothing to undo.");
      return;
    }
    UndoFrame frame = _undoStack.Pop();
    frame.RestoreTo(_toDelete);
    _conduit.MarkHighlightDirty();
    // The grid is dropped so the next move rebuilds it after the staged set changed.
    _grid = null; // invalidate grid so next move rebuilds with clean state
    _doc.Views.Redraw();
    RhinoApp.WriteLine($"ShaveFurStrands: Undo — {_toDelete.Count} staged, {_undoStack.Count} stroke(s) remaining.");
  }

  // -----------------------------------------------------------------
  // Hit-point resolution
  // -----------------------------------------------------------------

  /// <summary>
  /// Ray-to-base-mesh hit: nearest forward-facing triangle first, then any hit.
  /// </summary>
  private bool ResolveHitPoint(RhinoViewport vp, double px, double py, out Point3d hitPt, out double hitDepth)
  {
    hitPt = Point3d.Unset;
    hitDepth = 0d;

    Vector3d camDir = vp.CameraDirection;
    camDir.Unitize();

    if (!vp.GetFrustumLine((int)px, (int)py, out Line ray)) return false;
    Vector3d dir = ray.Direction;
    dir.Unitize();

    double bestT = double.MaxValue;
    Point3d bestPt = Point3d.Unset;
    bool haveHit = false;

    foreach ((double t, int fi, Point3d pt) hit in AllMeshRayHits(_baseMesh, ray.From, dir))
    {
      if (hit.t < 0d) continue;
      // The first pass skips faces whose normal points along the view direction, so the front skin
      // wins over the far side of the mesh behind it. The second pass takes any hit, so a cursor
      // over back faces alone still gets a point.
      if (_baseFaceNormals[hit.fi] * camDir > 1.0e-6) continue;
      if (hit.t < bestT) { bestT = hit.t; bestPt = hit.pt; haveHit = true; }
    }
    if (!haveHit)
    {
      foreach ((double t, int fi, Point3d pt) hit in AllMeshRayHits(_baseMesh, ray.From, dir))
      {
        if (hit.t < 0d) continue;
        if (hit.t < bestT) { bestT = hit.t; bestPt = hit.pt; haveHit = true; }
      }
    }
    if (!haveHit) return false;

    hitPt = bestPt;
    Point3d camLoc = vp.CameraLocation;
    Vector3d camZ = vp.CameraZ;
    // Signed distance along the view direction (-CameraZ). This is the same measure as
    // CameraDepth, so hit depths compare directly with hair sample depths.
    hitDepth =
      (bestPt.X - camLoc.X) * (-camZ.X) +
      (bestPt.Y - camLoc.Y) * (-camZ.Y) +
      (bestPt.Z - camLoc.Z) * (-camZ.Z);
    return true;
  }

  /// <summary>
  /// Rebuild the candidate grid when there is none or the viewport or camera location has changed.
  /// </summary>
  private void EnsureGrid(RhinoViewport vp)
  {
    Point3d camLoc = vp.CameraLocation;
    if (_grid == null || vp.Id != _cachedVpId || camLoc.DistanceTo(_cachedCamLoc) > 1.0e-6)
    {
      _grid = ScreenGrid.Build(_records, vp, 120);
      _cachedVpId = vp.Id;
      _cachedCamLoc = camLoc;
    }
  }

  /// <summary>Ray hits against every base-mesh triangle.</summary>
  private static List<(double t, int fi, Point3d pt)> AllMeshRayHits(Mesh mesh, Point3d o, Vector3d d)
  {
    List<(double, int, Point3d)> hits = new();
    MeshVertexList verts = mesh.Vertices;
    for (int fi = 0; fi < mesh.Faces.Count; fi++)
    {
      MeshFace f = mesh.Faces[fi];
      if (RayTri(o, d, verts[f.A], verts[f.B], verts[f.C], out double t0, out Point3d p0))
        hits.Add((t0, fi, p0));
      // A quad is split along the A–C diagonal into triangles ABC and ACD. Both halves report the
      // same face index, so they share one face normal.
      if (f.IsQuad && RayTri(o, d, verts[f.A], verts[f.C], verts[f.D], out double t1, out Point3d p1))
        hits.Add((t1, fi, p1));
    }
    return hits;
  }

  private static bool RayTri(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c, out double t, out Point3d pt)
  {
    t = -1.0; pt = Point3d.Unset;
    Vector3d e1 = b - a, e2 = c - a;
    Vector3d p = Vector3d.CrossProduct(d, e2);
    double det = e1 * p;
    // Ray parallel to the triangle plane: a near-zero determinant would blow up the inverse.
    if (det > -1e-12 && det < 1e-12) return false;
    double inv = 1.0 / det;
    Vector3d tv = o - a;
    double u = (tv * p) * inv; if (u < 0 || u > 1) return false;
    Vector3d q = Vector3d.CrossProduct(tv, e1);
    double v = (d * q) * inv; if (v < 0 || u + v > 1) return false;
    // Hits at or behind the ray origin are rejected, so t is always positive when this returns
    // true.
    double tt = (e2 * q) * inv; if (tt < 1e-12) return false;
    t = tt; pt = o + d * tt; return true;
  }

  private static double CameraDepth(RhinoViewport vp, Point3d p)
  {
    Point3d camLoc = vp.CameraLocation;
    Vector3d camZ = vp.CameraZ;
    return (p.X - camLoc.X) * (-camZ.X) + (p.Y - camLoc.Y) * (-camZ.Y) + (p.Z - camLoc.Z) * (-camZ.Z);
  }

  /// <summary>
  /// Point on the view ray through the given client pixel that lies at camera depth <paramref name="depth"/>.
  /// </summary>
  private static bool ViewPlanePoint(RhinoViewport vp, double px, double py, double depth, out Point3d world)
  {
    world = Point3d.Unset;
    if (depth <= 1.0e-6) return false;
    Point3d camLoc = vp.CameraLocation;
    Vector3d camZ = vp.CameraZ;
    camZ.Unitize();
    if (!vp.GetFrustumLine((int)px, (int)py, out Line ray)) return false;
    Vector3d dir = ray.Direction;
    dir.Unitize();
    // Make the ray direction point away from the camera so the step along it toward the target
    // depth is positive.
    double along = dir * -camZ;
    if (along < 0d)
    {
      dir = -dir;
      along = -along;
    }
    if (along <= 1.0e-6) return false;
    // Camera depth of the ray start. The point is reached by moving (depth - fromDepth) / along
    // along the ray, so a frustum line that starts at the near plane still lands at the requested
    // depth.
    double fromDepth = (ray.From - camLoc) * -camZ;
    world = ray.From + dir * ((depth - fromDepth) / along);
    return true;
  }

  /// <summary>
  /// Base mesh is the scalp skin: derive a normal from the mesh if the cache has none.
  /// </summary>
  private Vector3d EnsureBaseNormal(StrandRecord sr)
  {
    Vector3d n = sr.BaseNormal;
    if (n.IsValid) return n;
    // Falls back to the closest base-mesh normal at the root and caches it on the strand. It
    // returns Unset when none can be found, and PaintAt then skips the facing test.
    MeshPoint mp = _baseMesh.ClosestMeshPoint(sr.Root, 0.0);
    if (mp != null)
    {
      Vector3d nm = _baseMesh.NormalAt(mp);
      if (!nm.IsZero && nm.Unitize())
      {
        sr.BaseNormal = nm;
        return nm;
      }
    }
    return Vector3d.Unset;
  }

  // -----------------------------------------------------------------
  // Mouse move
  // -----------------------------------------------------------------

  /// <summary>
  /// Resolve the hair point under the cursor: the average of the sample points within
  /// <see cref="HoverTolPx"/> whose depth lies within <paramref name="worldR"/> of the frontmost one.
  /// </summary>
  private bool ResolveHairPoint(RhinoViewport vp, double px, double py, double worldR, out Point3d hairPt, out double hairDepth)
  {
    hairPt = Point3d.Unset;
    hairDepth = double.MaxValue;

    ScreenGrid? grid = _grid;
    if (grid == null) return false;
    double hoverTolSq = HoverTolPx * HoverTolPx;

    // Pass 1: smallest camera depth among the samples within the hover tolerance.
    double minDepth = double.MaxValue;
    foreach ((int ri, int li) in grid.Query(px, py, HoverTolPx))
    {
      // GlobalBase is the running strand offset assigned in the constructor. Grid arrays are
      // indexed by this flat id across all records.
      int gi = _records[ri].GlobalBase + li;
      ScreenPt[] sc = grid.SampleScreen[gi];
      float[] dp = grid.SampleDepth[gi];
      for (int s = 0; s < sc.Length; s++)
      {
        double dx = px - sc[s].X;
        double dy = py - sc[s].Y;
        if (dx * dx + dy * dy > hoverTolSq) continue;
        if (dp[s] < minDepth) minDepth = dp[s];
      }
    }
    // No sample lies within HoverTolPx of the cursor.
    if (minDepth == double.MaxValue) return false;

    // Pass 2: average every nearby sample whose depth lies within worldR of the frontmost one.
    double maxDepth = minDepth + worldR;
    double sumX = 0d, sumY = 0d, sumZ = 0d;
    int count = 0;
    foreach ((int ri, int li) in grid.Query(px, py, HoverTolPx))
    {
      int gi = _records[ri].GlobalBase + li;
      ScreenPt[] sc = grid.SampleScreen[gi];
      float[] dp = grid.SampleDepth[gi];
      Point3d[] samples = _records[ri].Strands[li].Samples;
      for (int s = 0; s < sc.Length; s++)
      {
        double dx = px - sc[s].X;
        double dy = py - sc[s].Y;
        if (dx * dx + dy * dy > hoverTolSq) continue;
        if (dp[s] > maxDepth) continue;
        sumX += samples[s].X;
        sumY += samples[s].Y;
        sumZ += samples[s].Z;
        count++;
      }
    }
    if (count == 0) return false;

    hairPt = new Point3d(sumX / count, sumY / count, sumZ / count);
    hairDepth = minDepth;
    return true;
  }

  protected override void OnMouseMove(GetPointMouseEventArgs e)
  {
    bool dragging = e.LeftButtonDown;
    RhinoViewport vp = e.Viewport;

    // Stroke start: snapshot the staged set before any paint so Undo restores it. The grid is
    // ensured here so indices stay valid for the whole stroke.
    if (dragging && !_wasDragging)
    {
      _undoStack.Push(new UndoFrame(_toDelete));
      EnsureGrid(vp);      // built once → valid indices for the whole stroke
      _smoothCenter = Point3d.Unset; // start fresh each stroke
      _lastOnHair = false;
    }
    _wasDragging = dragging;

    Point2d clientPt = vp.WorldToClient(e.Point);
    double px = clientPt.X, py = clientPt.Y;

    // ---- Base-mesh hit: depth cap + off-mesh center. ----
    bool baseHandled = ResolveHitPoint(vp, px, py, out Point3d hitPt, out double hitDepth);
    if (baseHandled) _lastBaseDepth = hitDepth;
    else hitDepth = double.MaxValue;

    // ---- Resolve brush center (no side effects yet). ----
    Point3d paintCenter = Point3d.Unset;
    bool gotCenter = false;
    Point3d displayCenter = Point3d.Unset;

    if (dragging)
    {
      // ---- Hair in front of the base mesh wins; otherwise hold the hair anchor or use the base hit. ----
      bool gridMatches = _grid != null && vp.Id == _cachedVpId
        && vp.CameraLocation.DistanceTo(_cachedCamLoc) <= 1.0e-6;
      bool onHair = false;
      Point3d rawHairPt = Point3d.Unset;
      double rawHairDepth = double.MaxValue;
      if (gridMatches)
        onHair = ResolveHairPoint(vp, px, py, RadiusWorld, out rawHairPt, out rawHairDepth);

      Point3d target = Point3d.Unset;
      // Hair must be strictly in front of the base hit. When the base ray missed, hitDepth is
      // MaxValue, so any hair counts.
      if (onHair && rawHairDepth < hitDepth - 1.0e-6)
      {
        target = rawHairPt;
        gotCenter = true;
        _lastOnHair = true;
        // Remembered so the hover circle stays at the hair depth once the ray leaves the mesh.
        _lastBaseDepth = rawHairDepth;
      }
      else if (_lastOnHair && _smoothCenter.IsValid)
      {
        // Hair was hit earlier in this stroke: hold the current anchor.
        target = _smoothCenter;
        gotCenter = true;
      }
      else if (baseHandled)
      {
        target = hitPt;
        gotCenter = true;
      }

      if (gotCenter)
      {
        if (!_smoothCenter.IsValid) _smoothCenter = target;
        else _smoothCenter += (target - _smoothCenter) * CenterSmoothing;
        paintCenter = _smoothCenter;
        displayCenter = _smoothCenter;
      }
    }
    else
    {
      _smoothCenter = Point3d.Unset;
      if (baseHandled)
        displayCenter = hitPt;
      else
      {
        // If no depth was ever recorded, the hover circle is placed at the depth of the base mesh
        // bounding-box center.
        double depth = _lastBaseDepth > 1e-6 ? _lastBaseDepth : CameraDepth(vp, _baseCenter);
        if (ViewPlanePoint(vp, px, py, depth, out Point3d hover))
          displayCenter = hover;
      }
    }

    bool centerValid = displayCenter.IsValid;
    if (centerValid)
    {
      // While dragging the circle follows the paint center directly; while hovering it is blended.
      double dispW = dragging ? 1.0 : 0.35;
      if (!_dispCenter.IsValid) _dispCenter = displayCenter;
      else _dispCenter += (displayCenter - _dispCenter) * dispW;
    }
    else
      _dispCenter = Point3d.Unset;

    _conduit.Center = centerValid ? _dispCenter : Point3d.Unset;
    _conduit.ActiveVpId = vp.Id;
    _conduit.RadiusWorld = RadiusWorld;
    _conduit.IsActive = dragging && gotCenter;
    if (dragging && gotCenter) PaintAt(vp, paintCenter);

    // Throttle full-scene redraws to ~30 fps. Highlight state is already updated above;
    // the redraw just makes it visible. Skipping intermediate frames is fine — the mouse
    // position is always current and the next flushed redraw shows the latest state.
    long now = Stopwatch.GetTimestamp();
    // Stopwatch ticks are converted to milliseconds. At 10,000,000 ticks/s, 330,000 ticks is 33
    // ms.
    long elapsedMs = (now - _lastRedrawTick) * 1000 / Stopwatch.Frequency;
    if (elapsedMs >= RedrawIntervalMs)
    {
      _doc.Views.Redraw();
      _lastRedrawTick = now;
    }

    base.OnMouseMove(e);
  }

  // -----------------------------------------------------------------
  // Paint
  // -----------------------------------------------------------------

  /// <summary>
  /// Mark every strand with a sample within <see cref="RadiusWorld"/> of <paramref name="center"/> for
  /// deletion (unless already staged or rooted on a face turned away from the camera).
  /// </summary>
  private void PaintAt(RhinoViewport vp, Point3d center)
  {
    EnsureGrid(vp);
    if (_grid == null) return;

    double R = RadiusWorld;
    if (R <= 1e-9) return;
    double R2 = R * R;
    Vector3d camDir = vp.CameraDirection;
    camDir.Unitize();
    Point2d cCli = vp.WorldToClient(center);
    // World size of one pixel at the brush depth turns the radius into a screen-space query pad.
    double worldPerPx = ShaveBrushConduit.PxToWorld(vp, center, 1.0);
    // Turns the world radius into pixels, padded by BroadphasePad for the grid query. If the pixel
    // size is degenerate, the pad becomes huge so nothing is culled.
    double padPx = worldPerPx > 1e-9 ? (R / worldPerPx) * BroadphasePad : 1.0e6;

    bool anyAdded = false;

    foreach ((int ri, int li) in _grid.Query(cCli.X, cCli.Y, padPx))
    {
      MeshRecord rec = _records[ri];
      StrandRecord s = rec.Strands[li];

      // Strands already staged are skipped, so each id is added at most once per stroke.
      if (_toDelete.Contains(s.GlobalStrandId)) continue;

      bool any = false;
      Point3d[] samples = s.Samples;
      for (int i = 0; i < samples.Length; i++)
      {
        // One sample inside the sphere is enough. The loop stops at the first one.
        if (samples[i].DistanceToSquared(center) <= R2) { any = true; break; }
      }
      if (!any) continue;

      Vector3d baseN = EnsureBaseNormal(s);
      // Strands whose root normal faces away from the camera are skipped. A strand with no normal
      // is still painted.
      if (baseN.IsValid && baseN * camDir > OcclusionEps) continue;

      _toDelete.Add(s.GlobalStrandId);
      anyAdded = true;
    }

    // Highlighting and redraw only happen when the set changed.
    if (anyAdded)
    {
      _conduit.MarkHighlightDirty();
      _doc.Views.Redraw();
    }
  }
}
