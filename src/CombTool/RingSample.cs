using Rhino.Geometry;

namespace WoollyRhino.CombTool
{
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
}
