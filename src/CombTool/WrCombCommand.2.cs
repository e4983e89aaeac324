using Rhino.Geometry;

namespace WoollyRhino.CombTool
{
    /// <summary>Which geometry a comb stroke acts on.</summary>
    internal enum BrushEffect
    {
        /// <summary>
        /// View and Base pick which geometry a stroke moves, Both applies to the two together, and
        /// Flatten is a separate fourth mode.
        /// </summary>
        View = 0,
        Base = 1,
        Both = 2,
        Flatten = 3,
    }

    /// <summary>A sample on the brush ring, in screen space with depth and its world point.</summary>
    internal struct RingSample
    {
        public float X;
        public float Y;
        public float Depth;
        /// <summary>
        /// T is kept next to the screen position and depth so each ring sample carries its own
        /// parameter.
        /// </summary>
        public float T;
        public Point3d W;
    }

    /// <summary>A point in screen space.</summary>
    internal struct ScreenPt
    {
        public float X;
        public float Y;
    }

    /// <summary>How the brush strength is derived.</summary>
    internal enum StrengthMode
    {
        Velocity = 0,
        Constant = 1,
    }

    /// <summary>Result of a surface hit test.</summary>
    internal struct SurfaceHit
    {
        public Point3d Point;
        public Vector3d Normal;
        /// <summary>
        /// Point and Normal carry meaning only when IsValid is true.
        /// </summary>
        public bool IsValid;
    }
}
