using Rhino.Geometry;

namespace WoollyRhino.FillTool
{
    /// <summary>
    /// Represents a single face from the source mesh.
    /// Stores centroid and normal in one compact struct.
    /// </summary>
    internal struct FaceRecord
    {
        public Point3d Centroid;
        public Vector3d Normal;
    }
}
