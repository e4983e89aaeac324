using System;
using Rhino.Geometry;

namespace WoollyRhino.CombTool;

// ── StrandData ────────────────────────────────────────────────────────────────
//
// One polyline strand on a host mesh. All raw floating-point for speed.

/// <summary>One polyline strand on a host mesh. All raw floating-point for speed.</summary>
internal sealed class StrandData
{
    public readonly int       LockCount;    // Number of locked verts at the base.
    public readonly int       RingSize;     // Verts combed as a rigid ring.
    public readonly Point3d[] OrigPos;      // Rest positions (immutable)
    public readonly double    StrandLength; // Sum of segment lengths
    public Vector3d TipOffset;              // Tip displacement from rest.
    public readonly Point3d[] LivePos;      // Mutable; recomputed by Rebuild
    public Vector3d BaseNormal = Vector3d.Unset; // Base surface normal.

    public StrandData(Point3d[] verts, int lockCount, int ringSize)
    {
        int n = verts.Length;
        // A ring size below one is clamped to one, so every vertex past the lock forms its own
        // ring.
        RingSize  = ringSize < 1 ? 1 : ringSize;
        // Rounded UP to a ring multiple so the rigid rings tile the strand exactly.
        int lc = lockCount < RingSize ? RingSize : lockCount;
        // Example: lockCount 5 with RingSize 3 gives remainder 2, so lc becomes 6, which is two
        // whole rings.
        int rem = lc % RingSize;
        lc = rem == 0 ? lc : lc + (RingSize - rem);
        // If the rounded lock reaches the vertex count, the last RingSize vertices stay free so at
        // least one ring can move; the root always stays locked, as Rebuild pivots on it, so a
        // strand of no more than RingSize vertices moves all but its root.
        LockCount = lc >= n ? Math.Max(1, n - RingSize) : lc;
        OrigPos   = (Point3d[])verts.Clone();
        LivePos   = (Point3d[])verts.Clone();
        double len = 0;
        for (int i = 0; i < n - 1; i++) len += OrigPos[i].DistanceTo(OrigPos[i + 1]);
        StrandLength = len;
        TipOffset = Vector3d.Zero;
    }

    /// <summary>Recalculate <see cref="LivePos"/> from current strand state.</summary>
    public void Rebuild(double stiffness)
    {
        int nVerts = OrigPos.Length;
        int lock_  = LockCount;
        int ring   = RingSize;
        // Ceiling division, for example 10 vertices, lock 4 and ring 3 give 2 rings, the last one
        // partial.
        int nRings = (nVerts - lock_ + ring - 1) / ring;

        // Locked verts are immobile.
        for (int i = 0; i < lock_; i++) LivePos[i] = OrigPos[i];
        if (nRings == 0) return;

        // The pivot O is the last locked vertex, so Rebuild assumes LockCount is at least one.
        Point3d O = OrigPos[lock_ - 1];
        Point3d E = OrigPos[nVerts - 1];
        Vector3d axisRot;
        double angle;

        // ── Tip-offset rotation ──────────────────────────────────────────────
        // The locked base remains fixed; the free part rotates from O→E toward
        // O→E+TipOffset about their common perpendicular.
        Vector3d dOE = E - O;
        double lOE   = dOE.Length;
        angle   = 0;
        axisRot = Vector3d.ZAxis;

        // A zero-length strand or a negligible offset leaves angle 0, and every ring is then only
        // translated back to its rest pose.
        if (lOE > 1e-10 && TipOffset.SquareLength > 1e-14)
        {
            dOE.Unitize();
            Vector3d dFull = E - O + TipOffset;
            if (dFull.Length > 1e-10)
            {
                dFull.Unitize();
                Vector3d cross = Vector3d.CrossProduct(dOE, dFull);
                double sinA = cross.Length;
                double cosA = dOE * dFull;
                // Parallel or anti-parallel directions give no usable axis, so the strand is left
                // unbent even when the offset points straight back.
                if (sinA > 1e-10)
                {
                    cross.Unitize();
                    angle   = Math.Atan2(sinA, cosA);
                    axisRot = cross;
                }
            }
        }

        double rx = axisRot.X, ry = axisRot.Y, rz = axisRot.Z;

        // Walk rings from base to tip, applying rotation + accumulated translate.
        Point3d translation = OrigPos[lock_ - 1]; // accumulated translate (starts at O = pivot)
        Point3d rotPivot    = OrigPos[lock_ - 1];

        for (int ri = 0; ri < nRings; ri++)
        {
            int start = lock_ + ri * ring;
            int end   = Math.Min(nVerts, start + ring);
            double t  = (double)(ri + 1) / nRings;

            // Each ring turns by angle times t to the power stiffness; with stiffness 2 and 4
            // rings the first ring gets 1/16 of the angle and the tip ring gets the full angle.
            double theta = angle * Math.Pow(t, stiffness);
            double cosT  = Math.Cos(theta);
            double sinT  = Math.Sin(theta);
            double omcT  = 1 - cosT;

            // All vertices of a ring share one rotation and one translation, so the ring moves
            // rigidly.
            Point3d curTrans = translation;
            for (int i = start; i < end; i++)
            {
                // Rodrigues around pivot
                double vx = OrigPos[i].X - rotPivot.X;
                double vy = OrigPos[i].Y - rotPivot.Y;
                double vz = OrigPos[i].Z - rotPivot.Z;

                double crossX = ry * vz - rz * vy;
                double crossY = rz * vx - rx * vz;
                double crossZ = rx * vy - ry * vx;

                double kDot = rx * vx + ry * vy + rz * vz;

                double rotX = vx * cosT + crossX * sinT + rx * kDot * omcT;
                double rotY = vy * cosT + crossY * sinT + ry * kDot * omcT;
                double rotZ = vz * cosT + crossZ * sinT + rz * kDot * omcT;

                LivePos[i] = new Point3d(
                    curTrans.X + rotX,
                    curTrans.Y + rotY,
                    curTrans.Z + rotZ);
            }

            // Advance pivot and translate for next ring
            rotPivot    = OrigPos[end - 1];
            // The next ring rotates about its own rest base but is placed at where this ring's
            // last vertex landed, which keeps the strand connected.
            translation = LivePos[end - 1];
        }
    }
}
