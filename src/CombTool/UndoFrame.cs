using System.Collections.Generic;
using Rhino.Geometry;

namespace WoollyRhino.CombTool;

/// <summary>Captures combed state (tip offsets) of all objects for undo.</summary>
internal sealed class UndoFrame
{
    /// <summary>
    /// The order matches object order and then strand order, so a frame can only be restored onto
    /// the same object list with unchanged strand counts.
    /// </summary>
    public readonly Vector3d[] Tips;   // TipOffset per strand in the frame

    public UndoFrame(List<MeshObject> objects)
    {
        int total = 0;
        foreach (var obj in objects) total += obj.Strands.Count;
        Tips = new Vector3d[total];

        int fi = 0;
        foreach (var obj in objects)
            foreach (var sd in obj.Strands)
                Tips[fi++] = sd.TipOffset;
    }

    /// <summary>Writes frame state back into every strand of every object.</summary>
    public void RestoreTo(List<MeshObject> objects)
    {
        // Only tip offsets are restored; LivePos stays stale until each strand is rebuilt.
        int fi = 0;
        foreach (var obj in objects)
            foreach (var sd in obj.Strands)
                sd.TipOffset = Tips[fi++];
    }
}
