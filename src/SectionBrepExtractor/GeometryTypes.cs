using System;
using System.Collections.Generic;

internal readonly record struct Box(double XMin, double YMin, double ZMin, double XMax, double YMax, double ZMax)
{
    public static Box FromArray(double[] b) => new Box(b[0], b[1], b[2], b[3], b[4], b[5]);
    public double[] ToArrayRounded() => new[] { Math.Round(XMin,3), Math.Round(YMin,3), Math.Round(ZMin,3), Math.Round(XMax,3), Math.Round(YMax,3), Math.Round(ZMax,3) };
}

internal readonly record struct OcclusionDirectionSpec(string Name, int Axis, double Sign, int UAxis, int VAxis);

internal readonly record struct ProjectionRect(double UMin, double UMax, double VMin, double VMax)
{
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
