internal partial class Program
{
    /// <summary>
    /// Builds hole pattern groups in three passes that run in a fixed order. Only faces with a 3-D
    /// axis and center are kept. They are bucketed by component and by radius rounded to 0.1 mm,
    /// and buckets are visited from the smallest radius up. Each pass skips faces already placed in
    /// `groups`, so circular patterns claim faces first, coplanar parallel sets come next, and the
    /// fallback catches whatever is left. Every filtered face therefore lands in some group.
    /// </summary>
    static List<HoleFeatureGroup> BuildHoleFeatureGroups(
        List<AssemblyFaceEvidence> holeFaces,
        AssemblyFrameEvidence? frame)
    {
        var groups = new List<HoleFeatureGroup>();
        var candidates = holeFaces
            .Where(f => f.Axis.Length >= 3 && f.CenterMm.Length >= 3)
            .OrderBy(f => f.FaceIndex)
            .ToList();

        // Radii 3.02 and 2.98 both round to 3.0 and share a bucket, while 3.04 and 3.06 round to
        // 3.0 and 3.1 and are split.
        foreach (var componentGroup in candidates
                     .GroupBy(f => $"{f.ComponentName}:{Math.Round(f.RadiusMm, 1)}", StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g.Min(f => f.RadiusMm)))
        {
            var sameDiameter = componentGroup.OrderBy(f => f.FaceIndex).ToList();
            // Order matters: later passes see only faces the earlier ones left unclaimed.
            AddCircularPatternGroups(sameDiameter, groups, frame);
            AddAxisAlignedPatternGroups(sameDiameter, groups);
            AddSameAxisFallbackGroups(sameDiameter, groups);
        }

        // Groups come from non-empty GroupBy buckets, so Min over Members always has a value.
        return groups
            .OrderBy(g => g.Members.Min(f => f.FaceIndex))
            .ToList();
    }

    /// <summary>
    /// Tries each candidate pattern axis in turn and adds a circular group for every pattern plane
    /// that holds at least three faces passing TryAnalyzeCircularPattern.
    /// </summary>
    static void AddCircularPatternGroups(List<AssemblyFaceEvidence> candidates, List<HoleFeatureGroup> result, AssemblyFrameEvidence? frame)
    {
        var patternAxes = BuildPatternAxisCandidates(frame);
        foreach (var patternAxis in patternAxes)
        {
            // Recomputed per axis because an earlier axis may already have claimed faces. With
            // fewer than three left, no later axis can form a circle either.
            var remaining = candidates.Where(f => !IsAlreadyGrouped(f, result)).ToList();
            if (remaining.Count < 3)
            {
                break;
            }

            var averageRadius = remaining.Average(f => f.RadiusMm);
            // The plane bin width grows with hole size. At an average radius of 4 the width is 3
            // mm, so axial parameters 8.0 and 10.4 both quantize to 3 and share a plane.
            var planeTolerance = Math.Max(1.0, averageRadius * 0.75);
            var byPlane = remaining
                .GroupBy(f => $"{f.ComponentName}:{Quantize(Vec.Dot(f.CenterMm, patternAxis), planeTolerance)}", StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() >= 3)
                .OrderByDescending(g => g.Count());

            foreach (var planeGroup in byPlane)
            {
                var members = planeGroup.OrderBy(f => f.FaceIndex).ToList();
                if (!TryAnalyzeCircularPattern(members, patternAxis, out var patternType, out var center, out var radius, out var spacing))
                {
                    continue;
                }

                result.Add(new HoleFeatureGroup
                {
                    Members = members,
                    PatternType = patternType,
                    GroupingBasis = "same diameter, shared pattern plane, and center-parameter circular distribution",
                    PatternNormal = Vec.Round(patternAxis),
                    PatternPlaneTmm = members.Average(f => Vec.Dot(f.CenterMm, patternAxis)),
                    PatternCenterMm = center,
                    PatternRadiusMm = radius,
                    SpacingMm = spacing
                });
            }
        }
    }

    /// <summary>
    /// Groups unclaimed faces of one bucket that share an axis direction key and an axial plane
    /// bin, needing at least two per group. The axial parameter is measured along each face's own
    /// normalized axis.
    /// </summary>
    static void AddAxisAlignedPatternGroups(List<AssemblyFaceEvidence> candidates, List<HoleFeatureGroup> result)
    {
        var remaining = candidates.Where(f => !IsAlreadyGrouped(f, result)).ToList();
        if (remaining.Count < 2)
        {
            return;
        }

        var averageRadius = remaining.Average(f => f.RadiusMm);
        var planeTolerance = Math.Max(1.0, averageRadius * 0.75);
        var byAxisAndPlane = remaining
            .GroupBy(f => $"{f.ComponentName}:{AxisKey(f.Axis)}:{Quantize(Vec.Dot(f.CenterMm, Vec.Normalize(f.Axis)), planeTolerance)}", StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Count());

        foreach (var group in byAxisAndPlane)
        {
            var members = group.OrderBy(f => f.FaceIndex).ToList();
            // All members share an AxisKey, so the first member's axis stands for the group.
            var axis = Vec.Normalize(members[0].Axis);
            var center = AveragePoints(members.Select(f => f.CenterMm));
            result.Add(new HoleFeatureGroup
            {
                Members = members,
                PatternType = ClassifyCoplanarHolePattern(members, axis),
                GroupingBasis = "same diameter, parallel axes, shared axial parameter plane, and center-parameter distribution",
                PatternNormal = Vec.Round(axis),
                PatternPlaneTmm = members.Average(f => Vec.Dot(f.CenterMm, axis)),
                PatternCenterMm = center,
                SpacingMm = PatternSpacing(members)
            });
        }
    }

    /// <summary>
    /// Last pass: every still-unclaimed face is grouped by component, axis key and rounded radius.
    /// A lone face becomes a single_hole_candidate group.
    /// </summary>
    static void AddSameAxisFallbackGroups(List<AssemblyFaceEvidence> candidates, List<HoleFeatureGroup> result)
    {
        foreach (var group in candidates
                     .Where(f => !IsAlreadyGrouped(f, result))
                     .GroupBy(f => $"{f.ComponentName}:{AxisKey(f.Axis)}:{Math.Round(f.RadiusMm, 1)}", StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g.Min(f => f.RadiusMm)))
        {
            var members = group.OrderBy(f => f.FaceIndex).ToList();
            result.Add(new HoleFeatureGroup
            {
                Members = members,
                PatternType = members.Count > 1 ? "same_axis_same_diameter_hole_group" : "single_hole_candidate",
                GroupingBasis = "fallback same component, axis direction, and diameter",
                PatternNormal = members.Count > 0 ? Vec.Round(Vec.Normalize(members[0].Axis)) : Array.Empty<double>(),
                PatternCenterMm = AveragePoints(members.Select(f => f.CenterMm)),
                SpacingMm = PatternSpacing(members)
            });
        }
    }

    /// <summary>
    /// Axes are tried in this order: shaft, vertical, then world X, Y and Z. Any axis within about
    /// 10 degrees of one already listed is dropped, so at most five remain.
    /// </summary>
    static List<double[]> BuildPatternAxisCandidates(AssemblyFrameEvidence? frame)
    {
        var axes = new List<double[]>();
        AddUniquePatternAxis(frame?.ShaftAxisMm, axes);
        AddUniquePatternAxis(frame?.VerticalAxisMm, axes);
        AddUniquePatternAxis(new[] { 1.0, 0.0, 0.0 }, axes);
        AddUniquePatternAxis(new[] { 0.0, 1.0, 0.0 }, axes);
        AddUniquePatternAxis(new[] { 0.0, 0.0, 1.0 }, axes);
        return axes;
    }

    static void AddUniquePatternAxis(double[]? axis, List<double[]> result)
    {
        if (axis is null || axis.Length < 3 || Vec.Norm(axis) < 1e-9)
        {
            return;
        }

        // Dedup uses the absolute dot product, so sign does not matter here. Canonicalizing gives
        // PatternNormal a consistent direction.
        var normalized = CanonicalAxis(Vec.Normalize(axis));
        if (!result.Any(existing => Math.Abs(Vec.Dot(existing, normalized)) > 0.985))
        {
            result.Add(normalized);
        }
    }

    /// <summary>
    /// Fits a circle to the hole centers around `patternAxis`. It returns false with empty outputs
    /// when there are fewer than three members, the circle is too small, the centers are not
    /// equidistant, or the hole axes agree with neither the pattern axis nor the radial direction.
    /// </summary>
    static bool TryAnalyzeCircularPattern(
        List<AssemblyFaceEvidence> members,
        double[] patternAxis,
        out string patternType,
        out double[] centerMm,
        out double patternRadiusMm,
        out double spacingMm)
    {
        patternType = "";
        centerMm = Array.Empty<double>();
        patternRadiusMm = 0.0;
        spacingMm = 0.0;
        if (members.Count < 3)
        {
            return false;
        }

        var axis = Vec.Normalize(patternAxis);
        var (u, v) = PlanarAxes(axis);
        var axisParameter = members.Average(f => Vec.Dot(f.CenterMm, axis));
        var coordinatesU = members.Select(f => Vec.Dot(f.CenterMm, u)).ToList();
        var coordinatesV = members.Select(f => Vec.Dot(f.CenterMm, v)).ToList();
        var meanU = coordinatesU.Average();
        var meanV = coordinatesV.Average();
        // Rebuilds the center from the mean axial parameter and the mean in-plane coordinates
        // along u and v.
        centerMm = Vec.Add(Vec.Add(Vec.Mul(axis, axisParameter), Vec.Mul(u, meanU)), Vec.Mul(v, meanV));
        var center = centerMm;

        var radii = members.Select(f => Vec.Norm(Vec.Sub(f.CenterMm, center))).ToList();
        patternRadiusMm = radii.Average();
        // The circle must clearly exceed the holes themselves. With hole radius 3 the minimum
        // pattern radius is 4.5 mm.
        if (patternRadiusMm < Math.Max(2.0, members.Average(f => f.RadiusMm) * 1.5))
        {
            return false;
        }

        var patternRadius = patternRadiusMm;
        var spread = radii.Max(d => Math.Abs(d - patternRadius));
        // With a pattern radius of 50 the allowed deviation is 6 mm. For small circles it is never
        // below 1.5 mm.
        if (spread > Math.Max(1.5, patternRadius * 0.12))
        {
            return false;
        }

        var axisAligned = members.Count(f => IsAxisParallel(f.Axis, axis, 0.85));
        var radialAligned = members.Count(f =>
        {
            var radial = Vec.Sub(f.CenterMm, center);
            // Removes the axial component so only the in-plane direction from the center is
            // compared with the hole axis.
            radial = Vec.Sub(radial, Vec.Mul(axis, Vec.Dot(radial, axis)));
            return Vec.Norm(radial) > 1e-6 && Math.Abs(Vec.Dot(Vec.Normalize(radial), Vec.Normalize(f.Axis))) >= 0.72;
        });
        // At most one member may break the orientation rule for each kind. A pattern passes if
        // either count reaches members.Count - 1.
        if (axisAligned < members.Count - 1 && radialAligned < members.Count - 1)
        {
            return false;
        }

        spacingMm = PatternSpacing(members);
        // A tie between radial and axis-aligned counts is classified as radial.
        patternType = radialAligned >= axisAligned ? "radial_circular_hole_pattern" : "parallel_circular_hole_pattern";
        return true;
    }

    /// <summary>
    /// Called with at least two members. Three or more centers roughly equidistant from their
    /// centroid count as circular, using the same tolerance as TryAnalyzeCircularPattern.
    /// </summary>
    static string ClassifyCoplanarHolePattern(List<AssemblyFaceEvidence> members, double[] axis)
    {
        if (members.Count < 3)
        {
            return "coplanar_parallel_hole_pair";
        }

        var center = AveragePoints(members.Select(f => f.CenterMm));
        var radii = members.Select(f => Vec.Norm(Vec.Sub(f.CenterMm, center))).ToList();
        var avg = radii.Average();
        var spread = radii.Max(d => Math.Abs(d - avg));
        return avg > 1e-6 && spread <= Math.Max(1.5, avg * 0.12)
            ? "parallel_circular_hole_pattern"
            : "coplanar_parallel_hole_pattern";
    }

    /// <summary>
    /// Matches by reference, not by value, and scans every group on each call.
    /// </summary>
    static bool IsAlreadyGrouped(AssemblyFaceEvidence face, List<HoleFeatureGroup> groups)
    {
        return groups.Any(g => g.Members.Any(m => ReferenceEquals(m, face)));
    }

    /// <summary>
    /// Maps a value to the index of its tolerance-wide bin. Value 7.4 with tolerance 3 gives 2.47,
    /// which rounds to 2. The divisor is floored at 1e-6 so a zero tolerance cannot divide by zero.
    /// </summary>
    static int Quantize(double value, double tolerance)
    {
        return (int)Math.Round(value / Math.Max(tolerance, 1e-6));
    }

    /// <summary>
    /// Flips the vector so its first component that is not near zero (beyond 1e-4) is positive. For
    /// example (0, -1, 0) becomes (0, 1, 0), so opposite directions compare equal.
    /// </summary>
    static double[] CanonicalAxis(double[] axis)
    {
        var normalized = Vec.Normalize(axis);
        if (normalized[0] < -1e-4 || (Math.Abs(normalized[0]) < 1e-4 && normalized[1] < -1e-4) || (Math.Abs(normalized[0]) < 1e-4 && Math.Abs(normalized[1]) < 1e-4 && normalized[2] < -1e-4))
        {
            normalized = Vec.Mul(normalized, -1.0);
        }
        return normalized;
    }

    static double[] AveragePoints(IEnumerable<double[]> points)
    {
        // Points with fewer than three coordinates are ignored. If none remain, an empty array is
        // returned instead of a point.
        var list = points.Where(p => p.Length >= 3).ToList();
        return list.Count == 0
            ? Array.Empty<double>()
            : new[]
            {
                list.Average(p => p[0]),
                list.Average(p => p[1]),
                list.Average(p => p[2])
            };
    }

    /// <summary>
    /// Mean nearest-neighbour distance between centers. Centers at 0, 10 and 30 along a line give
    /// nearest distances 10, 10 and 20, averaging 13.33. Coincident centers (distance 0) are left
    /// out of the average.
    /// </summary>
    static double PatternSpacing(List<AssemblyFaceEvidence> members)
    {
        if (members.Count < 2)
        {
            return 0.0;
        }

        var distances = new List<double>();
        foreach (var member in members)
        {
            var nearest = members
                .Where(other => !ReferenceEquals(other, member))
                .Select(other => Vec.Norm(Vec.Sub(other.CenterMm, member.CenterMm)))
                .DefaultIfEmpty(0.0)
                .Min();
            if (nearest > 0.0)
            {
                distances.Add(nearest);
            }
        }

        return distances.Count == 0 ? 0.0 : distances.Average();
    }

    /// <summary>
    /// Text key for an axis direction: it is canonicalized, then rounded to two decimals, so
    /// opposite directions share a key. Degenerate axes all map to "none".
    /// </summary>
    static string AxisKey(double[] axis)
    {
        if (axis.Length < 3 || Vec.Norm(axis) < 1e-9)
        {
            return "none";
        }

        var normalized = CanonicalAxis(axis);
        return $"{Math.Round(normalized[0], 2)}_{Math.Round(normalized[1], 2)}_{Math.Round(normalized[2], 2)}";
    }

    /// <summary>
    /// Turns a section model into a graph. Edges are copied with role "unknown", and each non-blank
    /// edge owner gets one material region. A shared outside region is added, then relations are
    /// added in order: edge-bounds-region, coincident edges, and outer-boundary adjacency.
    /// </summary>
    static Canonical2DStructureGraph BuildCanonical2DStructureGraph(SectionPlaneEvidence plane, List<SectionBodyEvidence> bodies)
    {
        var section = BuildSectionModel(plane, bodies);
        var graph = new Canonical2DStructureGraph
        {
            Source = new Canonical2DSource
            {
                Kind = "model_section",
                CoordinateSystem = "section_plane_uv_mm",
                Metadata = section.Metadata
            },
            Edges = section.Edges.Select(e => new Canonical2DEdge
            {
                Id = e.Id,
                Type = e.Kind,
                Start = e.Start,
                End = e.End,
                Owner = GetString(e, "component"),
                Role = "unknown",
                SourceEntity = GetString(e, "provenance"),
                Attributes = e.Attributes
            }).ToList(),
            Annotations = new List<Canonical2DAnnotation>()
        };

        // Edges with a blank owner get no region and no edge_bounds_region relation.
        foreach (var ownerGroup in graph.Edges.GroupBy(e => e.Owner).Where(g => !string.IsNullOrWhiteSpace(g.Key)))
        {
            graph.Regions.Add(new Canonical2DRegion
            {
                Id = "region_" + Slug(ownerGroup.Key),
                Owner = ownerGroup.Key,
                Role = "material_region",
                EdgeRefs = ownerGroup.Select(e => e.Id).ToList()
            });
        }

        // The outside region lists no edges. It is reached only through the adjacent_to_outside
        // relations added below.
        graph.Regions.Add(new Canonical2DRegion
        {
            Id = "region_outside",
            Owner = "environment",
            Role = "outside_region",
            EdgeRefs = new List<string>()
        });

        foreach (var region in graph.Regions.Where(r => r.Role == "material_region"))
        {
            foreach (var edgeRef in region.EdgeRefs)
            {
                graph.Relations.Add(new Canonical2DRelation
                {
                    Type = "edge_bounds_region",
                    A = edgeRef,
                    B = region.Id,
                    Attributes = new Dictionary<string, object?>
                    {
                        ["region_role"] = region.Role,
                        ["owner"] = region.Owner
                    }
                });
            }
        }

        graph.Relations.AddRange(DetectCoincidentEdgeRelations(graph.Edges));
        // The role is overwritten on the edge objects returned here, replacing the "unknown" set
        // above.
        foreach (var edge in SelectOuterBoundaryEdges(graph.Edges))
        {
            edge.Role = "outer_boundary_candidate";
            graph.Relations.Add(new Canonical2DRelation
            {
                Type = "adjacent_to_outside",
                A = edge.Id,
                B = "region_outside",
                Attributes = new Dictionary<string, object?>
                {
                    ["reason"] = "edge_on_global_section_profile_extreme"
                }
            });
        }

        return graph;
    }
}
