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
}
