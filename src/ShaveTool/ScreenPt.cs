namespace WoollyRhino.ShaveTool
{
    // -------------------------------------------------------------------------
    // Screen-space geometry
    // -------------------------------------------------------------------------

    /// <summary>A point in screen space.</summary>
    internal struct ScreenPt { public float X, Y; }
}
