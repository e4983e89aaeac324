namespace WoollyRhino.CombTool
{
    /// <summary>A point in screen space.</summary>
    internal struct ScreenPt
    {
        public float X;
        public float Y;
    }
}
