/*
 * Geometry and naming helpers for classifying assembly parts and comparing their faces. For
 * cylindrical faces they sample boundary edges into angle-and-height segments around a shared
 * axis, find which angle ranges at a given height lie on the trimmed face by checking midpoints
 * with closest-point queries, and merge or overlap those ranges. Planar helpers project triangles
 * into a 2D basis, clip convex polygons to get overlap area, and measure point-to-triangle
 * distances. String helpers sort components into categories by name and file-name tokens, and
 * match components against hint and root lists after normalizing keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal partial class Program {
    /// <summary>
    /// Builds the axial range and sampled boundary of a cylindrical face, expressed in a frame
    /// shared with other faces. It returns false, with an empty placeholder domain, when the face
    /// lacks live geometry, an axis or a positive radius, or when its axial extent is under 1e-8
    /// mm.
    /// </summary>
    internal static bool TryCylindricalTrimmedParamDomain(FaceEvidence face, double[] commonOriginMm, double[] commonAxis, out CylindricalTrimmedParamDomain domain) {
        domain = new CylindricalTrimmedParamDomain(0, 0, face, Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(), 1, new List<CylindricalBoundarySegment>());
        if (face.RuntimeFace == null || face.AxisPointMm == null || face.Axis == null || face.RadiusMm <= 1e-8) return false;
        var axialRange = AxisInterval(face.Box, commonAxis);
        // Axial coordinates are measured from the common origin, so the shared axis has t=0 there.
        // Example: box corners project to 10..40 along the axis and the origin projects to 5,
        // giving 5..35.
        double paramStart = axialRange.Min - Vec.Dot(commonOriginMm, commonAxis), paramEnd = axialRange.Max - Vec.Dot(commonOriginMm, commonAxis);
        if (!double.IsFinite(paramStart) || !double.IsFinite(paramEnd) || paramEnd - paramStart <= 1e-8) return false;
        (double[] u, double[] v) = PlanarAxes(commonAxis);
        // Projects the common origin onto the line through the face's axis point along the common
        // axis, giving this face's axis point at common t=0.
        double[] originMm = Vec.Add(face.AxisPointMm, Vec.Mul(commonAxis, Vec.Dot(Vec.Sub(commonOriginMm, face.AxisPointMm), commonAxis)));
        domain = new CylindricalTrimmedParamDomain(paramStart, paramEnd, face, commonAxis, originMm, u, v, FaceNormalSense(face), SampleCylindricalBoundarySegments(face, commonOriginMm, commonAxis, u, v));
        return true;
    }
    /// <summary>
    /// Returns -1 when the face runs against its surface's sense and 1 otherwise, including when
    /// there is no live face or the query throws.
    /// </summary>
    internal static double FaceNormalSense(FaceEvidence face) { if (face.RuntimeFace == null) return 1; try { return ((IFace2)face.RuntimeFace).FaceInSurfaceSense() ? -1 : 1; } catch { return 1; } }
    /// <summary>
    /// Walks every edge of every loop and takes 25 evenly spaced parameter samples per edge. Each
    /// sample is scaled from metres to millimetres, moved into assembly space and turned into an
    /// angle and height. Any exception ends the walk and returns the segments gathered so far.
    /// </summary>
    internal static List<CylindricalBoundarySegment> SampleCylindricalBoundarySegments(FaceEvidence face, double[] commonOriginMm, double[] commonAxis, double[] u, double[] v) {
        var result = new List<CylindricalBoundarySegment>();
        if (face.RuntimeFace == null) return result;
        try {
            foreach (object loopObject in AsObjectArray(((IFace2)face.RuntimeFace).GetLoops()!)) {
                if (loopObject is not Loop2 loop) continue;
                foreach (object edgeObject in AsObjectArray(((ILoop2)loop).GetEdges()!)) {
                    if (edgeObject is not Edge edge) continue;
                    var param = Safe(() => ((IEdge)edge).GetCurveParams3(), null);
                    if (param == null) continue;
                    double tMin = ((ICurveParamData)param).UMinValue, tMax = ((ICurveParamData)param).UMaxValue;
                    if (!double.IsFinite(tMin) || !double.IsFinite(tMax)) continue;
                    CylindricalBoundaryPoint? previous = null;
                    const int sampleCount = 24;
                    for (int sampleIndex = 0; sampleIndex <= sampleCount; sampleIndex++) {
                        double fraction = sampleIndex / (double)sampleCount;
                        double parameter = tMin + (tMax - tMin) * fraction;
                        // A failed evaluation leaves previous unchanged, so the next good sample
                        // still forms a segment that spans the gap.
                        double[] point = ToDoubleArray(Safe(() => ((IEdge)edge).Evaluate2(parameter, 0), null));
                        if (point.Length < 3) continue;
                        double[] pointMm = [point[0] * 1000, point[1] * 1000, point[2] * 1000];
                        double[] worldPointMm = TransformPoint(face.AssemblyTransformSnapshot, pointMm);
                        if (!TryCylindricalBoundaryPoint(worldPointMm, commonOriginMm, commonAxis, u, v, out CylindricalBoundaryPoint boundary)) continue;
                        boundary.PointMm = worldPointMm;
                        // Consecutive samples closer than 1e-7 mm make no segment. This also
                        // resets the chain at each new edge, because previous is declared inside
                        // the edge loop.
                        if (previous.HasValue && Vec.Norm(Vec.Sub(boundary.PointMm, previous.Value.PointMm)) > 1e-7) {
                            // The end angle is unwrapped by the shortest signed step, so a segment
                            // crossing the 0/2π seam stays continuous. Example: previous 6.2,
                            // current 0.1 gives a step of about 0.183 and an end of about 6.383.
                            double deltaTheta = WrapAngleMinusPiToPi(boundary.ThetaRadians - previous.Value.ThetaRadians);
                            double unwrappedEnd = previous.Value.ThetaRadians + deltaTheta;
                            result.Add(new CylindricalBoundarySegment(previous.Value.ThetaRadians, unwrappedEnd, previous.Value.AxialMm, boundary.AxialMm));
                        }
                        previous = boundary;
                    }
                }
            }
        } catch { }
        return result;
    }
    /// <summary>
    /// Returns the angle of a point in [0, 2π), measured from u toward v, and its signed height
    /// along the axis. Points within 1e-8 mm of the axis have no defined angle, so the method
    /// returns false for them.
    /// </summary>
    internal static bool TryCylindricalBoundaryPoint(double[] pointMm, double[] originMm, double[] axis, double[] u, double[] v, out CylindricalBoundaryPoint point) {
        point = default;
        double[] vector = Vec.Sub(pointMm, originMm);
        double axial = Vec.Dot(vector, axis);
        double[] radial = Vec.Sub(vector, Vec.Mul(axis, axial));
        if (Vec.Norm(radial) <= 1e-8) return false;
        point = new CylindricalBoundaryPoint(WrapAngleZeroToTwoPi(Math.Atan2(Vec.Dot(radial, v), Vec.Dot(radial, u))), axial, pointMm);
        return true;
    }
    /// <summary>
    /// Splits the full circle at a given height into arcs that lie on the trimmed face. The cut
    /// points are 0, 2π, every eighth of a turn, and each boundary segment's crossing of that
    /// height. Each arc between neighbouring cuts is tested at its midpoint, and the arcs that pass
    /// are merged.
    /// </summary>
    internal static List<AngularInterval> TrimmedCylindricalAngularIntervalsAtAxial(CylindricalTrimmedParamDomain domain, double axialMm) {
        const double twoPi = Math.PI * 2;
        var candidates = new List<double>(domain.BoundarySegments.Count + 10) { 0, twoPi };
        for (int sample = 1; sample < 8; sample++) candidates.Add(twoPi * sample / 8);
        foreach (CylindricalBoundarySegment segment in domain.BoundarySegments) {
            double denominator = segment.AxialEndMm - segment.AxialStartMm;
            // Segments with constant height, such as circumferential edges, have no single
            // crossing and are skipped.
            if (Math.Abs(denominator) <= 1e-8) continue;
            double minAxial = Math.Min(segment.AxialStartMm, segment.AxialEndMm), maxAxial = Math.Max(segment.AxialStartMm, segment.AxialEndMm);
            if (axialMm < minAxial - 1e-7 || axialMm > maxAxial + 1e-7) continue;
            // Linear interpolation with a 1e-7 mm margin and a clamped fraction. Example: angles
            // 1.0 to 2.0 over heights 0 to 10 give angle 1.25 at height 2.5.
            double fraction = Math.Clamp((axialMm - segment.AxialStartMm) / denominator, 0, 1);
            double thetaRadians = segment.ThetaStartRadians + (segment.ThetaEndRadians - segment.ThetaStartRadians) * fraction;
            // Unwrapped angles beyond 2π are folded back into range before sorting.
            candidates.Add(WrapAngleZeroToTwoPi(thetaRadians));
        }
        var sorted = candidates.Where(double.IsFinite).OrderBy(value => value).ToList();
        var uniqueBoundaries = new List<double>();
        foreach (double value in sorted) {
            // Sorted cuts closer than 1e-6 rad to the last kept cut are dropped, so zero-width
            // arcs never reach the midpoint test.
            if (uniqueBoundaries.Count == 0 || value - uniqueBoundaries[uniqueBoundaries.Count - 1] > 1e-6) uniqueBoundaries.Add(value);
        }
        var result = new List<AngularInterval>();
        for (int index = 0; index + 1 < uniqueBoundaries.Count; index++) {
            double minTheta = uniqueBoundaries[index], maxTheta = uniqueBoundaries[index + 1];
            if (maxTheta - minTheta <= 1e-6) continue;
            if (IsOnTrimmedCylindricalFace(domain, axialMm, (minTheta + maxTheta) * 0.5)) result.Add(new AngularInterval(minTheta, maxTheta));
        }
        return MergeAngularIntervals(result);
    }
    /// <summary>
    /// Rebuilds the assembly-space point at the face radius for this angle and height. The point
    /// counts as on the face when the face lies within 0.03 mm of it.
    /// </summary>
    internal static bool IsOnTrimmedCylindricalFace(CylindricalTrimmedParamDomain domain, double axialMm, double thetaRadians) {
        double[] radial = Vec.Add(Vec.Mul(domain.U, Math.Cos(thetaRadians)), Vec.Mul(domain.V, Math.Sin(thetaRadians)));
        double[] assemblyPointMm = Vec.Add(Vec.Add(domain.FaceAxisOriginAtCommonT0Mm, Vec.Mul(domain.CommonAxis, axialMm)), Vec.Mul(radial, domain.Face.RadiusMm));
        return DistanceToFaceMm(domain.Face, assemblyPointMm) <= 0.03;
    }
    /// <summary>
    /// Asks the face for its closest point using the query point mapped into the part frame and
    /// scaled to metres. If that is off by more than 0.03 mm and a full transform is present, it
    /// repeats the query with raw assembly coordinates and keeps the smaller error. It returns +∞
    /// when there is no live face.
    /// </summary>
    internal static double DistanceToFaceMm(FaceEvidence face, double[] assemblyPointMm) {
        if (face.RuntimeFace == null) return double.PositiveInfinity;
        double[] localPointMm = InverseTransformPoint(face.AssemblyTransformSnapshot, assemblyPointMm);
        double[] closest = ToDoubleArray(Safe(() => ((IFace2)face.RuntimeFace).GetClosestPointOn(localPointMm[0] / 1000, localPointMm[1] / 1000, localPointMm[2] / 1000), null));
        double error = DistanceToClosestPointMm(face, assemblyPointMm, closest);
        if (error <= 0.03 || face.AssemblyTransformSnapshot.Length < 13) return error;
        double[] closestWorld = ToDoubleArray(Safe(() => ((IFace2)face.RuntimeFace).GetClosestPointOn(assemblyPointMm[0] / 1000, assemblyPointMm[1] / 1000, assemblyPointMm[2] / 1000), null));
        return Math.Min(error, DistanceToClosestPointMm(face, assemblyPointMm, closestWorld));
    }
    internal static double DistanceToClosestPointMm(FaceEvidence face, double[] assemblyPointMm, double[] closest) {
        if (closest.Length < 3) return double.PositiveInfinity;
        double[] localMm = [closest[0] * 1000, closest[1] * 1000, closest[2] * 1000];
        double[] worldMm = TransformPoint(face.AssemblyTransformSnapshot, localMm);
        // The closest point is compared both after and without the assembly transform, and the
        // smaller distance is used. This gives a plausible answer whichever frame the result came
        // back in.
        return Math.Min(Vec.Norm(Vec.Sub(assemblyPointMm, worldMm)), Vec.Norm(Vec.Sub(assemblyPointMm, localMm)));
    }
    /// <summary>
    /// Sorts intervals by start and joins any whose start is within 1e-6 rad of the running end.
    /// Intervals on opposite sides of the 0/2π seam, such as [0, 0.5] and [6, 2π], stay separate.
    /// </summary>
    internal static List<AngularInterval> MergeAngularIntervals(List<AngularInterval> intervals) {
        if (intervals.Count == 0) return new List<AngularInterval>();
        var sorted = intervals.OrderBy(interval => interval.MinRadians).ToList();
        var merged = new List<AngularInterval>();
        AngularInterval current = sorted[0];
        for (int index = 1; index < sorted.Count; index++) {
            AngularInterval next = sorted[index];
            if (next.MinRadians <= current.MaxRadians + 1e-6) {
                current = new AngularInterval(current.MinRadians, Math.Max(current.MaxRadians, next.MaxRadians));
            } else {
                merged.Add(current);
                current = next;
            }
        }
        merged.Add(current);
        return merged;
    }
    /// <summary>
    /// Checks every pair of intervals. Pairs that only touch, or overlap by 1e-6 rad or less, do
    /// not count. An empty list on either side returns false.
    /// </summary>
    internal static bool AngularIntervalListsOverlap(
        IReadOnlyList<AngularInterval> a,
        IReadOnlyList<AngularInterval> b) {
        foreach (AngularInterval left in a)
        foreach (AngularInterval right in b) {
            double overlap = Math.Min(left.MaxRadians,right.MaxRadians)
                - Math.Max(left.MinRadians,right.MinRadians);
            if (overlap > 1e-6) return true;
        }
        return false;
    }
    /// <summary>
    /// C# remainder keeps the sign of the dividend, so a negative result is shifted up. Example:
    /// -0.5 becomes 2π - 0.5.
    /// </summary>
    internal static double WrapAngleZeroToTwoPi(double angle) { const double twoPi = Math.PI * 2; angle %= twoPi; return angle < 0 ? angle + twoPi : angle; }
    /// <summary>
    /// Maps an angle into roughly [-π, π]. Example: 3π/2 becomes -π/2.
    /// </summary>
    internal static double WrapAngleMinusPiToPi(double angle) { const double twoPi = Math.PI * 2; angle %= twoPi; if (angle > Math.PI) angle -= twoPi; else if (angle < -Math.PI) angle += twoPi; return angle; }
    /// <summary>
    /// Projects each vertex onto u and v without subtracting an origin. Results can be compared
    /// only with polygons projected in the same basis.
    /// </summary>
    internal static List<double[]> TriangleInPlaneBasis(FaceTriangleMm triangle, double[] u, double[] v) => [[Vec.Dot(triangle.A, u), Vec.Dot(triangle.A, v)], [Vec.Dot(triangle.B, u), Vec.Dot(triangle.B, v)], [Vec.Dot(triangle.C, u), Vec.Dot(triangle.C, v)]];
    internal static (double MinU, double MaxU, double MinV, double MaxV) PolygonBoundsUv(IReadOnlyList<double[]> polygon) => (polygon.Min(point => point[0]), polygon.Max(point => point[0]), polygon.Min(point => point[1]), polygon.Max(point => point[1]));
    /// <summary>
    /// Inclusive interval test on both axes, widened by the tolerance.
    /// </summary>
    internal static bool UvBoundingBoxesOverlap((double MinU, double MaxU, double MinV, double MaxV) a, (double MinU, double MaxU, double MinV, double MaxV) b, double tolerance) => a.MaxU + tolerance >= b.MinU && b.MaxU + tolerance >= a.MinU && a.MaxV + tolerance >= b.MinV && b.MaxV + tolerance >= a.MinV;
    /// <summary>
    /// Clips the subject polygon against each edge of the convex clip polygon in turn, keeping
    /// inside points and edge crossings, then returns the absolute area of what remains. The clip
    /// winding is read from its signed area, so clockwise and counter-clockwise clips both work.
    /// Points are copied first, and clipping stops early once nothing is left.
    /// </summary>
    internal static double ConvexIntersectionArea(IReadOnlyList<double[]> subject, IReadOnlyList<double[]> clip) {
        var output = subject.Select(point => point.ToArray()).ToList(); double clipSign = SignedPolygonArea(clip) >= 0 ? 1 : -1;
        for (int edgeIndex = 0; edgeIndex < clip.Count && output.Count > 0; edgeIndex++) {
            double[] edgeA = clip[edgeIndex], edgeB = clip[(edgeIndex + 1) % clip.Count]; var input = output; output = new List<double[]>();
            double[] previous = input[input.Count - 1]; bool previousInside = IsInsideClipEdge(previous, edgeA, edgeB, clipSign);
            foreach (double[] current in input) {
                bool currentInside = IsInsideClipEdge(current, edgeA, edgeB, clipSign);
                // A crossing is added only when the subject edge changes side. Parallel lines
                // yield no point.
                if (currentInside != previousInside && TryLineIntersection2D(previous, current, edgeA, edgeB, out double[] crossing)) output.Add(crossing);
                if (currentInside) output.Add(current);
                previous = current; previousInside = currentInside;
            }
        }
        return Math.Abs(SignedPolygonArea(output));
    }
    /// <summary>
    /// Shoelace formula, positive for counter-clockwise order. Example: (0,0), (1,0), (1,1), (0,1)
    /// gives 1. Fewer than three points give 0.
    /// </summary>
    internal static double SignedPolygonArea(IReadOnlyList<double[]> polygon) { if (polygon.Count < 3) return 0; double area = 0; for (int index = 0; index < polygon.Count; index++) { double[] current = polygon[index], next = polygon[(index + 1) % polygon.Count]; area += current[0] * next[1] - current[1] * next[0]; } return area * 0.5; }
    /// <summary>
    /// Sign of the 2D cross product, flipped for clockwise clips. Points within 1e-9 of the edge
    /// line count as inside.
    /// </summary>
    internal static bool IsInsideClipEdge(double[] point, double[] edgeA, double[] edgeB, double clipSign) => clipSign * ((edgeB[0] - edgeA[0]) * (point[1] - edgeA[1]) - (edgeB[1] - edgeA[1]) * (point[0] - edgeA[0])) >= -1e-9;
    internal static bool TryLineIntersection2D(double[] a, double[] b, double[] c, double[] d, out double[] intersection) {
        double denominator = (b[0] - a[0]) * (d[1] - c[1]) - (b[1] - a[1]) * (d[0] - c[0]); if (Math.Abs(denominator) < 1e-12) { intersection = Array.Empty<double>(); return false; }
        // t is the position along the infinite line through a and b, so the crossing is not
        // limited to either segment.
        double t = ((c[0] - a[0]) * (d[1] - c[1]) - (c[1] - a[1]) * (d[0] - c[0])) / denominator; intersection = [a[0] + t * (b[0] - a[0]), a[1] + t * (b[1] - a[1])]; return true;
    }
    /// <summary>
    /// Takes the smaller of the two directed nearest distances, sample points of each face against
    /// triangles of the other. The result is +∞ only when both directions find no pair.
    /// </summary>
    internal static double PlanarDistanceMm(FaceEvidence a, FaceEvidence b) { double ab = MinDistanceToTrianglesMm(a.SamplePointsMm, b.TrianglesMm), ba = MinDistanceToTrianglesMm(b.SamplePointsMm, a.TrianglesMm); return Math.Min(ab, ba); }
    internal static double MinDistanceToTrianglesMm(IReadOnlyList<double[]> samples, IReadOnlyList<FaceTriangleMm> triangles) {
        double best = double.PositiveInfinity;
        foreach (double[] point in samples) foreach (FaceTriangleMm triangle in triangles) { double distance = PointTriangleDistanceSquared(point, triangle.A, triangle.B, triangle.C); if (distance < best) best = distance; }
        return double.IsFinite(best) ? Math.Sqrt(best) : double.PositiveInfinity;
    }
    /// <summary>
    /// Finds the squared distance to a triangle by testing, in turn, the regions nearest vertex A,
    /// vertex B, edge AB, vertex C, edge AC and edge BC. If none applies, it projects onto the
    /// interior using barycentric weights.
    /// </summary>
    internal static double PointTriangleDistanceSquared(double[] point, double[] a, double[] b, double[] c) {
        double[] ab = Vec.Sub(b, a), ac = Vec.Sub(c, a), ap = Vec.Sub(point, a); double d1 = Vec.Dot(ab, ap), d2 = Vec.Dot(ac, ap); if (d1 <= 0 && d2 <= 0) return Vec.Dot(ap, ap);
        double[] bp = Vec.Sub(point, b); double d3 = Vec.Dot(ab, bp), d4 = Vec.Dot(ac, bp); if (d3 >= 0 && d4 <= d3) return Vec.Dot(bp, bp);
        double vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) { double[] closest = Vec.Add(a, Vec.Mul(ab, d1 / (d1 - d3))); double[] delta = Vec.Sub(point, closest); return Vec.Dot(delta, delta); }
        double[] cp = Vec.Sub(point, c); double d5 = Vec.Dot(ab, cp), d6 = Vec.Dot(ac, cp); if (d6 >= 0 && d5 <= d6) return Vec.Dot(cp, cp);
        double vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) { double[] closest = Vec.Add(a, Vec.Mul(ac, d2 / (d2 - d6))); double[] delta = Vec.Sub(point, closest); return Vec.Dot(delta, delta); }
        double va = d3 * d6 - d5 * d4; if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { double[] bc = Vec.Sub(c, b); double[] closest = Vec.Add(b, Vec.Mul(bc, (d4 - d3) / (d4 - d3 + (d5 - d6)))); double[] delta = Vec.Sub(point, closest); return Vec.Dot(delta, delta); }
        double denominator = 1 / (va + vb + vc); double[] projection = Vec.Add(a, Vec.Add(Vec.Mul(ab, vb * denominator), Vec.Mul(ac, vc * denominator))); double[] finalDelta = Vec.Sub(point, projection); return Vec.Dot(finalDelta, finalDelta);
    }
    /// <summary>
    /// Projects all eight box corners onto the axis and returns the smallest and largest values.
    /// </summary>
    internal static (double Min, double Max) AxisInterval(Box box, double[] axis) { var values = EnumerateBoxCorners(box).Select(point => Vec.Dot(point, axis)).ToList(); return (values.Min(), values.Max()); }
    /// <summary>
    /// Distance from pointB to the line through pointA. The result is a true distance only when
    /// axisA has unit length.
    /// </summary>
    internal static double DistancePointToAxis(double[] pointA, double[] axisA, double[] pointB) { double[] delta = Vec.Sub(pointB, pointA); double[] perpendicular = Vec.Mul(axisA, Vec.Dot(delta, axisA)); return Vec.Norm(Vec.Sub(delta, perpendicular)); }
    internal static IEnumerable<double[]> EnumerateBoxCorners(Box b) {
        for (int xi = 0; xi < 2; xi++)
        for (int yi = 0; yi < 2; yi++)
        for (int zi = 0; zi < 2; zi++)
            yield return [xi == 0 ? b.XMin : b.XMax,yi == 0 ? b.YMin : b.YMax,zi == 0 ? b.ZMin : b.ZMax];
    }
    /// <summary>
    /// Checks lower-cased name and file-name text against token groups in a fixed order, and the
    /// first match wins. For example, text holding both a sleeve token and a shaft token returns
    /// sleeve.
    /// </summary>
    internal static string ClassifyComponent(string name, string path) {
        string fileName = Path.GetFileNameWithoutExtension(path), text = (name + " " + fileName).ToLowerInvariant();
        // Text containing this token is classed as unknown before any other rule runs.
        if (ContainsAny(text, "小臂关节装配2", "小臂关节装配2")) return "unknown";
        if (ContainsAny(text, "小臂关节装配2", "小臂关节装配2")) {
            return "purchased_motor_reducer_assembly";
        }
        // Composite-mechanism text cannot become bearing, motor or reducer, but it can still match
        // the later categories.
        bool compositeMechanism = IsCompositeMechanismName(text);
        if (!compositeMechanism && ContainsAny(text, "轴承", "bearing")) return "bearing";
        if (!compositeMechanism && ContainsAny(text, "电机", "马达", "伺服", "motor", "servo")) return "purchased_motor";
        if (!compositeMechanism && ContainsAny(text, "减速器", "减速机", "减速电机", "reducer", "gearbox", "gear motor")) return "purchased_reducer";
        if (ContainsAny(text, "套筒", "轴套", "衬套", "sleeve", "bushing")) return "sleeve";
        if (ContainsAny(text, "窥视孔盖", "inspection cover", "peephole cover")) return "inspection_cover";
        if (ContainsAny(text, "端盖", "end cap", "end cover", "cover")) return "end_cap";
        if (ContainsAny(text, "箱体", "机座", "孔座", "housing", "case")) return "housing";
        if (ContainsAny(text, "轴", "shaft")) return "shaft";
        return "unknown";
    }
    /// <summary>
    /// Matches the name, the file name and the name without its instance suffix against the hints,
    /// using exact equality after normalizing. Example: "Motor-1" normalizes to "motor1" and
    /// misses, but its stripped form "motor" matches the hint "MOTOR". An empty hint list returns
    /// false.
    /// </summary>
    internal static bool IsUserPurchasedComponent(string name, string path, IReadOnlyList<string> hints) {
        if (hints.Count == 0) return false;
        string fileName = Path.GetFileNameWithoutExtension(path);
        string[] candidates = [
            NormalizeHintKey(name),
            NormalizeHintKey(fileName),
            NormalizeHintKey(StripLeafInstanceSuffix(name))
        ];
        // Hints that normalize to empty are dropped so they cannot match an empty candidate.
        return hints.Select(NormalizeHintKey).Where(hint => hint.Length > 0).Any(hint =>
            candidates.Any(candidate => candidate.Equals(hint, StringComparison.OrdinalIgnoreCase)));
    }
    internal static bool CrossesExternalInterfaceRoot(
        string componentA,
        string componentPathA,
        string componentB,
        string componentPathB,
        IReadOnlyList<string> roots) {
        bool rootA = IsExternalInterfaceRootComponent(componentA, componentPathA, roots);
        bool rootB = IsExternalInterfaceRootComponent(componentB, componentPathB, roots);
        // True only when exactly one of the two components is a root, which marks a pair that
        // crosses the boundary.
        return rootA ^ rootB;
    }
    /// <summary>
    /// A component is a root when it matches a hint-style key, or when a root key equals a
    /// candidate or is followed in it by "/" or "-". Example: root "base" matches "base/sub" and
    /// "base-2" but not "basement".
    /// </summary>
    internal static bool IsExternalInterfaceRootComponent(string name, string path, IReadOnlyList<string> roots) {
        if (IsUserPurchasedComponent(name, path, roots)) return true;
        string[] candidates = [
            NormalizeRootKey(name),
            NormalizeRootKey(StripLeafInstanceSuffix(name)),
            NormalizeRootKey(Path.GetFileNameWithoutExtension(path))
        ];
        return roots.Select(NormalizeRootKey).Where(root => root.Length > 0).Any(root =>
            candidates.Any(candidate =>
                candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(root + "-", StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Removes a trailing instance marker from the last path segment and keeps the prefix.
    /// Examples: "Asm/Part&lt;3&gt;" becomes "Asm/Part" and "Part-12" becomes "Part".
    /// </summary>
    internal static string StripLeafInstanceSuffix(string name) {
        string trimmed = name.Trim();
        int pathIndex = trimmed.LastIndexOfAny(['/', '\\']);
        string prefix = pathIndex >= 0 ? trimmed[..(pathIndex + 1)] : "";
        string leaf = pathIndex >= 0 ? trimmed[(pathIndex + 1)..] : trimmed;
        int bracketIndex = leaf.LastIndexOf('<');
        // The marker must start after the first character, so names like "<3>" or "-12" are left
        // unchanged.
        if (bracketIndex > 0 && leaf.EndsWith(">", StringComparison.Ordinal))
            leaf = leaf[..bracketIndex];
        else {
            int dash = leaf.LastIndexOf('-');
            // Only an all-digit tail after the last dash is removed, so "Part-A" and "Part-" are
            // kept.
            if (dash > 0 && dash + 1 < leaf.Length
                && leaf[(dash + 1)..].All(char.IsDigit))
                leaf = leaf[..dash];
        }
        return prefix + leaf;
    }
    /// <summary>
    /// Hint keys drop whitespace, dashes, underscores and both kinds of slash, so differing
    /// separators still compare equal.
    /// </summary>
    internal static string NormalizeHintKey(string value) => new([.. value.Trim().ToLowerInvariant().Where(ch => !char.IsWhiteSpace(ch) && ch != '-' && ch != '_' && ch != '/' && ch != '\\')]);
    /// <summary>
    /// Root keys keep separators so prefix matching works: backslashes become slashes, whitespace
    /// is removed and null becomes empty.
    /// </summary>
    internal static string NormalizeRootKey(string value) => new([.. (value ?? "").Trim().Replace('\\', '/').ToLowerInvariant().Where(ch => !char.IsWhiteSpace(ch))]);
    /// <summary>
    /// Case-insensitive substring test that succeeds as soon as any token is found.
    /// </summary>
    internal static bool ContainsAny(string value, params string[] tokens) {
        return tokens.Any(t => value.Contains(t, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Names with mounting, housing or structural tokens count as composite, which keeps them out
    /// of the purchased and bearing categories in ClassifyComponent.
    /// </summary>
    internal static bool IsCompositeMechanismName(string value) => ContainsAny(value,
        "连接件", "连接臂", "连接法兰", "法兰", "支架", "安装座",
        "安装板", "固定板", "外壳", "壳体", "端盖", "机座", "座", "臂", "板",
        "connector", "adapter", "flange", "bracket", "mount", "mounting",
        "housing", "shell", "cover", "arm", "plate");
    /// <summary>
    /// Coarser variant that searches the full path, not only the file name, and has no composite
    /// gate. It checks in the order sleeve, housing, bearing, shaft.
    /// </summary>
    internal static string ClassifyComponentCoarse(string name, string path) {
        string value = (name + " " + path).ToLowerInvariant();
        if (value.Contains("套筒") || value.Contains("轴套") || value.Contains("sleeve") || value.Contains("bushing")) return "sleeve";
        if (value.Contains("箱") || value.Contains("座") || value.Contains("housing") || value.Contains("case")) return "housing";
        if (value.Contains("轴承") || value.Contains("bearing")) return "bearing";
        if (value.Contains("轴") || value.Contains("shaft")) return "shaft";
        return "unknown";
    }
}
