using Rhino.Geometry;

namespace WoollyRhino.CombTool
{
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
