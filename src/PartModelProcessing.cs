/*
 * Turns a part's section B-rep report into image-export requests: feature highlight requests, each
 * with a scored oblique camera direction, an axis section plan for rotational parts, and compact
 * section-view strings. For feature highlights, one component is picked, faces are indexed by
 * their "component:face#index" ref, and features are resolved to faces and ordered by priority.
 * Each feature then gets the lowest-scoring of eight diagonal view directions, scored on projected
 * area, preferred side and overlap by other faces' projected boxes. The axis plan takes the
 * largest cylinder's axis, checks the coaxial faces for internal structure, and cuts with the
 * standard plane least aligned with that axis. BuildSectionViewRequests only reads requests
 * already held in report.SectionImagePlan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwxSectionScraper;

internal static class PartModelProcessing
{
    public const string DirectPartBrepSource = "part_brep_direct";

    public static List<ComponentHighlightImageRequest> BuildComponentHighlightImageRequests(SectionBrepReport report)
    {
        return new List<ComponentHighlightImageRequest>();
    }

    public static List<FeatureHighlightImageRequest> BuildFeatureHighlightImageRequests(SectionBrepReport report)
    {
        var result = new List<FeatureHighlightImageRequest>();
        // Prefers the first component whose review scope is part_design_required, compared
        // case-insensitively, and otherwise takes the first component; with no components the
        // result is empty.
        var component = report.AssemblyComponents.FirstOrDefault(c => c.ReviewScope.Equals("part_design_required", StringComparison.OrdinalIgnoreCase))
            ?? report.AssemblyComponents.FirstOrDefault();
        if (component == null)
        {
            return result;
        }

        // Duplicate refs keep their first face, so each feature ref resolves to exactly one face;
        // keys compare case-insensitively like every other ref comparison here.
        var facesByRef = report.AssemblyFaces
            .GroupBy(FaceRef, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Ordering by priority and then Id makes the request order deterministic: unknown or
        // complex features come first, then hole, cylindrical, planar and the rest.
        var aggregateFeatures = report.FeatureGraph.Features
            .Where(f => f.FaceRefs.Count > 0)
            .Where(f => SameComponent(f, component))
            .OrderBy(f => FeatureHighlightPriority(f.Type))
            .ThenBy(f => f.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var feature in aggregateFeatures)
        {
            // Refs with no matching face are dropped silently, so a feature whose refs all miss
            // produces no request.
            var supportFaces = feature.FaceRefs
                .Select(faceRef => facesByRef.TryGetValue(faceRef, out var face) ? face : null)
                .OfType<AssemblyFaceEvidence>()
                .ToList();
            if (supportFaces.Count == 0)
            {
                continue;
            }

            // Blocker scoring uses every face in the report, not just the chosen component's
            // faces.
            var selectedView = ChooseBestObliqueFeatureView(feature, supportFaces, report.AssemblyFaces);
            // PlanId example: feature Id "Hole 1/A" becomes "feature_highlight_Hole_1_A", because
            // SanitizeId maps each non-letter, non-digit to '_' and trims underscores at both
            // ends.
            result.Add(new FeatureHighlightImageRequest
            {
                PlanId = "feature_highlight_" + SanitizeId(feature.Id),
                ComponentId = component.Id,
                InstanceName = component.InstanceName,
                DisplayName = component.DisplayName,
                ComponentPath = component.Path,
                FeatureId = feature.Id,
                FeatureType = feature.Type,
                FaceRefs = feature.FaceRefs.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Views = new List<string> { selectedView.ViewName },
                PreferredDirectionMm = Vec.Round(selectedView.Direction),
                BlockingFaceRefs = selectedView.BlockingFaceRefs,
                SelectionBasis = "feature_graph_face_refs_grouped_before_image_export"
            });
        }

        return result;
    }

    public static List<ComponentContextImageRequest> BuildComponentContextImageRequests(SectionBrepReport report)
    {
        return new List<ComponentContextImageRequest>();
    }

    public static AutoSectionImagePlan BuildAxisSectionPlan(SectionBrepReport report)
    {
        // MaxRequests = 1 limits the loop below to one request, although ChooseSectionPlaneKeys
        // returns two candidates.
        var plan = new AutoSectionImagePlan { MaxRequests = 1 };
        // The main axis comes from the cylinder face with the largest area, with the larger radius
        // breaking ties; faces need at least three axis and three axis-point components.
        var containedAxisFace = report.AssemblyFaces
            .Where(face => face.FaceKind.Equals("cylinder", StringComparison.OrdinalIgnoreCase))
            .Where(face => face.Axis.Length >= 3 && face.AxisPointMm.Length >= 3)
            .OrderByDescending(face => face.AreaMm2)
            .ThenByDescending(face => face.RadiusMm)
            .FirstOrDefault();
        if (containedAxisFace == null)
        {
            return plan;
        }

        var containedAxis = Vec.Normalize(containedAxisFace.Axis);
        // Coaxial here means the normalized axes have |dot| ≥ 0.95, within about 18° in either
        // direction; only direction is compared, not position, and the main face itself is always
        // included.
        var coaxialFaces = report.AssemblyFaces
            .Where(face => face.FaceKind.Equals("cylinder", StringComparison.OrdinalIgnoreCase))
            .Where(face => face.Axis.Length >= 3 && face.AxisPointMm.Length >= 3)
            .Where(face => Math.Abs(Vec.Dot(Vec.Normalize(face.Axis), containedAxis)) >= 0.95)
            .ToList();
        // With no internal structure the plan is returned with no requests.
        if (!HasInternalRotationalStructure(coaxialFaces))
        {
            return plan;
        }

        var componentName = string.IsNullOrWhiteSpace(containedAxisFace.ComponentDisplayName)
            ? containedAxisFace.ComponentName
            : containedAxisFace.ComponentDisplayName;
        var candidates = ChooseSectionPlaneKeys(containedAxis);
        // Example: axis (0,0,1) gives |dot| 1 for front and 0 for top and right, so right and top
        // remain, with right first by name; the single request uses plane right, normal (1,0,0),
        // origin at the axis point with zero offset, so the plane contains the axis.
        for (var index = 0; index < Math.Min(plan.MaxRequests, candidates.Count); index++)
        {
            var candidate = candidates[index];
            plan.Requests.Add(new AutoSectionImageRequest
            {
                Request = $"part_axis_center_section_{index + 1}",
                Rule = "For SLDPRT rotational parts with internal/coaxial structure, create a section plane through the main cylindrical axis.",
                Target = componentName,
                Reason = "Part input has no assembly components to hide or highlight; section evidence is generated directly from the opened part body.",
                PlaneKey = candidate.PlaneKey,
                OffsetMm = 0,
                OriginMm = Vec.Round(containedAxisFace.AxisPointMm),
                PreferredNormalMm = Vec.Round(candidate.Normal),
                PreferredContainedAxisMm = Vec.Round(containedAxis),
                SourceRefs = new List<string> { $"{containedAxisFace.ComponentName}:face#{containedAxisFace.FaceIndex}" }
            });
        }

        return plan;
    }

    public static List<string> BuildSectionViewRequests(SectionBrepReport report)
    {
        // Takes at most two requests that have a plane key and formats them as
        // "planeKey:request|target=…;reason=…". Target and reason are sanitized so that their text
        // cannot add extra ';' or '|' separators.
        return report.SectionImagePlan.Requests
            .Where(request => !string.IsNullOrWhiteSpace(request.PlaneKey))
            .Take(2)
            .Select(request => $"{request.PlaneKey}:{request.Request}|target={SanitizeMetadata(request.Target)};reason={SanitizeMetadata(request.Reason)}")
            .ToList();
    }

    /// <summary>
    /// Needs at least two coaxial faces. It is true when two distinct positive radii remain after
    /// rounding to 0.1 mm (12.0 and 12.04 both round to 12.0 and count once), or when any face's
    /// functional or surface-process role mentions hole or bore.
    /// </summary>
    private static bool HasInternalRotationalStructure(IReadOnlyList<AssemblyFaceEvidence> coaxialFaces)
    {
        if (coaxialFaces.Count < 2)
        {
            return false;
        }

        var distinctRadiusCount = coaxialFaces
            .Where(face => face.RadiusMm > 0)
            .Select(face => Math.Round(face.RadiusMm, 1))
            .Distinct()
            .Count();
        if (distinctRadiusCount >= 2)
        {
            return true;
        }

        return coaxialFaces.Any(face =>
            face.FunctionalRole.Contains("hole", StringComparison.OrdinalIgnoreCase)
            || face.FunctionalRole.Contains("bore", StringComparison.OrdinalIgnoreCase)
            || face.SurfaceProcessRole.Contains("hole", StringComparison.OrdinalIgnoreCase)
            || face.SurfaceProcessRole.Contains("bore", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sorting by |dot| between plane normal and axis puts the normal most perpendicular to the
    /// axis first, which is the plane that best contains the axis; ties break alphabetically by
    /// key.
    /// </summary>
    private static List<(string PlaneKey, double[] Normal)> ChooseSectionPlaneKeys(double[] containedAxis)
    {
        var candidates = new List<(string PlaneKey, double[] Normal)>
        {
            ("front", new[] { 0.0, 0.0, 1.0 }),
            ("top", new[] { 0.0, 1.0, 0.0 }),
            ("right", new[] { 1.0, 0.0, 0.0 })
        };
        return candidates
            .OrderBy(candidate => Math.Abs(Vec.Dot(containedAxis, candidate.Normal)))
            .ThenBy(candidate => candidate.PlaneKey, StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// Null becomes an empty string; separators are swapped and line breaks become spaces before
    /// trimming.
    /// </summary>
    private static string SanitizeMetadata(string value)
    {
        return (value ?? "")
            .Replace(';', ',')
            .Replace('|', '/')
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
    }

    /// <summary>
    /// A path match counts only when both paths are non-blank; if the paths differ or either is
    /// blank, the feature's component name is compared with the instance name.
    /// </summary>
    private static bool SameComponent(MechanicalFeature feature, AssemblyComponentSummary component)
    {
        if (!string.IsNullOrWhiteSpace(feature.ComponentPath) && !string.IsNullOrWhiteSpace(component.Path)
            && feature.ComponentPath.Equals(component.Path, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return feature.ComponentName.Equals(component.InstanceName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The checks run in order, so the first match wins: a type containing both "complex" and
    /// "hole" gets 0.
    /// </summary>
    private static int FeatureHighlightPriority(string featureType)
    {
        if (featureType.Contains("unknown", StringComparison.OrdinalIgnoreCase)
            || featureType.Contains("complex", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (featureType.Contains("hole", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (featureType.Contains("cylindrical", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        if (featureType.Contains("planar", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }
        return 4;
    }

    /// <summary>
    /// Returns the candidate with the lowest score; strict &lt; keeps the earlier candidate on
    /// ties. Without a valid target box it falls back to an isometric (1,1,1) view with no
    /// blockers.
    /// </summary>
    private static (string ViewName, double[] Direction, List<string> BlockingFaceRefs) ChooseBestObliqueFeatureView(
        MechanicalFeature feature,
        IReadOnlyList<AssemblyFaceEvidence> targetFaces,
        IReadOnlyList<AssemblyFaceEvidence> allFaces)
    {
        var targetBox = UnionBoxes(targetFaces.Select(f => f.BBoxMm));
        if (targetBox.Length < 6)
        {
            return ("isometric", new[] { 1.0, 1.0, 1.0 }, new List<string>());
        }

        var targetRefs = feature.FaceRefs.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Context faces are every other face with a full box; faces in the feature's own refs
        // never count as blockers.
        var context = allFaces
            .Where(face => !targetRefs.Contains(FaceRef(face)))
            .Where(face => face.BBoxMm.Length >= 6)
            .ToList();
        var isPlanarTarget = IsPlanarFeatureTarget(feature, targetFaces);
        var preferredViewSide = DeterminePreferredViewSide(feature, targetFaces, allFaces, targetBox);
        var candidates = BuildObliqueCandidateDirections(includeSteepPlanarObliques: false);
        candidates = EnforcePreferredViewSide(candidates, preferredViewSide, isPlanarTarget);
        // The largest projected target area over all candidates normalizes the area term, with a
        // floor of 1 to avoid dividing by tiny areas.
        var maxTargetArea = Math.Max(1.0, candidates.Select(d => ProjectBox(targetBox, d).Area).Max());
        var best = double.MaxValue;
        var bestDirection = candidates[0];
        var bestBlockers = new List<string>();
        foreach (var direction in candidates)
        {
            var projection = ProjectBox(targetBox, direction);
            var blockers = new List<(string Ref, double Score)>();
            // A larger projected target area lowers the score; planar targets weight this term
            // 0.08, all other targets 0.35.
            var score = (maxTargetArea - projection.Area) / maxTargetArea * (isPlanarTarget ? 0.08 : 0.35);
            var absDirection = direction.Select(Math.Abs).ToArray();
            var largest = Math.Max(absDirection[0], Math.Max(absDirection[1], absDirection[2]));
            var smallest = Math.Min(absDirection[0], Math.Min(absDirection[1], absDirection[2]));
            // Penalizes unequal components; for the eight normalized diagonals every |component|
            // is 1/√3, so this term is 0 for all of them.
            score += (largest - smallest) / Math.Max(largest, 0.001) * (isPlanarTarget ? 0.04 : 0.25);
            score += PreferredViewSidePenalty(direction, preferredViewSide, isPlanarTarget);
            score += StableNonPlanarAzimuthPenalty(feature, targetFaces, direction, preferredViewSide, isPlanarTarget);
            foreach (var other in context)
            {
                var proj = ProjectBox(other.BBoxMm, direction);
                var overlap = OverlapArea(projection, proj);
                if (overlap <= 0.001)
                {
                    continue;
                }
                // A face only blocks when its box reaches past the target's minimum depth along
                // the view direction.
                var depthGap = proj.MaxDepth - projection.MinDepth;
                if (depthGap <= 0)
                {
                    continue;
                }
                // Example: overlap 50, target area 200, depth gap 40 gives 50/200 × (1 + 40/200) =
                // 0.3; the depth factor is capped at 1.5 once the gap reaches 100.
                var penalty = overlap / Math.Max(projection.Area, 1.0) * (1.0 + Math.Min(depthGap, 100.0) / 200.0);
                score += penalty;
                blockers.Add((FaceRef(other), penalty));
            }
            if (score < best)
            {
                best = score;
                bestDirection = direction;
                // Keeps the eight worst blockers for the best direction so far, ordered by
                // penalty.
                bestBlockers = blockers.OrderByDescending(b => b.Score).Take(8).Select(b => b.Ref).ToList();
            }
        }
        return (ObliqueDirectionName(bestDirection), bestDirection, bestBlockers);
    }

    /// <summary>
    /// Planar when the type mentions planar, or when every target face is a plane; an empty face
    /// list counts only through the type.
    /// </summary>
    private static bool IsPlanarFeatureTarget(MechanicalFeature feature, IReadOnlyList<AssemblyFaceEvidence> targetFaces)
    {
        if (feature.Type.Contains("planar", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return targetFaces.Count > 0
            && targetFaces.All(face => face.FaceKind.Equals("plane", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the area-weighted normal of the target's plane faces when one exists. Otherwise it
    /// returns ±Y, depending on whether the target's box center lies above or below the component's
    /// box center. An empty array means no preference, and callers treat a length below 3 as that.
    /// </summary>
    private static double[] DeterminePreferredViewSide(
        MechanicalFeature feature,
        IReadOnlyList<AssemblyFaceEvidence> targetFaces,
        IReadOnlyList<AssemblyFaceEvidence> allFaces,
        double[] targetBox)
    {
        var planeNormals = targetFaces
            .Where(face => face.FaceKind.Equals("plane", StringComparison.OrdinalIgnoreCase))
            .Where(face => face.Normal.Length >= 3)
            .ToList();
        var targetNormal = WeightedAverageNormal(planeNormals);
        if (targetNormal.Length >= 3)
        {
            return targetNormal;
        }

        // Falls back to all faces with boxes when no face matches the feature's component name.
        var componentFaces = allFaces
            .Where(face => face.ComponentName.Equals(feature.ComponentName, StringComparison.OrdinalIgnoreCase))
            .Where(face => face.BBoxMm.Length >= 6)
            .ToList();
        if (componentFaces.Count == 0)
        {
            componentFaces = allFaces.Where(face => face.BBoxMm.Length >= 6).ToList();
        }

        var componentBox = UnionBoxes(componentFaces.Select(face => face.BBoxMm));
        var targetCenter = BoxCenter(targetBox);
        var componentCenter = BoxCenter(componentBox);
        if (targetCenter.Length < 3 || componentCenter.Length < 3 || componentBox.Length < 6)
        {
            return Array.Empty<double>();
        }

        var deltaY = targetCenter[1] - componentCenter[1];
        // A target centered within 0.001 mm vertically gives no side preference.
        if (Math.Abs(deltaY) < 0.001)
        {
            return Array.Empty<double>();
        }
        return deltaY > 0 ? new[] { 0.0, 1.0, 0.0 } : new[] { 0.0, -1.0, 0.0 };
    }

    /// <summary>
    /// Each normal is weighted by its area, floored at 1. Opposite normals cancel: (0,0,1) and
    /// (0,0,-1) of equal area sum to zero, giving an empty result instead of an arbitrary
    /// direction.
    /// </summary>
    private static double[] WeightedAverageNormal(IEnumerable<AssemblyFaceEvidence> faces)
    {
        var sum = new[] { 0.0, 0.0, 0.0 };
        var totalWeight = 0.0;
        foreach (var face in faces)
        {
            var normal = Vec.Normalize(face.Normal);
            if (normal.Length < 3)
            {
                continue;
            }
            var weight = Math.Max(face.AreaMm2, 1.0);
            sum = Vec.Add(sum, Vec.Mul(normal, weight));
            totalWeight += weight;
        }
        return totalWeight <= 0 || Vec.Norm(sum) < 0.000001
            ? Array.Empty<double>()
            : Vec.Normalize(sum);
    }

    /// <summary>
    /// Keeps candidates whose alignment with the preferred side lies in [0.70, 1.0] for non-planar
    /// targets or [0.30, 0.78] for planar ones. Example with side (0,1,0): a diagonal aligns at
    /// ±0.577, so non-planar filtering keeps none and returns all eight, while planar filtering
    /// keeps the four with +y.
    /// </summary>
    private static List<double[]> EnforcePreferredViewSide(
        List<double[]> candidates,
        double[] preferredViewSide,
        bool preferSteeperPlanarOblique)
    {
        if (preferredViewSide.Length < 3)
        {
            return candidates;
        }

        var preferred = Vec.Normalize(preferredViewSide);
        var minimumAlignment = preferSteeperPlanarOblique ? 0.30 : 0.70;
        var maximumAlignment = preferSteeperPlanarOblique ? 0.78 : 1.0;
        var filtered = candidates
            .Where(direction =>
            {
                var alignment = Vec.Dot(Vec.Normalize(direction), preferred);
                return alignment >= minimumAlignment && alignment <= maximumAlignment;
            })
            .ToList();
        // Planar targets retry with only the lower bound before giving up on filtering.
        if (filtered.Count == 0 && preferSteeperPlanarOblique)
        {
            filtered = candidates
                .Where(direction => Vec.Dot(Vec.Normalize(direction), preferred) >= minimumAlignment)
                .ToList();
        }
        return filtered.Count > 0 ? filtered : candidates;
    }

    /// <summary>
    /// Planar targets score best near alignment 0.45, and others best at full alignment, both
    /// scaled by 0.55. For a +y diagonal (0.577), planar gives about 0.070 and non-planar about
    /// 0.233; a -y diagonal costs non-planar about 0.867.
    /// </summary>
    private static double PreferredViewSidePenalty(double[] direction, double[] preferredViewSide, bool preferSteeperPlanarOblique)
    {
        if (preferredViewSide.Length < 3)
        {
            return 0.0;
        }
        var alignment = Vec.Dot(Vec.Normalize(direction), Vec.Normalize(preferredViewSide));
        if (preferSteeperPlanarOblique)
        {
            return Math.Abs(alignment - 0.45) * 0.55;
        }
        return (1.0 - alignment) * 0.55;
    }

    /// <summary>
    /// Applies only to non-planar targets with a cylinder, cone or other face and a side that is
    /// mostly vertical (|y| ≥ 0.5). It pulls the choice toward (1, ±2, -1), breaking ties among
    /// diagonals on the preferred side. Example: side +y and direction (1,1,-1)/√3 align at 4/√18 ≈
    /// 0.943, giving (1 − 0.943) × 0.18 ≈ 0.010.
    /// </summary>
    private static double StableNonPlanarAzimuthPenalty(
        MechanicalFeature feature,
        IReadOnlyList<AssemblyFaceEvidence> targetFaces,
        double[] direction,
        double[] preferredViewSide,
        bool isPlanarTarget)
    {
        if (isPlanarTarget || preferredViewSide.Length < 3)
        {
            return 0.0;
        }
        var hasRotationalOrFreeformTarget = targetFaces.Any(face =>
            face.FaceKind.Equals("cylinder", StringComparison.OrdinalIgnoreCase)
            || face.FaceKind.Equals("cone", StringComparison.OrdinalIgnoreCase)
            || face.FaceKind.Equals("other", StringComparison.OrdinalIgnoreCase));
        if (!hasRotationalOrFreeformTarget)
        {
            return 0.0;
        }
        var side = Vec.Normalize(preferredViewSide);
        if (side.Length < 3 || Math.Abs(side[1]) < 0.5)
        {
            return 0.0;
        }

        var yawCoordinateSide = Vec.Normalize(new[] { 1.0, side[1] >= 0.0 ? 2.0 : -2.0, -1.0 });
        var alignment = Vec.Dot(Vec.Normalize(direction), yawCoordinateSide);
        var weight = feature.Type.Contains("main_axis_cylindrical", StringComparison.OrdinalIgnoreCase) ? 0.35 : 0.18;
        return (1.0 - alignment) * weight;
    }

    private static double[] ProjectOntoPlane(double[] vector, double[] planeNormal)
    {
        var normal = Vec.Normalize(planeNormal);
        var value = Vec.Normalize(vector);
        if (normal.Length < 3 || value.Length < 3)
        {
            return Array.Empty<double>();
        }
        return Vec.Normalize(Vec.Sub(value, Vec.Mul(normal, Vec.Dot(value, normal))));
    }

    /// <summary>
    /// Builds the name from each component's sign, with zero labelled positive, and adds a ratio
    /// suffix when the magnitudes differ. (0.577,0.577,-0.577) gives oblique_xp_yp_zn; normalized
    /// (1,2,-1) gives oblique_xp_yp_zn_x1_y2_z1.
    /// </summary>
    private static string ObliqueDirectionName(double[] direction)
    {
        var ax = Math.Abs(direction.ElementAtOrDefault(0));
        var ay = Math.Abs(direction.ElementAtOrDefault(1));
        var az = Math.Abs(direction.ElementAtOrDefault(2));
        var min = Math.Max(0.001, Math.Min(ax, Math.Min(ay, az)));
        var mx = Math.Max(1, (int)Math.Round(ax / min));
        var my = Math.Max(1, (int)Math.Round(ay / min));
        var mz = Math.Max(1, (int)Math.Round(az / min));
        var baseName = $"oblique_{AxisSignLabel(direction.ElementAtOrDefault(0), "x")}_{AxisSignLabel(direction.ElementAtOrDefault(1), "y")}_{AxisSignLabel(direction.ElementAtOrDefault(2), "z")}";
        return mx == 1 && my == 1 && mz == 1 ? baseName : $"{baseName}_x{mx}_y{my}_z{mz}";
    }

    /// <summary>
    /// Produces the eight normalized cube-corner directions with x varying slowest from -1, so
    /// (-1,-1,-1)/√3 is first and becomes the default best direction.
    /// </summary>
    private static List<double[]> BuildObliqueCandidateDirections(bool includeSteepPlanarObliques)
    {
        var signs = new[] { -1.0, 1.0 };
        var candidates = new List<double[]>();
        foreach (var sx in signs)
        {
            foreach (var sy in signs)
            {
                foreach (var sz in signs)
                {
                    candidates.Add(Vec.Normalize(new[] { sx, sy, sz }));
                }
            }
        }
        return candidates;
    }

    /// <summary>
    /// Boxes are [minX, minY, minZ, maxX, maxY, maxZ]; entries shorter than six are skipped, and an
    /// empty input gives an empty array, which callers test by length.
    /// </summary>
    private static double[] UnionBoxes(IEnumerable<double[]> boxes)
    {
        var valid = boxes.Where(box => box.Length >= 6).ToList();
        if (valid.Count == 0)
        {
            return Array.Empty<double>();
        }
        return new[]
        {
            valid.Min(box => box[0]),
            valid.Min(box => box[1]),
            valid.Min(box => box[2]),
            valid.Max(box => box[3]),
            valid.Max(box => box[4]),
            valid.Max(box => box[5])
        };
    }

    private static double[] BoxCenter(double[] box)
    {
        return box.Length >= 6
            ? new[] { (box[0] + box[3]) / 2.0, (box[1] + box[4]) / 2.0, (box[2] + box[5]) / 2.0 }
            : Array.Empty<double>();
    }

    /// <summary>
    /// Builds screen axes u and v perpendicular to the view direction from a helper axis. Z
    /// replaces Y when the direction is within about 23° of ±Y (|dot| &gt; 0.92), because a cross
    /// product with a near-parallel helper degenerates. The eight corners are then projected onto
    /// u, v and the direction to get the screen extents and depth range.
    /// </summary>
    private static ProjectedBox ProjectBox(double[] box, double[] viewDirection)
    {
        var direction = Vec.Normalize(viewDirection);
        var helper = Math.Abs(Vec.Dot(direction, new[] { 0.0, 1.0, 0.0 })) > 0.92 ? new[] { 0.0, 0.0, 1.0 } : new[] { 0.0, 1.0, 0.0 };
        var u = Vec.Normalize(Vec.Cross(helper, direction));
        var v = Vec.Normalize(Vec.Cross(direction, u));
        var corners = BoxCorners(box);
        var us = corners.Select(p => Vec.Dot(p, u)).ToList();
        var vs = corners.Select(p => Vec.Dot(p, v)).ToList();
        var ds = corners.Select(p => Vec.Dot(p, direction)).ToList();
        return new ProjectedBox(us.Min(), us.Max(), vs.Min(), vs.Max(), ds.Min(), ds.Max());
    }

    /// <summary>
    /// Indexes six entries without checking, so callers pass only boxes of length six or more.
    /// </summary>
    private static List<double[]> BoxCorners(double[] box)
    {
        return new List<double[]>
        {
            new[] { box[0], box[1], box[2] },
            new[] { box[0], box[1], box[5] },
            new[] { box[0], box[4], box[2] },
            new[] { box[0], box[4], box[5] },
            new[] { box[3], box[1], box[2] },
            new[] { box[3], box[1], box[5] },
            new[] { box[3], box[4], box[2] },
            new[] { box[3], box[4], box[5] }
        };
    }

    /// <summary>
    /// The intersection of the two screen rectangles; it is 0 when they are disjoint on either
    /// axis.
    /// </summary>
    private static double OverlapArea(ProjectedBox a, ProjectedBox b)
    {
        var width = Math.Max(0.0, Math.Min(a.MaxU, b.MaxU) - Math.Max(a.MinU, b.MinU));
        var height = Math.Max(0.0, Math.Min(a.MaxV, b.MaxV) - Math.Max(a.MinV, b.MinV));
        return width * height;
    }

    /// <summary>
    /// Feature FaceRefs and axis-plan SourceRefs use this same "component:face#index" text, so
    /// lookups only succeed when the formats match exactly.
    /// </summary>
    private static string FaceRef(AssemblyFaceEvidence face)
    {
        return $"{face.ComponentName}:face#{face.FaceIndex}";
    }

    private static string SanitizeId(string value)
    {
        var chars = value.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray();
        return new string(chars).Trim('_');
    }

    /// <summary>
    /// Zero is labelled positive, so a zero component yields the "p" suffix.
    /// </summary>
    internal static string AxisSignLabel(double value, string axis)
    {
        return value >= 0 ? axis + "p" : axis + "n";
    }
}
