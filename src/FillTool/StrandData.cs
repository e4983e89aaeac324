using System.Drawing;
using Rhino.Geometry;

namespace WoollyRhino.FillTool
{
    /// <summary>
    /// Generated strand data.
    /// Points and Directions are positions/tangents along the strand,
    /// together with the strand's root and tip colors.
    /// </summary>
    internal struct StrandData
    {
        /// <summary>
        /// Pts and Dirs are parallel arrays, one tangent per point along the strand.
        /// </summary>
        public Point3d[] Pts;
        public Vector3d[] Dirs;
        /// <summary>
        /// Root and Tip are the end colours of the strand, separate from its geometry.
        /// </summary>
        public Color Root;
        public Color Tip;
    }
}
