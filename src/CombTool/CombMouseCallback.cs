using Rhino.Display;
using Rhino.UI;

namespace WoollyRhino.CombTool;

/// <summary>
/// Mouse callback that hijacks LMB-down on a focused viewport and routes it
/// through our scrub engine instead of Rhino's selection. MMB and RMB pass
/// through unchanged so viewport pan/orbit still works. The active viewport is
/// captured at mouse-down and held until mouse-up, so the brush plane stays
/// pinned to a single view-facing plane during a drag even if the cursor crosses
/// a viewport boundary or the active viewport changes mid-stroke.
/// </summary>
internal sealed class CombMouseCallback : MouseCallback
{
    private readonly CombController _ctrl;
    private bool _lmb;
    private Guid _dragViewportId = Guid.Empty;

    public CombMouseCallback(CombController ctrl)
    {
        _ctrl = ctrl;
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        if (e.MouseButton != MouseButton.Left) return;
        RhinoViewport vp = e.View?.ActiveViewport;
        if (vp == null) return;
        _lmb = true;
        _dragViewportId = vp.Id;
        // Fire once immediately so a stationary click still deposits a dot, then
        // suppress Rhino's own click action by cancelling the event.
        _ctrl.Process(vp, e.ViewportPoint.X, e.ViewportPoint.Y, combing: true);
        e.Cancel = true;
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        RhinoViewport vp = e.View?.ActiveViewport;
        if (vp == null) return;

        // During a drag, filter out motion targeted at any viewport other than
        // the one the stroke started in so the plane stays consistent.
        if (_lmb && vp.Id != _dragViewportId) return;

        _ctrl.Process(vp, e.ViewportPoint.X, e.ViewportPoint.Y, combing: _lmb);
        // Hover moves are not cancelled, so Rhino keeps its normal cursor feedback while the
        // button is up.
        if (_lmb) e.Cancel = true; // keep Rhino from also rubber-band selecting
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        // Ignore a release unless this callback saw the matching left press, so a mouse-up from a
        // press that began outside the comb session never reaches the controller.
        if (e.MouseButton != MouseButton.Left || !_lmb) return;
        RhinoViewport vp = e.View?.ActiveViewport;
        // Clear the drag flag before the final call so later moves are processed as hover with no
        // button held, even when no viewport is available to send the release to.
        _lmb = false;
        if (vp != null)
            _ctrl.Process(vp, e.ViewportPoint.X, e.ViewportPoint.Y, combing: false);
        // The release is cancelled even without a viewport so Rhino never sees half of a click.
        e.Cancel = true;
    }
}
