namespace WoollyRhino.CombTool
{
    /// <summary>How the brush strength is derived.</summary>
    internal enum StrengthMode
    {
        Velocity = 0,
        Constant = 1,
    }
}
