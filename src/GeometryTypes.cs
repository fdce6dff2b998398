/*
 * Holds the value types used by the geometry code: axis-aligned boxes, projection rectangles,
 * cylindrical face domains and boundary samples, face tessellations, indexed SolidWorks faces and
 * trimmed-patch verification results. It also has a small Vec helper class that does vector math
 * on plain double arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

internal readonly record struct Box(double XMin, double YMin, double ZMin, double XMax, double YMax, double ZMax)
{
    /// <summary>
    /// Reads six values in the order xmin, ymin, zmin, xmax, ymax, zmax; an array shorter than six
    /// throws IndexOutOfRangeException.
    /// </summary>
    public static Box FromArray(double[] b) => new Box(b[0], b[1], b[2], b[3], b[4], b[5]);
    /// <summary>
    /// Rounds each bound to three decimals, so 1.23456 becomes 1.235.
    /// </summary>
    public double[] ToArrayRounded() => new[] { Math.Round(XMin,3), Math.Round(YMin,3), Math.Round(ZMin,3), Math.Round(XMax,3), Math.Round(YMax,3), Math.Round(ZMax,3) };
}

internal readonly record struct OcclusionDirectionSpec(string Name, int Axis, double Sign, int UAxis, int VAxis);

internal readonly record struct ProjectionRect(double UMin, double UMax, double VMin, double VMax)
{
    /// <summary>
    /// Each extent is clamped at zero, so an inverted rectangle has zero area rather than a
    /// negative one; U 0..2 with V 3..1 gives 0.
    /// </summary>
    public double AreaMm2 => Math.Max(0.0, UMax - UMin) * Math.Max(0.0, VMax - VMin);
}

internal sealed record CylindricalTrimmedParamDomain(
    double AxialMinMm,
    double AxialMaxMm,
    FaceEvidence Face,
    double[] CommonAxis,
    double[] FaceAxisOriginAtCommonT0Mm,
    double[] U,
    double[] V,
    double NormalSense,
    List<CylindricalBoundarySegment> BoundarySegments);

internal record struct CylindricalBoundaryPoint(double ThetaRadians, double AxialMm, double[] PointMm);

internal sealed record FaceTriangleMm(double[] A, double[] B, double[] C);

internal sealed record FaceTessellation(List<double[]> SamplePointsMm, List<FaceTriangleMm> TrianglesMm);

internal sealed record IndexedFace(int FaceIndex, Face2 Face, Component2? OwnerComponent);

internal readonly record struct AngularInterval(double MinRadians, double MaxRadians);

internal readonly record struct CylindricalBoundarySegment(
    double ThetaStartRadians,
    double ThetaEndRadians,
    double AxialStartMm,
    double AxialEndMm);

internal sealed record TrimmedPatchVerification(
    bool Verified,
    string Status,
    string Method,
    double OverlapMeasure,
    int SampleHits,
    double MinDistanceMm,
    double RepresentativeNormalDot)
{
    /// <summary>
    /// Sets zero overlap and zero hits, an infinite minimum distance and a NaN normal dot, so no
    /// measured value is implied.
    /// </summary>
    public static TrimmedPatchVerification Unverified(string method) =>
        new(false, "unverified", method, 0.0, 0, double.PositiveInfinity, double.NaN);
}

internal static class Vec
{
    // Add, Sub, Mul, Dot and Norm work component by component, so they serve both the
    // 3D points (mm) and the 2D section-plane (u, v) points.
    public static double[] Add(double[] a, double[] b)
    {
        // The result is as long as the shorter input, so extra components of the longer array are
        // dropped.
        var result = new double[Math.Min(a.Length, b.Length)];
        for (int i = 0; i < result.Length; i++) result[i] = a[i] + b[i];
        return result;
    }

    public static double[] Sub(double[] a, double[] b)
    {
        var result = new double[Math.Min(a.Length, b.Length)];
        for (int i = 0; i < result.Length; i++) result[i] = a[i] - b[i];
        return result;
    }

    public static double[] Mul(double[] a, double s)
    {
        var result = new double[a.Length];
        for (int i = 0; i < result.Length; i++) result[i] = a[i] * s;
        return result;
    }

    public static double Dot(double[] a, double[] b)
    {
        double sum = 0.0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) sum += a[i] * b[i];
        return sum;
    }

    /// <summary>
    /// Reads indices 0 to 2, so both inputs need at least three components.
    /// </summary>
    public static double[] Cross(double[] a, double[] b) => new[]
    {
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0],
    };

    public static double Norm(double[] a) => Math.Sqrt(Dot(a, a));

    public static double[] Normalize(double[]? a)
    {
        // Returns an empty array for null input, fewer than three components, or a near-zero norm
        // below 1e-12. Callers must check Length before indexing the result.
        if (a is null || a.Length < 3) return Array.Empty<double>();
        double norm = Norm(a);
        return norm < 1e-12 ? Array.Empty<double>() : Mul(a, 1.0 / norm);
    }

    public static double[] Round(double[]? a)
    {
        if (a is null || a.Length < 3) return Array.Empty<double>();
        // Uses four decimals, while Box.ToArrayRounded uses three.
        return a.Select(value => Math.Round(value, 4)).ToArray();
    }
}
