using System.Collections.Generic;

namespace WoollyRhino.ShaveTool;

// ---------------------------------------------------------------------------
// UndoFrame — snapshot of the deletion set for one undo step
// ---------------------------------------------------------------------------
internal sealed class UndoFrame
{
    // Snapshot of _deleted at the time this frame was pushed
    private readonly HashSet<int> _snap;

    /// <summary>
    /// Copies the set so that later edits to the live deletion set do not change the snapshot.
    /// </summary>
    public UndoFrame(HashSet<int> src) { _snap = new HashSet<int>(src); }

    public void RestoreTo(HashSet<int> dst)
    {
        // Clears and refills the existing set, so any reference shared with the brush conduit
        // stays valid.
        dst.Clear();
        foreach (int id in _snap) dst.Add(id);
    }
}
