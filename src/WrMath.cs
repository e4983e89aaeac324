/*
 * Clamp overloads for double, float and int return lo below the range, hi above it, and the value
 * itself otherwise.
 */
namespace WoollyRhino;

/// <summary>
/// Math utilities shared across WoollyRhino.
/// </summary>
internal static class WrMath
{
    public static double Clamp(double v, double lo, double hi)
        => v < lo ? lo : v > hi ? hi : v;

    public static float Clamp(float v, float lo, float hi)
        => v < lo ? lo : v > hi ? hi : v;

    public static int Clamp(int v, int lo, int hi)
        => v < lo ? lo : v > hi ? hi : v;
}
