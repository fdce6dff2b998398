/// <summary>
/// Stores a rectangle's U and V bounds and reports its area.
/// </summary>
internal readonly record struct InterfaceProjectionRect(double UMin, double UMax, double VMin, double VMax)
{
    /// <summary>
    /// Area never drops below 1, so a 0 by 5 rectangle gives 1.
    /// </summary>
    public double Area => Math.Max(1d, (UMax - UMin) * (VMax - VMin));
}
