/*
 * Packs the inputs for one brush stroke frame into a single object whose fields are all readonly,
 * so nothing in a packet changes after the constructor runs.
 */
using Rhino.Display;
using Rhino.Geometry;

namespace WoollyRhino.CombTool;

// ── BrushJob ──────────────────────────────────────────────────────────────────

/// <summary>One stroke-frame job packet; immutable.</summary>
internal sealed class BrushJob
{
    public readonly Point3d       BrushCenter;
    public readonly Vector3d      SurfaceNormal;
    public readonly Vector3d      CombDir;
    public readonly Vector3d      ViewDir;
    public readonly double        SpeedPxSec;
    public readonly BrushEffect   Effect;
    public readonly StrengthMode  Strength;
    public readonly double        StrengthMult;
    public readonly RhinoViewport Viewport;
    public readonly double        RadiusWorld;
    public readonly double        Stiffness;

    /// <summary>
    /// Arguments map to fields in declaration order; r becomes RadiusWorld and st becomes
    /// Stiffness.
    /// </summary>
    public BrushJob(Point3d c, Vector3d n, Vector3d dir, Vector3d view,
        double speedPxSec, BrushEffect effect, StrengthMode strength,
        double strengthMult, RhinoViewport vp, double r, double st)
    {
        BrushCenter = c;
        SurfaceNormal = n;
        CombDir = dir;
        ViewDir = view;
        SpeedPxSec = speedPxSec;
        Effect = effect;
        Strength = strength;
        StrengthMult = strengthMult;
        // Only the reference is frozen; the viewport object itself can still change after the job
        // is built.
        Viewport = vp;
        RadiusWorld = r;
        Stiffness = st;
    }
}
