/*
 * Builds undirected mate graphs between assembly components and decides whether a component is
 * enclosed by others, using only axis-aligned bounding boxes. For each of six axis directions, the
 * target's box is projected onto the plane across that axis. Four points on the projection's edges
 * each find the nearest box lying beyond the target. The union of those boxes' projections,
 * clipped to the target's, gives an occluded share, and a share above one half marks the direction
 * as occluded. Boxes come from the first six numbers of BBoxMm, and components without a
 * positive-volume box are skipped throughout.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Linq.Expressions;

internal partial class Program
{
    /// <summary>
    /// Every component starts with an empty neighbour set, so components with no mates still appear
    /// with an empty list. A mate is dropped when either end does not resolve or both ends resolve
    /// to the same instance. Edges go both ways, and the sets absorb repeated mates.
    /// </summary>
    internal static Dictionary<string, List<string>> BuildMateGraph(
        List<AssemblyComponentSummary> components,
        List<AssemblyMateRelation> mates)
    {
        // ToDictionary throws if two components share an InstanceName that differs only in case.
        var byName = components.ToDictionary(c => c.InstanceName, StringComparer.OrdinalIgnoreCase);
        var graph = components.ToDictionary(
            c => c.InstanceName,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        foreach (var mate in mates)
        {
            var a = ResolveComponent(components, byName, mate.ComponentA, mate.ComponentPathA);
            var b = ResolveComponent(components, byName, mate.ComponentB, mate.ComponentPathB);
            if (a == null || b == null || a.InstanceName.Equals(b.InstanceName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Both keys exist because a and b come from components, whose names seeded the graph.
            graph[a.InstanceName].Add(b.InstanceName);
            graph[b.InstanceName].Add(a.InstanceName);
        }

        // Sorting the neighbours makes the output order deterministic.
        return graph.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unions neighbour lists per node across all graphs, matching keys case-insensitively and
    /// keeping the first spelling seen. For example, {A:[B]} and {a:[C]} give {A:[B,C]}. Neighbours
    /// that are never keys themselves do not become nodes.
    /// </summary>
    internal static Dictionary<string, List<string>> MergeGraphs(params Dictionary<string, List<string>>[] graphs)
    {
        var merged = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var graph in graphs)
        {
            foreach (var (node, values) in graph)
            {
                if (!merged.TryGetValue(node, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    merged[node] = set;
                }

                foreach (var value in values)
                {
                    set.Add(value);
                }
            }
        }

        return merged.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An exact, case-insensitive dictionary hit wins. Otherwise the first component in list order
    /// accepted by IsSameComponentReference is returned, or null when none matches.
    /// </summary>
    internal static AssemblyComponentSummary? ResolveComponent(
        List<AssemblyComponentSummary> components,
        Dictionary<string, AssemblyComponentSummary> byName,
        string name,
        string path)
    {
        if (byName.TryGetValue(name, out var exact))
        {
            return exact;
        }

        return components.FirstOrDefault(c => IsSameComponentReference(c.InstanceName, name, c.Path, path));
    }

    internal static InternalOcclusionAnalysis AnalyzeInternalOcclusion(
        AssemblyComponentSummary target,
        List<AssemblyComponentSummary> components)
    {
        // The preset "insufficient_bbox" decision stands, with no directions, when the target has
        // no usable box.
        var result = new InternalOcclusionAnalysis
        {
            ComponentId = target.Id,
            InstanceName = target.InstanceName,
            DisplayName = target.DisplayName,
            Method = "six_axis_bbox_projection_four_extreme_samples_first_hit_blockers",
            Decision = "insufficient_bbox",
        };

        if (!TryGetComponentBox(target, out var targetBox))
        {
            return result;
        }

        var occludedCount = 0;
        var openCount = 0;
        // Directions run in the fixed order +X, -X, +Y, -Y, +Z, -Z. Four occluded directions
        // already settle the result as internal. Three open ones leave at most three occluded, so
        // four can no longer be reached. For example, if +X, -X and +Y are open, the loop stops
        // after three directions.
        foreach (var direction in CreateOcclusionDirections())
        {
            var directionResult = AnalyzeOcclusionDirection(target, targetBox, components, direction);
            result.Directions.Add(directionResult);
            if (directionResult.Occluded)
            {
                occludedCount++;
            }
            else
            {
                openCount++;
            }

            if (occludedCount >= 4)
            {
                result.Decision = "occluded_direction_count_reached_4";
                result.EarlyStop = true;
                break;
            }

            if (openCount >= 3)
            {
                result.Decision = "open_direction_count_reached_3";
                result.EarlyStop = true;
                break;
            }
        }

        result.OccludedDirectionCount = occludedCount;
        result.OpenDirectionCount = openCount;
        // Internal means more than three of the six directions are occluded.
        result.IsInternal = occludedCount >= 4;
        if (!result.EarlyStop)
        {
            result.Decision = result.IsInternal ? "occluded_direction_count_gt_3" : "occluded_direction_count_not_gt_3";
        }

        return result;
    }

    internal static InternalOcclusionDirectionAnalysis AnalyzeOcclusionDirection(
        AssemblyComponentSummary target,
        Box targetBox,
        List<AssemblyComponentSummary> components,
        OcclusionDirectionSpec direction)
    {
        var targetRect = GetProjectionRect(targetBox, direction.UAxis, direction.VAxis);
        // The samples are the midpoints of the four edges of the target's projection, not its
        // centre.
        var samplePoints = CreateExtremeSamplePoints(targetRect);
        var firstHitByInstance = new Dictionary<string, AssemblyComponentSummary>(StringComparer.OrdinalIgnoreCase);

        foreach (var (u, v) in samplePoints)
        {
            var blocker = FindFirstBlockerAtSample(target, targetBox, components, direction, u, v);
            if (blocker != null)
            {
                // A component hit by several samples is recorded once.
                firstHitByInstance[blocker.InstanceName] = blocker;
            }
        }

        // Each blocker's whole projected rectangle counts as cover, not just the sample it hit.
        var blockerRects = firstHitByInstance.Values
            .Select(c => TryGetComponentBox(c, out var box) ? GetProjectionRect(box, direction.UAxis, direction.VAxis) : (ProjectionRect?)null)
            .Where(r => r.HasValue)
            .Select(r => r!.Value)
            .ToList();
        var targetArea = targetRect.AreaMm2;
        // The guards keep a near-zero target area from dividing to a huge or undefined ratio; such
        // a direction gets ratio 0 and is open.
        var occludedArea = targetArea <= 1e-9 ? 0.0 : ComputeRectangleUnionAreaInClip(blockerRects, targetRect);
        var ratio = targetArea <= 1e-9 ? 0.0 : occludedArea / targetArea;
        // The ratio must be strictly above 0.5, and the test uses the unrounded value. For
        // example, a 10x10 target covered over a 10x6 region gives 60/100 = 0.6, so the direction
        // is occluded.
        const double occludedRatioThreshold = 0.5;

        return new InternalOcclusionDirectionAnalysis
        {
            Direction = direction.Name,
            Occluded = ratio > occludedRatioThreshold,
            OcclusionRatio = Math.Round(ratio, 3),
            FirstHitComponents = firstHitByInstance.Values
                .OrderBy(c => c.InstanceName, StringComparer.OrdinalIgnoreCase)
                .Select(c => new OcclusionBlocker
                {
                    ComponentId = c.Id,
                    InstanceName = c.InstanceName,
                    DisplayName = c.DisplayName,
                    ComponentPath = c.Path,
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Picks the nearest component along the direction whose projection contains the sample and
    /// which reaches past the target on that side. Distances within 0.5 mm count as a tie, and the
    /// smaller box volume wins a tie. For example, gaps of 2.0 and 3.0 keep the 2.0 one. Gaps of
    /// 3.0 and 3.3 keep the smaller box. The tie test compares against the current winner's
    /// distance, which changes with each replacement.
    /// </summary>
    internal static AssemblyComponentSummary? FindFirstBlockerAtSample(
        AssemblyComponentSummary target,
        Box targetBox,
        List<AssemblyComponentSummary> components,
        OcclusionDirectionSpec direction,
        double u,
        double v)
    {
        AssemblyComponentSummary? firstBlocker = null;
        var firstBlockerDistance = double.PositiveInfinity;

        foreach (var candidate in components)
        {
            // The target is excluded by instance name, not by reference.
            if (candidate.InstanceName.Equals(target.InstanceName, StringComparison.OrdinalIgnoreCase)
                || !TryGetComponentBox(candidate, out var candidateBox))
            {
                continue;
            }

            var candidateRect = GetProjectionRect(candidateBox, direction.UAxis, direction.VAxis);
            if (!RayIntersectsRect(candidateRect, u, v))
            {
                continue;
            }

            var distance = GetAxisDistanceToCandidate(targetBox, candidateBox, direction.Axis, direction.Sign);
            if (distance == null)
            {
                continue;
            }

            var candidateVolume = GetBoxVolume(candidateBox);
            // With no blocker yet, the volume is infinity. The first candidate passes anyway,
            // because any distance is below infinity minus the tolerance.
            var blockerVolume = firstBlocker != null
                && TryGetComponentBox(firstBlocker, out var blockerBox)
                    ? GetBoxVolume(blockerBox)
                    : double.PositiveInfinity;
            var distanceTolerance = 0.5;
            if (distance.Value < firstBlockerDistance - distanceTolerance
                || (Math.Abs(distance.Value - firstBlockerDistance) <= distanceTolerance && candidateVolume < blockerVolume))
            {
                firstBlocker = candidate;
                firstBlockerDistance = distance.Value;
            }
        }

        return firstBlocker;
    }

    /// <summary>
    /// Each entry pairs an axis index and a sign with the two remaining axis indices, which span
    /// the projection plane.
    /// </summary>
    internal static IReadOnlyList<OcclusionDirectionSpec> CreateOcclusionDirections() =>
        new[]
        {
            new OcclusionDirectionSpec("+X", 0, 1.0, 1, 2),
            new OcclusionDirectionSpec("-X", 0, -1.0, 1, 2),
            new OcclusionDirectionSpec("+Y", 1, 1.0, 0, 2),
            new OcclusionDirectionSpec("-Y", 1, -1.0, 0, 2),
            new OcclusionDirectionSpec("+Z", 2, 1.0, 0, 1),
            new OcclusionDirectionSpec("-Z", 2, -1.0, 0, 1),
        };

    internal static ProjectionRect GetProjectionRect(Box box, int uAxis, int vAxis) =>
        new(
            GetAxisMin(box, uAxis),
            GetAxisMax(box, uAxis),
            GetAxisMin(box, vAxis),
            GetAxisMax(box, vAxis));

    /// <summary>
    /// For U 0..10 and V 0..4, the points are (5,4), (5,0), (0,2) and (10,2).
    /// </summary>
    internal static List<(double U, double V)> CreateExtremeSamplePoints(ProjectionRect rect)
    {
        var midU = (rect.UMin + rect.UMax) / 2.0;
        var midV = (rect.VMin + rect.VMax) / 2.0;
        return
        [
            (midU, rect.VMax),
            (midU, rect.VMin),
            (rect.UMin, midV),
            (rect.UMax, midV),
        ];
    }

    /// <summary>
    /// The bounds are inclusive and widened by the tolerance. A rectangle that ends 0.4 mm short of
    /// the sample still counts as hit.
    /// </summary>
    internal static bool RayIntersectsRect(ProjectionRect rect, double u, double v, double toleranceMm = 0.5) =>
        u >= rect.UMin - toleranceMm
        && u <= rect.UMax + toleranceMm
        && v >= rect.VMin - toleranceMm
        && v <= rect.VMax + toleranceMm;

    /// <summary>
    /// For a positive sign, the candidate must reach more than the tolerance past the target's max.
    /// The result is the gap from the target's max to the candidate's min, clamped to 0 on overlap.
    /// For example, with target X 0..10, a candidate at 8..20 gives 0, and one at 2..10.3 gives
    /// null. A negative sign mirrors this on the min side.
    /// </summary>
    internal static double? GetAxisDistanceToCandidate(Box target, Box candidate, int axis, double sign, double toleranceMm = 0.5)
    {
        var targetMin = GetAxisMin(target, axis);
        var targetMax = GetAxisMax(target, axis);
        var candidateMin = GetAxisMin(candidate, axis);
        var candidateMax = GetAxisMax(candidate, axis);
        if (sign >= 0)
        {
            if (candidateMax <= targetMax + toleranceMm)
            {
                return null;
            }

            return Math.Max(0.0, candidateMin - targetMax);
        }

        if (candidateMin >= targetMin - toleranceMm)
        {
            return null;
        }

        return Math.Max(0.0, targetMin - candidateMax);
    }

    /// <summary>
    /// Sweeps strips between the distinct U edges of the clipped rectangles. In each strip it
    /// merges the V intervals of the rectangles spanning it and adds width times merged height. For
    /// example, with a 0..10 square clip, [0,6]x[0,10] and [4,10]x[0,5] give strips 0-4, 4-6 and
    /// 6-10 worth 40, 20 and 20, totalling 80. Overlap is counted once.
    /// </summary>
    internal static double ComputeRectangleUnionAreaInClip(List<ProjectionRect> rects, ProjectionRect clip)
    {
        var clipped = rects
            .Select(r => IntersectRect(r, clip))
            .Where(r => r.HasValue && r.Value.AreaMm2 > 1e-9)
            .Select(r => r!.Value)
            .ToList();
        if (clipped.Count == 0)
        {
            return 0.0;
        }

        var xs = clipped.SelectMany(r => new[] { r.UMin, r.UMax })
            .Distinct()
            .OrderBy(v => v)
            .ToList();
        var union = 0.0;
        for (var i = 0; i < xs.Count - 1; i++)
        {
            var x0 = xs[i];
            var x1 = xs[i + 1];
            if (x1 <= x0)
            {
                continue;
            }

            var active = clipped
                .Where(r => r.UMin < x1 && r.UMax > x0)
                .Select(r => (r.VMin, r.VMax))
                .OrderBy(r => r.VMin)
                .ToList();
            if (active.Count == 0)
            {
                continue;
            }

            double mergedHeight = 0;
            var currentY0 = active[0].VMin;
            var currentY1 = active[0].VMax;
            foreach (var interval in active.Skip(1))
            {
                // An interval that starts exactly at the current end is joined to it rather than
                // started anew.
                if (interval.VMin <= currentY1)
                {
                    currentY1 = Math.Max(currentY1, interval.VMax);
                    continue;
                }

                mergedHeight += currentY1 - currentY0;
                currentY0 = interval.VMin;
                currentY1 = interval.VMax;
            }

            mergedHeight += currentY1 - currentY0;
            union += (x1 - x0) * mergedHeight;
        }

        return union;
    }

    /// <summary>
    /// Returns null for overlaps of zero width or height, so rectangles that only touch give no
    /// intersection.
    /// </summary>
    internal static ProjectionRect? IntersectRect(ProjectionRect a, ProjectionRect b)
    {
        var uMin = Math.Max(a.UMin, b.UMin);
        var uMax = Math.Min(a.UMax, b.UMax);
        var vMin = Math.Max(a.VMin, b.VMin);
        var vMax = Math.Min(a.VMax, b.VMax);
        return uMax <= uMin || vMax <= vMin ? null : new ProjectionRect(uMin, uMax, vMin, vMax);
    }

    /// <summary>
    /// Returns the smallest box enclosing every usable component box, or null when there is none.
    /// </summary>
    internal static Box? GetCombinedBox(List<AssemblyComponentSummary> components)
    {
        var boxes = components.Where(c => TryGetComponentBox(c, out _))
            .Select(c => { TryGetComponentBox(c, out var b); return b; })
            .ToList();
        if (boxes.Count == 0)
        {
            return null;
        }

        return new Box(
            boxes.Min(b => b.XMin),
            boxes.Min(b => b.YMin),
            boxes.Min(b => b.ZMin),
            boxes.Max(b => b.XMax),
            boxes.Max(b => b.YMax),
            boxes.Max(b => b.ZMax));
    }

    /// <summary>
    /// Needs at least six values, of which only the first six are used. The out box is assigned
    /// even when false is returned. Inverted extents clamp to zero volume, so they are rejected.
    /// </summary>
    internal static bool TryGetComponentBox(AssemblyComponentSummary component, out Box box)
    {
        box = default;
        if (component.BBoxMm.Count() < 6)
        {
            return false;
        }

        box = Box.FromArray(component.BBoxMm.Take(6).ToArray());
        return GetBoxVolume(box) > 1e-9;
    }

    internal static double GetBoxVolume(Box box) =>
        Math.Max(0.0, box.XMax - box.XMin) * Math.Max(0.0, box.YMax - box.YMin) * Math.Max(0.0, box.ZMax - box.ZMin);

    /// <summary>
    /// Any axis index other than 0 or 1 is treated as Z, here and in GetAxisMax.
    /// </summary>
    internal static double GetAxisMin(Box box, int axis) => axis switch
    {
        0 => box.XMin,
        1 => box.YMin,
        _ => box.ZMin,
    };

    internal static double GetAxisMax(Box box, int axis) => axis switch
    {
        0 => box.XMax,
        1 => box.YMax,
        _ => box.ZMax,
    };

    /// <summary>
    /// A ReviewScope of "assembly_context_only", in any case, is enough on its own.
    /// </summary>
    internal static bool IsAssemblyContextOnlyComponent(AssemblyComponentSummary component) =>
        component.ReviewScope.Equals("assembly_context_only", StringComparison.OrdinalIgnoreCase)
        || ShouldReviewAssemblyComponent(component.Category, component.InstanceName, component.Path);

    /// <summary>
    /// The entry is keyed by instance name, so a later call for the same instance replaces the
    /// earlier role.
    /// </summary>
    internal static void AddMember(Dictionary<string, ComponentContextMember> members, AssemblyComponentSummary component, string role)
    {
        members[component.InstanceName] = new ComponentContextMember
        {
            ComponentId = component.Id,
            InstanceName = component.InstanceName,
            DisplayName = component.DisplayName,
            ComponentPath = component.Path,
            Role = role,
        };
    }

    /// <summary>
    /// The category comparison is exact and case-sensitive, unlike the name comparisons elsewhere.
    /// </summary>
    internal static bool IsHousingOrInspectionCover(AssemblyComponentSummary component) =>
        component.Category is "housing" or "inspection_cover";

    /// <summary>
    /// The result always equals case-insensitive name equality. Differing or blank paths never
    /// prevent a match.
    /// </summary>
    internal static bool IsSameComponentReference(string nameA, string nameB, string pathA, string pathB)
    {
        if (!string.IsNullOrWhiteSpace(pathA)
            && !string.IsNullOrWhiteSpace(pathB)
            && pathA.Equals(pathB, StringComparison.OrdinalIgnoreCase)
            && nameA.Equals(nameB, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return nameA.Equals(nameB, StringComparison.OrdinalIgnoreCase);
    }
}
