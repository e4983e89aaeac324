using Rhino.Geometry;

namespace WoollyRhino.ShaveTool;

// ---------------------------------------------------------------------------
// StrandRecord — one connected-component quad strip in the vertex-color mesh
// ---------------------------------------------------------------------------
internal sealed class StrandRecord
{
    public readonly int GlobalStrandId;
    public readonly int[] VertIndices;   // all mesh vertex indices in this strand
    public readonly int[] FaceIndices;   // mesh face indices that belong to this strand
    /// <summary>
    /// Starts as Unset, and nothing in this file assigns it.
    /// </summary>
    public Vector3d BaseNormal = Vector3d.Unset;

    // Detection geometry (computed once at load):
    public readonly Point3d   Root;           // midpoint of the strand's first two vertices
    public readonly Point3d   Tip;            // vertex farthest from Root
    /// <summary>
    /// The fractions are 0, 0.33, 0.66 and 1.0 of the root-to-tip distance, each matched to the
    /// vertex whose distance from the root is nearest.
    /// </summary>
    public readonly Point3d[] Samples;        // 4 points at 0, 1/3, 2/3 and full distance from Root (frustum checks)

    // Ribbon centerline: world positions ordered by BFS depth from the strand's
    // first vertex (≤ 24 sparse points).
    public readonly Point3d[] Spine;

    public StrandRecord(int globalId, int[] verts, int[] faces,
                        Point3d root, Point3d tip, Point3d[] samples,
                        Point3d[] spine)
    {
        GlobalStrandId = globalId;
        VertIndices    = verts;
        FaceIndices    = faces;
        Root           = root;
        Tip            = tip;
        Samples        = samples;
        Spine          = spine;
    }
}
