/*
 * Turns per-face B-rep evidence and assembly contacts into a flat list of candidate mechanical
 * features, each tagged with suggested functions, visual checks and follow-up B-rep checks.
 * Cylinders are split by a radius threshold: the smaller ones go to hole grouping and the larger
 * ones to coaxial surface groups. The largest planes, the largest non-plane, non-cylinder faces
 * and every contact are then added as single-entry features. Features are appended in a fixed
 * order: holes, cylindrical surface groups, planes, other surfaces, contacts. Fixed guidance text
 * is attached last.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Com = System.Runtime.InteropServices.ComTypes;
using SwConst = SolidWorks.Interop.swconst;

internal partial class Program
{
    /// <summary>
    /// Numbering restarts at 1 within each feature family, so ids are unique per family and depend
    /// on the sort order each loop uses.
    /// </summary>
    internal static MechanicalFeatureGraph BuildMechanicalFeatureGraph(List<AssemblyFaceEvidence> faces, List<AssemblyFaceContactEvidence> contacts, AssemblyFrameEvidence frame)
    {
        var graph = new MechanicalFeatureGraph();
        // Cylinders with a non-positive radius or an axis shorter than three components are
        // dropped here. They also miss the other-surface loop, which skips every face of kind
        // cylinder, so they yield no feature at all.
        var cylindricalFaces = faces.Where(f => f.FaceKind.Equals("cylinder", StringComparison.OrdinalIgnoreCase) && f.RadiusMm > 0 && f.Axis.Length >= 3).ToList();
        var planeFaces = faces.Where(f => f.FaceKind.Equals("plane", StringComparison.OrdinalIgnoreCase)).ToList();
        // With no usable cylinders the maximum is 0, and the limit falls back to its 12 mm floor.
        var maxRadius = cylindricalFaces.Count == 0 ? 0 : cylindricalFaces.Max(f => f.RadiusMm);
        // The hole threshold scales with the largest cylinder but never drops below 12 mm. For
        // example, a largest radius of 50 mm gives 17.5 mm, while a largest radius of 20 mm gives
        // 7, which is raised to 12.
        var holeLimit = Math.Max(12, maxRadius * 0.35);
        // The test is inclusive (<=), while the surface loop uses a strict >, so each usable
        // cylinder lands in exactly one of the two paths.
        var holeLike = cylindricalFaces.Where(f => f.RadiusMm <= holeLimit).ToList();
        var groupIndex = 0;
        foreach (var group in BuildHoleFeatureGroups(holeLike, frame))
        {
            // The index is incremented before use, so the first group gets hole_group_1.
            groupIndex++;
            // Sorting by face index fixes the order of center_points_mm and FaceRefs, independent
            // of the order the grouping returns.
            var members = group.Members.OrderBy(f => f.FaceIndex).ToList();
            // The largest-area member supplies the radius, axis and component fields for the whole
            // group. First() throws if a group has no members.
            var representative = members.OrderByDescending(f => f.AreaMm2).First();
            var adjacentPlanes = members.SelectMany(m => FindEntryFaceCandidates(m, planeFaces)).ToList();
            // Candidates gathered from all members are deduplicated by face reference, ignoring
            // case and keeping the first seen. At most 8 are kept.
            var candidateEntryFaces = adjacentPlanes
                .GroupBy(FaceRef, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(8)
                .ToList();
            // Radius and diameter come from the representative only, so members with slightly
            // different radii are reported with one value.
            var geometry = new Dictionary<string, object?>
            {
                ["radius_mm"] = Math.Round(representative.RadiusMm, 4),
                ["diameter_mm"] = Math.Round(representative.RadiusMm * 2, 4),
                ["axis"] = Vec.Round(representative.Axis),
                ["center_points_mm"] = members.Select(m => Vec.Round(m.CenterMm)).ToList(),
                ["entry_face_candidate_refs"] = candidateEntryFaces.Select(FaceRef).ToList(),
                ["member_count"] = members.Count,
                ["pattern_type"] = group.PatternType,
                ["grouping_basis"] = group.GroupingBasis
            };
            // The pattern keys below are written only when the group carries that value (vector of
            // length 3 or more, a present plane offset, or a positive radius or spacing).
            // Consumers must therefore treat them as optional.
            if (group.PatternNormal.Length >= 3) geometry["pattern_plane_normal"] = Vec.Round(group.PatternNormal);
            if (group.PatternPlaneTmm.HasValue) geometry["pattern_plane_t_mm"] = Math.Round(group.PatternPlaneTmm.Value, 3);
            if (group.PatternCenterMm.Length >= 3) geometry["pattern_center_mm"] = Vec.Round(group.PatternCenterMm);
            if (group.PatternRadiusMm > 0) geometry["pattern_radius_mm"] = Math.Round(group.PatternRadiusMm, 3);
            if (group.SpacingMm > 0) geometry["spacing_mm"] = Math.Round(group.SpacingMm, 3);
            // The id prefix is always hole_group, even when a single member makes the type
            // hole_feature.
            graph.Features.Add(new MechanicalFeature
            {
                Id = $"hole_group_{groupIndex}",
                Type = members.Count > 1 ? "hole_group" : "hole_feature",
                ComponentName = representative.ComponentName,
                ComponentDisplayName = representative.ComponentDisplayName,
                ComponentPath = representative.ComponentPath,
                ComponentFileName = representative.ComponentFileName,
                FaceRefs = members.Select(FaceRef).ToList(),
                Confidence = 0.74,
                Source = "brep_cylinder_grouping",
                PossibleFunctions = new List<string> { "fastener_hole_candidate", "port_or_pin_hole_candidate" },
                VisualObservationNeeds = new List<string>
                {
                    "confirm_hole_entry_location_in_model_images",
                    "confirm_whether_entry_has_flat_pad_or_spotface",
                    "confirm_whether_hole_is_internal_external_or_edge_near"
                },
                RequiredBrepChecks = new List<string>
                {
                    "entry_face_normal_vs_hole_axis_angle",
                    "hole_throughness_or_blind_depth",
                    "minimum_edge_clearance_to_neighbor_boundaries",
                    "spotface_or_counterbore_detection",
                    "hole_pattern_grouping_by_center_parameters"
                },
                Geometry = geometry
            });
        }
        var cylindricalSurfaceGroupIndex = 0;
        // Coaxial surfaces of one component are merged when their axis key matches and their radii
        // round to the same 0.1 mm. For example, 24.96 and 25.04 both key as 25.0. Groups are
        // ordered by total area, so group 1 is the largest.
        foreach (var group in cylindricalFaces
            .Where(f => f.RadiusMm > holeLimit)
            .GroupBy(f => $"{f.ComponentName}:{AxisKey(f.Axis)}:{Math.Round(f.RadiusMm, 1)}", StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Sum(f => f.AreaMm2)))
        {
            cylindricalSurfaceGroupIndex++;
            var members = group.OrderBy(f => f.FaceIndex).ToList();
            // The largest member's axis decides the main-axis test and supplies the reported
            // radius and axis point.
            var rep = members.OrderByDescending(f => f.AreaMm2).First();
            // The 0.85 value is passed as the parallelism tolerance against the frame's shaft
            // axis. The result switches both the type and the list of possible functions.
            var isMainAxis = IsAxisParallel(rep.Axis, frame.ShaftAxisMm, 0.85);
            graph.Features.Add(new MechanicalFeature
            {
                Id = $"cylindrical_surface_group_{cylindricalSurfaceGroupIndex}",
                Type = isMainAxis ? "main_axis_cylindrical_surface_group" : "cylindrical_surface_group",
                ComponentName = rep.ComponentName,
                ComponentDisplayName = rep.ComponentDisplayName,
                ComponentPath = rep.ComponentPath,
                ComponentFileName = rep.ComponentFileName,
                FaceRefs = members.Select(FaceRef).ToList(),
                Confidence = 0.70,
                Source = "brep_cylinder_grouping",
                PossibleFunctions = isMainAxis ? new List<string> { "bearing_or_hinge_seat_candidate", "internal_cylindrical_surface_candidate", "shell_arc_candidate" } : new List<string> { "outer_shell_candidate", "boss_or_side_cylindrical_surface_candidate" },
                VisualObservationNeeds = new List<string>
                {
                    "confirm_internal_or_external_side_from_images",
                    "confirm_if_surface_looks_like_precision_seat_or_cast_shell"
                },
                RequiredBrepChecks = new List<string>
                {
                    "internal_external_classification",
                    "tool_access_direction_and_surrounding_wall_clearance",
                    "surface_continuity_and_interruption"
                },
                Geometry =
                {
                    ["radius_mm"] = Math.Round(rep.RadiusMm, 4),
                    ["diameter_mm"] = Math.Round(rep.RadiusMm * 2, 4),
                    ["axis"] = Vec.Round(rep.Axis),
                    ["axis_point_mm"] = Vec.Round(rep.AxisPointMm),
                    ["total_area_mm2"] = Math.Round(members.Sum(m => m.AreaMm2), 3),
                    ["member_count"] = members.Count
                }
            });
        }
        var planeIndex = 0;
        // Only the ten largest planes become features, one per face. Smaller planes still serve as
        // entry-face candidates for holes above.
        foreach (var face in planeFaces.OrderByDescending(f => f.AreaMm2).Take(10))
        {
            planeIndex++;
            graph.Features.Add(new MechanicalFeature
            {
                Id = $"planar_surface_candidate_{planeIndex}",
                Type = "planar_pad_step_or_face_candidate",
                ComponentName = face.ComponentName,
                ComponentDisplayName = face.ComponentDisplayName,
                ComponentPath = face.ComponentPath,
                ComponentFileName = face.ComponentFileName,
                FaceRefs = new List<string> { FaceRef(face) },
                Confidence = 0.62,
                Source = "brep_plane_face",
                PossibleFunctions = new List<string> { "mounting_pad_candidate", "step_face_candidate", "datum_or_machined_face_candidate" },
                VisualObservationNeeds = new List<string>
                {
                    "confirm_whether_face_is_visible_as_real_plane_or_projection",
                    "confirm_if_face_contacts_other_parts_or appears as mounting pad"
                },
                RequiredBrepChecks = new List<string>
                {
                    "adjacency_to_nonmachined_regions",
                    "contact_or_fit_evidence",
                    "local_height_difference_to_surrounding_faces"
                },
                Geometry = { ["area_mm2"] = Math.Round(face.AreaMm2, 3), ["normal"] = Vec.Round(face.Normal), ["center_mm"] = Vec.Round(face.CenterMm), ["bbox_mm"] = Vec.Round(face.BBoxMm) }
            });
        }
        // Any face kind other than plane or cylinder lands here, ignoring case.
        var unknownSurfaceIndex = 0;
        foreach (var face in faces
            .Where(f => !f.FaceKind.Equals("plane", StringComparison.OrdinalIgnoreCase) && !f.FaceKind.Equals("cylinder", StringComparison.OrdinalIgnoreCase))
            .Where(f => f.AreaMm2 >= 5)
            .OrderByDescending(f => f.AreaMm2)
            .Take(24))
        {
            unknownSurfaceIndex++;
            graph.Features.Add(new MechanicalFeature
            {
                Id = $"complex_unknown_surface_candidate_{unknownSurfaceIndex}",
                Type = "complex_unknown_surface_candidate",
                ComponentName = face.ComponentName,
                ComponentDisplayName = face.ComponentDisplayName,
                ComponentPath = face.ComponentPath,
                ComponentFileName = face.ComponentFileName,
                FaceRefs = new List<string> { FaceRef(face) },
                Confidence = 0.58,
                Source = "brep_other_face",
                PossibleFunctions = new List<string> { "transition_surface_candidate", "partial_bore_or_non_cylindrical_hole_boundary_candidate", "machining_risk_surface_candidate" },
                VisualObservationNeeds = new List<string>
                {
                    "highlight_face_to_identify_real_surface_shape",
                    "confirm_if_surface_is_chamfer_fillet_cone_partial_bore_or_freeform_transition",
                    "confirm_tool_access_and_adjacent_boundary_from_best_view"
                },
                RequiredBrepChecks = new List<string>
                {
                    "unknown_surface_visual_grounding",
                    "edge_loop_or_arc_boundary_extraction_needed",
                    "adjacent_surface_transition_and_tool_access_check"
                },
                Geometry =
                {
                    ["face_kind"] = face.FaceKind,
                    ["area_mm2"] = Math.Round(face.AreaMm2, 3),
                    ["center_mm"] = Vec.Round(face.CenterMm),
                    ["bbox_mm"] = Vec.Round(face.BBoxMm),
                    ["orientation_role"] = face.OrientationRole,
                    ["functional_role"] = face.FunctionalRole,
                    ["surface_process_role"] = face.SurfaceProcessRole
                }
            });
        }
        var contactIndex = 0;
        // Each contact yields exactly one feature, with no filtering or deduplication, so this
        // count equals the contact list length.
        foreach (var contact in contacts)
        {
            contactIndex++;
            graph.Features.Add(new MechanicalFeature
            {
                Id = $"assembly_contact_feature_{contactIndex}",
                Type = contact.ContactKind,
                ComponentName = $"{contact.ComponentA}|{contact.ComponentB}",
                ComponentDisplayName = $"{contact.ComponentDisplayNameA}|{contact.ComponentDisplayNameB}",
                ComponentPath = $"{contact.ComponentPathA}|{contact.ComponentPathB}",
                ComponentFileName = $"{contact.ComponentFileNameA}|{contact.ComponentFileNameB}",
                FaceRefs = new List<string> { $"{contact.ComponentA}:face#{contact.FaceA}", $"{contact.ComponentB}:face#{contact.FaceB}" },
                Confidence = contact.Confidence,
                Source = "brep_assembly_face_contact",
                PossibleFunctions = new List<string> { "fit_contact_candidate", "locating_or_support_contact_candidate" },
                VisualObservationNeeds = new List<string>
                {
                    "confirm_external_accessibility_around_contact",
                    "confirm_relation_context_in_standard_or_section_images"
                },
                RequiredBrepChecks = new List<string>
                {
                    "clearance_or_gap_near_contact",
                    "contact_overlap_area",
                    "coaxiality_or_face_parallelism"
                },
                Geometry =
                {
                    ["gap_mm"] = contact.GapMm,
                    ["mate_role"] = contact.MateRole,
                    ["component_a"] = contact.ComponentA,
                    ["component_b"] = contact.ComponentB,
                    ["component_a_file"] = contact.ComponentFileNameA,
                    ["component_b_file"] = contact.ComponentFileNameB,
                    ["center_a_mm"] = Vec.Round(contact.CenterA),
                    ["center_b_mm"] = Vec.Round(contact.CenterB),
                    ["axis_a"] = Vec.Round(contact.AxisA),
                    ["axis_b"] = Vec.Round(contact.AxisB)
                }
            });
        }
        // This fixed text tells downstream consumers how to weigh image evidence against these
        // B-rep features.
        graph.FusionGuidance = new List<string>
        {
            "Image observations should propose global layout, accessibility, internal/external side, and mechanical intent.",
            "B-rep features should confirm face type, radius, axis, area, centers, candidate entry faces, and contact facts.",
            "A diagnosis should cite both image observations and feature ids when both are available.",
            "If image and B-rep evidence suggest different meanings, keep the issue as uncertain and request an additional standard/context image or computed B-rep check."
        };
        return graph;
    }
}
