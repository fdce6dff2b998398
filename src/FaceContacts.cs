/*
 * Classifies the faces of assembly components and finds candidate contacts between faces of two
 * components. BuildFaceInventory flattens every component's faces into rounded records that carry
 * orientation, functional and process roles. It prefers a process annotation from a
 * caller-supplied lookup keyed by FaceProcessKey over the geometry-only one from
 * AnnotateFaceProcess. DetectPlanarFaceContact and DetectCylindricalFaceContactWithReason pass
 * each face pair through staged gates (kind, parallelism, gap, overlap, trimmed-patch
 * verification), and only a pair that clears every gate gets contact evidence, with a mate role
 * from CalculateMateRole and process fields from ResolveProcessAnnotation. All roles come from
 * component Category strings and the frame's vertical and shaft axes. DetectCoaxialGroups greedily
 * clusters cylinder faces that share an axis.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal partial class Program
{
    /// <summary>
    /// Produces one record per face of every component, sorted by component name
    /// (case-insensitive), then by face index. An empty component list gives an empty list. Numeric
    /// fields are rounded here, so consumers see 3 or 4 decimals rather than raw geometry values.
    /// </summary>
    internal static List<AssemblyFaceEvidence> BuildFaceInventory(List<ComponentEvidence> components, AssemblyFrameEvidence frame, Dictionary<string, FaceProcessAnnotation> contactProcessLookup)
    {
        return components
            .SelectMany(component => component.Faces.Select(face =>
            {
                FaceProcessAnnotation baseProcess = AnnotateFaceProcess(component, face, frame);
                // The geometry-only annotation is always computed, but a lookup hit replaces it
                // entirely: all four process fields come from one source. For component "Housing1"
                // face 7 the probe key is "Housing1|7", so the lookup must be built with the same
                // FaceProcessKey format.
                FaceProcessAnnotation effectiveProcess = contactProcessLookup.TryGetValue(FaceProcessKey(component.Name, face.FaceIndex), out FaceProcessAnnotation? contactProcess)
                    ? contactProcess
                    : baseProcess;

                return new AssemblyFaceEvidence
                {
                    ComponentName = component.Name,
                    ComponentDisplayName = BuildDisplayName(component.Name, component.Path),
                    ComponentPath = component.Path,
                    ComponentFileName = string.IsNullOrWhiteSpace(component.Path) ? "" : Path.GetFileName(component.Path),
                    ComponentCategory = component.Category,
                    FaceIndex = face.FaceIndex,
                    FaceKind = face.Kind,
                    AreaMm2 = Math.Round(face.AreaMm2, 3),
                    CenterMm = Vec.Round(face.CenterMm),
                    BBoxMm = face.Box.ToArrayRounded(),
                    Normal = Vec.Round(face.Normal),
                    RootPointMm = Vec.Round(face.RootPointMm),
                    AxisPointMm = Vec.Round(face.AxisPointMm),
                    Axis = Vec.Round(face.Axis),
                    RadiusMm = Math.Round(face.RadiusMm, 4),
                    DiameterMm = Math.Round(face.RadiusMm * 2.0, 4),
                    OrientationRole = CalculateOrientationRole(face, frame),
                    FunctionalRole = CalculateFunctionalRole(component, face, frame),
                    SurfaceProcessRole = effectiveProcess.SurfaceProcessRole,
                    ProcessConfidence = effectiveProcess.ProcessConfidence,
                    ProcessBasis = effectiveProcess.ProcessBasis,
                    MachiningScope = effectiveProcess.MachiningScope
                };
            }))
            .OrderBy(f => f.ComponentName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.FaceIndex)
            .ToList();
    }

    /// <summary>
    /// Returns null at the first gate a pair fails: both faces planar with normal and root point,
    /// normals nearly parallel, planes within 0.15 mm, box overlap of at least 1 mm², then
    /// trimmed-patch verification. Only a pair that passes all of them yields evidence.
    /// </summary>
    internal static AssemblyFaceContactEvidence? DetectPlanarFaceContact(
        ComponentEvidence a,
        FaceEvidence af,
        ComponentEvidence b,
        FaceEvidence bf,
        AssemblyFrameEvidence frame)
    {
        // Root points and normals are dereferenced below, so a face missing either cannot be
        // tested and is rejected rather than guessed.
        if (af.Kind != "plane" || bf.Kind != "plane" || af.Normal is null || bf.Normal is null || af.RootPointMm is null || bf.RootPointMm is null)
            return null;

        // The sign is kept because it feeds the opposite-normal bonus later. The absolute test
        // lets same-direction and facing normals through. For unit normals, 0.985 accepts angles
        // within about 10 degrees of parallel or antiparallel.
        double parallelDot = Vec.Dot(af.Normal, bf.Normal);
        if (Math.Abs(parallelDot) < 0.985)
            return null;

        // The gap is the distance of b's root point from a's plane, measured along a's normal
        // only, so the test is not symmetric when the normals differ slightly. Roots offset by (0,
        // 0, 0.1) with normal (0, 0, 1) give 0.1 mm, which passes.
        double planeDistance = Math.Abs(Vec.Dot(Vec.Sub(bf.RootPointMm, af.RootPointMm), af.Normal));
        if (planeDistance > 0.15)
            return null;

        (double overlapArea, _, _) = PlanarOverlapArea(af.Box, bf.Box, af.Normal);
        // The overlap area comes from the two faces' bounding boxes and a's normal. It is a coarse
        // pre-filter; anything under 1 mm² is dropped before the more expensive trimmed-patch
        // check.
        if (overlapArea < 1.0)
            return null;

        // Boxes overlap for faces whose trimmed boundaries never touch, so only a verified overlap
        // of the tessellated trimmed domains counts as contact.
        TrimmedPatchVerification planarVerification = VerifyTrimmedPlanarPatches(af, bf);
        if (!planarVerification.Verified)
            return null;

        double oppositeBonus = parallelDot < -0.985 ? 0.1 : 0.0;
        // Facing normals (dot below -0.985) earn a 0.1 bonus, the gap costs 0.2 per mm, and the
        // overlap measure adds up to 0.1 once it reaches 2500 mm². Example: facing, gap 0.1,
        // measure 3000 gives 0.78 + 0.1 - 0.02 + 0.1 = 0.96. A zero gap would give 0.98, which is
        // clamped to 0.97.
        double confidence = Math.Clamp(0.78 + oppositeBonus - (planeDistance * 0.2) + (Math.Min(planarVerification.OverlapMeasure, 2500.0) / 25000.0), 0.0, 0.97);

        // The Id orders A before B, so swapping the arguments yields a different Id for the same
        // pair. Each process field recomputes the mate role and annotation from the same inputs,
        // so the A and B fields stay mutually consistent.
        return new AssemblyFaceContactEvidence
        {
            Id = $"contact_{Slug(a.Name)}_face_{af.FaceIndex}__{Slug(b.Name)}_face_{bf.FaceIndex}",
            ContactKind = "planar_face_contact_candidate",
            ComponentA = a.Name,
            ComponentDisplayNameA = BuildDisplayName(a.Name, a.Path),
            ComponentPathA = a.Path,
            ComponentFileNameA = string.IsNullOrWhiteSpace(a.Path) ? "" : Path.GetFileName(a.Path),
            ComponentCategoryA = a.Category,
            FaceA = af.FaceIndex,
            FaceKindA = af.Kind,
            ComponentB = b.Name,
            ComponentDisplayNameB = BuildDisplayName(b.Name, b.Path),
            ComponentPathB = b.Path,
            ComponentFileNameB = string.IsNullOrWhiteSpace(b.Path) ? "" : Path.GetFileName(b.Path),
            ComponentCategoryB = b.Category,
            FaceB = bf.FaceIndex,
            FaceKindB = bf.Kind,
            MateRole = CalculateMateRole(a, af, b, bf, "planar", frame),
            FaceRoleA = CalculateFaceRole(a, af, "planar", frame),
            FaceRoleB = CalculateFaceRole(b, bf, "planar", frame),
            OrientationRoleA = CalculateOrientationRole(af, frame),
            OrientationRoleB = CalculateOrientationRole(bf, frame),
            SurfaceProcessRoleA = ResolveProcessAnnotation(a, af, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).SurfaceProcessRole,
            SurfaceProcessRoleB = ResolveProcessAnnotation(b, bf, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).SurfaceProcessRole,
            ProcessConfidenceA = ResolveProcessAnnotation(a, af, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).ProcessConfidence,
            ProcessConfidenceB = ResolveProcessAnnotation(b, bf, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).ProcessConfidence,
            ProcessBasisA = ResolveProcessAnnotation(a, af, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).ProcessBasis,
            ProcessBasisB = ResolveProcessAnnotation(b, bf, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).ProcessBasis,
            MachiningScopeA = ResolveProcessAnnotation(a, af, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).MachiningScope,
            MachiningScopeB = ResolveProcessAnnotation(b, bf, "planar", CalculateMateRole(a, af, b, bf, "planar", frame)).MachiningScope,
            GapMm = Math.Round(planeDistance, 4),
            NormalDot = Math.Round(parallelDot, 4),
            OverlapMeasureMm2 = Math.Round(planarVerification.OverlapMeasure, 3),
            TrimmedPatchVerified = true,
            VerificationStatus = "trimmed_interface_confirmed",
            VerificationMethod = planarVerification.Method,
            VerificationSampleHits = planarVerification.SampleHits,
            VerificationMinDistanceMm = Math.Round(planarVerification.MinDistanceMm, 4),
            Confidence = Math.Round(confidence, 3),
            Evidence = "coplanar/opposite planar faces with verified overlap between tessellated trimmed face domains",
            CenterA = Vec.Round(af.CenterMm),
            CenterB = Vec.Round(bf.CenterMm),
            NormalA = Vec.Round(af.Normal),
            NormalB = Vec.Round(bf.Normal),
            BBoxA = af.Box.ToArrayRounded(),
            BBoxB = bf.Box.ToArrayRounded(),
            RuntimeFaceA = af.RuntimeFace,
            RuntimeFaceB = bf.RuntimeFace
        };
    }

    /// <summary>
    /// Same detection as the WithReason variant, for callers that do not need to know why a pair
    /// was rejected.
    /// </summary>
    internal static AssemblyFaceContactEvidence? DetectCylindricalFaceContact(
        ComponentEvidence a,
        FaceEvidence af,
        ComponentEvidence b,
        FaceEvidence bf,
        AssemblyFrameEvidence frame)
    {
        return DetectCylindricalFaceContactWithReason(a, af, b, bf, frame, out _);
    }

    /// <summary>
    /// On success rejectReason stays empty. On failure it names the first gate that failed, or
    /// carries the verification method string when trimmed-patch verification rejects the pair.
    /// </summary>
    internal static AssemblyFaceContactEvidence? DetectCylindricalFaceContactWithReason(
        ComponentEvidence a,
        FaceEvidence af,
        ComponentEvidence b,
        FaceEvidence bf,
        AssemblyFrameEvidence frame,
        out string rejectReason)
    {
        rejectReason = "";
        // Axis point, axis and radius are all used below, so a face lacking any of them cannot be
        // compared.
        if (af.Kind != "cylinder" || bf.Kind != "cylinder" || af.Axis is null || bf.Axis is null || af.AxisPointMm is null || bf.AxisPointMm is null)
        {
            rejectReason = "not_cylinder_or_axis_missing";
            return null;
        }

        // The absolute value accepts opposite axis directions. For unit axes, 0.9999 allows only
        // about 0.8 degrees between the axes, far stricter than the planar test.
        double axisDot = Math.Abs(Vec.Dot(af.Axis, bf.Axis));
        if (axisDot < 0.9999)
        {
            rejectReason = "axis_not_parallel";
            return null;
        }

        // Offset is the distance from b's axis point to a's axis line. Both the offset and the
        // radius difference must be at most 0.15 mm, so a 20 mm shaft in a 20.1 mm bore passes and
        // one in a 20.2 mm bore does not.
        double axisDistance = DistancePointToAxis(af.AxisPointMm, af.Axis, bf.AxisPointMm);
        double radiusDelta = Math.Abs(af.RadiusMm - bf.RadiusMm);
        if (axisDistance > 0.15 || radiusDelta > 0.15)
        {
            rejectReason = "axis_or_radius_gap";
            return null;
        }

        (double aMin, double aMax) = AxisInterval(af.Box, af.Axis);
        (double bMin, double bMax) = AxisInterval(bf.Box, af.Axis);
        // Both boxes are reduced to intervals along a's axis by AxisInterval, and their
        // intersection length must exceed 0.05 mm. Intervals [0, 20] and [19.97, 40] overlap by
        // 0.03 and are rejected.
        double overlap = Math.Min(aMax, bMax) - Math.Max(aMin, bMin);
        if (overlap <= 0.05)
        {
            rejectReason = "axial_range_no_overlap";
            return null;
        }

        // Coaxial faces with overlapping axial ranges can still occupy disjoint angular sectors,
        // so the trimmed patches must confirm an actual intersection.
        TrimmedPatchVerification verification = VerifyTrimmedCylindricalPatches(af, bf);
        if (!verification.Verified)
        {
            rejectReason = verification.Method;
            return null;
        }

        // Offset and radius difference each cost 0.15 per mm, and axial overlap adds up to 0.1 at
        // 50 mm. Example: offset 0.05, difference 0.1, overlap 30 gives 0.8 - 0.0075 - 0.015 +
        // 0.06 = 0.8375. Given the gates above, the result always lies between about 0.755 and
        // 0.9.
        double confidence = Math.Clamp(0.8 - (axisDistance * 0.15) - (radiusDelta * 0.15) + (Math.Min(overlap, 50.0) / 500.0), 0.0, 0.98);

        // GapMm reports the larger of the axis offset and radius difference. NormalDot takes the
        // verification's representative dot when it is finite and otherwise falls back to the axis
        // alignment.
        return new AssemblyFaceContactEvidence
        {
            Id = $"contact_{Slug(a.Name)}_face_{af.FaceIndex}__{Slug(b.Name)}_face_{bf.FaceIndex}",
            ContactKind = "cylindrical_coaxial_fit_candidate",
            ComponentA = a.Name,
            ComponentDisplayNameA = BuildDisplayName(a.Name, a.Path),
            ComponentPathA = a.Path,
            ComponentFileNameA = string.IsNullOrWhiteSpace(a.Path) ? "" : Path.GetFileName(a.Path),
            ComponentCategoryA = a.Category,
            FaceA = af.FaceIndex,
            FaceKindA = af.Kind,
            ComponentB = b.Name,
            ComponentDisplayNameB = BuildDisplayName(b.Name, b.Path),
            ComponentPathB = b.Path,
            ComponentFileNameB = string.IsNullOrWhiteSpace(b.Path) ? "" : Path.GetFileName(b.Path),
            ComponentCategoryB = b.Category,
            FaceB = bf.FaceIndex,
            FaceKindB = bf.Kind,
            MateRole = CalculateMateRole(a, af, b, bf, "cylindrical", frame),
            FaceRoleA = CalculateFaceRole(a, af, "cylindrical", frame),
            FaceRoleB = CalculateFaceRole(b, bf, "cylindrical", frame),
            OrientationRoleA = CalculateOrientationRole(af, frame),
            OrientationRoleB = CalculateOrientationRole(bf, frame),
            SurfaceProcessRoleA = ResolveProcessAnnotation(a, af, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).SurfaceProcessRole,
            SurfaceProcessRoleB = ResolveProcessAnnotation(b, bf, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).SurfaceProcessRole,
            ProcessConfidenceA = ResolveProcessAnnotation(a, af, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).ProcessConfidence,
            ProcessConfidenceB = ResolveProcessAnnotation(b, bf, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).ProcessConfidence,
            ProcessBasisA = ResolveProcessAnnotation(a, af, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).ProcessBasis,
            ProcessBasisB = ResolveProcessAnnotation(b, bf, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).ProcessBasis,
            MachiningScopeA = ResolveProcessAnnotation(a, af, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).MachiningScope,
            MachiningScopeB = ResolveProcessAnnotation(b, bf, "cylindrical", CalculateMateRole(a, af, b, bf, "cylindrical", frame)).MachiningScope,
            GapMm = Math.Round(Math.Max(axisDistance, radiusDelta), 4),
            NormalDot = Math.Round(double.IsFinite(verification.RepresentativeNormalDot) ? verification.RepresentativeNormalDot : axisDot, 4),
            RadiusAmm = Math.Round(af.RadiusMm, 4),
            RadiusBmm = Math.Round(bf.RadiusMm, 4),
            AxisDistanceMm = Math.Round(axisDistance, 4),
            AxialOverlapMm = Math.Round(overlap, 3),
            OverlapMeasureMm2 = Math.Round(verification.OverlapMeasure, 3),
            TrimmedPatchVerified = true,
            VerificationStatus = verification.Status,
            VerificationMethod = verification.Method,
            VerificationSampleHits = verification.SampleHits,
            VerificationMinDistanceMm = Math.Round(verification.MinDistanceMm, 4),
            Confidence = Math.Round(confidence, 3),
            Evidence = "coaxial cylindrical faces with compatible radius and at least one 2 mm axial slice whose SolidWorks-trimmed angular intervals intersect",
            CenterA = Vec.Round(af.CenterMm),
            CenterB = Vec.Round(bf.CenterMm),
            AxisA = Vec.Round(af.Axis),
            AxisB = Vec.Round(bf.Axis),
            BBoxA = af.Box.ToArrayRounded(),
            BBoxB = bf.Box.ToArrayRounded(),
            RuntimeFaceA = af.RuntimeFace,
            RuntimeFaceB = bf.RuntimeFace
        };
    }

    /// <summary>
    /// Applies the same geometric gates as DetectCylindricalFaceContactWithReason, with the same
    /// thresholds, but skips trimmed-patch verification and builds nothing. Changing a threshold in
    /// one without the other makes the two disagree about which pairs overlap.
    /// </summary>
    internal static bool HasOverlappingCylindrical(FaceEvidence af, FaceEvidence bf)
    {
        if (af.Kind != "cylinder" || bf.Kind != "cylinder" || af.Axis is null || bf.Axis is null || af.AxisPointMm is null || bf.AxisPointMm is null)
        {
            return false;
        }

        double axisDot = Math.Abs(Vec.Dot(af.Axis, bf.Axis));
        if (axisDot < 0.9999)
            return false;

        double axisDistance = DistancePointToAxis(af.AxisPointMm, af.Axis, bf.AxisPointMm);
        double radiusDelta = Math.Abs(af.RadiusMm - bf.RadiusMm);
        if (axisDistance > 0.15 || radiusDelta > 0.15)
            return false;

        (double aMin, double aMax) = AxisInterval(af.Box, af.Axis);
        (double bMin, double bMax) = AxisInterval(bf.Box, af.Axis);
        double overlap = Math.Min(aMax, bMax) - Math.Max(aMin, bMin);
        return overlap > 0.05;
    }

    /// <summary>
    /// Derives the mate role from the two component categories only; the faces and frame do not
    /// affect the result. Comparisons are exact and case-sensitive, so a category such as "Housing"
    /// matches none of the rules.
    /// </summary>
    internal static string CalculateMateRole(
        ComponentEvidence a,
        FaceEvidence af,
        ComponentEvidence b,
        FaceEvidence bf,
        string contactKind,
        AssemblyFrameEvidence frame)
    {
        // A housing pair requires both sides to be housings, while the end cap and inspection
        // cover flags need only one side.
        bool pairIsHousing = a.Category == "housing" && b.Category == "housing";
        bool pairHasEndCap = a.Category == "end_cap" || b.Category == "end_cap";
        bool pairHasInspectionCover = a.Category == "inspection_cover" || b.Category == "inspection_cover";

        // For cylinders, an end cap paired with a housing takes precedence; a pair with both an
        // end cap and a housing can never be a housing pair anyway. An end cap meeting another end
        // cap falls through to the generic cylindrical fit.
        if (contactKind == "cylindrical")
        {
            if (pairHasEndCap && (a.Category == "housing" || b.Category == "housing"))
                return "end_cap_register_fit";
            if (pairIsHousing)
                return "split_housing_bearing_seat_alignment";
            return "cylindrical_fit";
        }

        // For planes, the check order is housing pair, then end cap with housing, then inspection
        // cover with housing. An inspection cover meeting an end cap, with no housing involved,
        // becomes the generic planar mating face.
        if (pairIsHousing)
            return "housing_split_joint";
        if (pairHasEndCap && (a.Category == "housing" || b.Category == "housing"))
            return "end_cap_mounting_face";
        if (pairHasInspectionCover && (a.Category == "housing" || b.Category == "housing"))
            return "inspection_cover_mounting_face";
        return "planar_mating_face";
    }

    /// <summary>
    /// The annotation depends solely on mateRole; the component, face and contact kind arguments do
    /// not influence the result. Each call builds a new instance. Unrecognised roles get a
    /// medium-confidence default whose basis text embeds the role name.
    /// </summary>
    internal static FaceProcessAnnotation ResolveProcessAnnotation(
        ComponentEvidence component,
        FaceEvidence face,
        string contactKind,
        string mateRole)
    {
        return mateRole switch
        {
            "end_cap_register_fit" => new FaceProcessAnnotation
            {
                SurfaceProcessRole = "precision_machined_mating_surface",
                ProcessConfidence = "high",
                ProcessBasis = "end cap register fit: functional locating cylindrical interface",
                MachiningScope = "full_contact_face"
            },
            "split_housing_bearing_seat_alignment" => new FaceProcessAnnotation
            {
                SurfaceProcessRole = "precision_machined_bearing_seat_surface",
                ProcessConfidence = "high",
                ProcessBasis = "split housing bearing seat alignment: bearing-seat bore is a precision machined surface",
                MachiningScope = "full_contact_face"
            },
            "housing_split_joint" => new FaceProcessAnnotation
            {
                SurfaceProcessRole = "machined_split_joint_surface",
                ProcessConfidence = "high",
                ProcessBasis = "upper/lower housing split joint requires flatness and repeatable assembly accuracy",
                MachiningScope = "full_contact_face_or_local_joint_pad"
            },
            "end_cap_mounting_face" => new FaceProcessAnnotation
            {
                SurfaceProcessRole = "machined_mounting_surface",
                ProcessConfidence = "high",
                ProcessBasis = "end cap flange mounting face: functional support/sealing/positioning interface",
                MachiningScope = "contact_patch_or_local_boss"
            },
            "inspection_cover_mounting_face" => new FaceProcessAnnotation
            {
                SurfaceProcessRole = "machined_cover_mounting_surface",
                ProcessConfidence = "medium_high",
                ProcessBasis = "inspection cover mounting face: cover support/sealing interface; local pad preferred over full large surface",
                MachiningScope = "contact_patch_or_local_boss"
            },
            "cylindrical_fit" => new FaceProcessAnnotation
            {
                SurfaceProcessRole = "machined_cylindrical_fit_surface",
                ProcessConfidence = "medium_high",
                ProcessBasis = "coaxial cylindrical fit candidate",
                MachiningScope = "full_contact_face"
            },
            _ => new FaceProcessAnnotation
            {
                SurfaceProcessRole = "machined_surface_candidate",
                ProcessConfidence = "medium",
                ProcessBasis = $"{mateRole}: contact is evidence, but process role needs tolerance/PMI or functional confirmation",
                MachiningScope = "contact_patch_unknown"
            }
        };
    }

    /// <summary>
    /// Geometry-only annotation used when no contact evidence exists. Explicit functional roles are
    /// checked first, then horizontal housing planes, then any cylinder with positive radius, and
    /// finally an unknown fallback. Confidence here never exceeds "medium".
    /// </summary>
    internal static FaceProcessAnnotation AnnotateFaceProcess(
        ComponentEvidence component,
        FaceEvidence face,
        AssemblyFrameEvidence frame)
    {
        string functionalRole = CalculateFunctionalRole(component, face, frame);
        string orientationRole = CalculateOrientationRole(face, frame);

        switch (functionalRole)
        {
            // Bores on a housing or end cap that run roughly along the shaft axis are treated as
            // likely machined, but only at medium confidence, since no contact has confirmed them.
            case "housing_bearing_seat_or_bore":
            case "end_cap_register_or_bore":
                return new FaceProcessAnnotation
                {
                    SurfaceProcessRole = "machined_surface_candidate",
                    ProcessConfidence = "medium",
                    ProcessBasis = $"{functionalRole}: precision role inferred from geometry/category, but no explicit contact or PMI evidence",
                    MachiningScope = "full_functional_face"
                };
            case "housing_side_wall_face" when component.Category == "housing" && face.Kind == "plane":
                return new FaceProcessAnnotation
                {
                    SurfaceProcessRole = "unmachined_cast_surface_candidate",
                    ProcessConfidence = "medium",
                    ProcessBasis = "large housing side face without contact/fit evidence is likely cast surface rather than machined surface",
                    MachiningScope = "not_applicable"
                };
            default:
                break;
        }

        // Only housing planes facing up or down reach this point, because housing side walls
        // already returned above. These stay low confidence, since a large horizontal face may be
        // machined only at local pads.
        bool horizontalHousingFace = component.Category == "housing"
            && face.Kind == "plane"
            && (orientationRole is "upward_facing_face" or "downward_facing_face");

        // Cylinders reaching this branch are those not already classed as shaft-axis bores on a
        // housing or end cap. A zero or negative radius drops to the unknown fallback.
        return horizontalHousingFace
            ? new FaceProcessAnnotation
            {
                SurfaceProcessRole = "unknown_process_surface",
                ProcessConfidence = "low",
                ProcessBasis = "horizontal housing face may contain local machined pads, but full-face machining cannot be inferred without contact/pad evidence",
                MachiningScope = "unknown_local_pad_or_full_face"
            }
            : face.Kind == "cylinder" && face.RadiusMm > 0.0
                ? new FaceProcessAnnotation
                {
                    SurfaceProcessRole = "machined_feature_candidate",
                    ProcessConfidence = "low",
                    ProcessBasis = "cylindrical hole/boss feature is often produced by machining, but functional precision role is not confirmed",
                    MachiningScope = "feature_surface"
                }
                : new FaceProcessAnnotation
                {
                    SurfaceProcessRole = "unknown_process_surface",
                    ProcessConfidence = "low",
                    ProcessBasis = "no contact, fit, support, sealing, locating, tolerance or PMI evidence",
                    MachiningScope = "unknown"
                };
    }

    internal static string FaceProcessKey(string componentName, int faceIndex) => $"{componentName}|{faceIndex}";

    /// <summary>
    /// Orders the confidence labels used by the annotations from 4 for "high" down to 1 for "low".
    /// Null or any other string ranks 0, below "low".
    /// </summary>
    internal static int ConfidenceRank(string? confidence) => confidence switch
    {
        "high" => 4,
        "medium_high" => 3,
        "medium" => 2,
        "low" => 1,
        _ => 0
    };

    /// <summary>
    /// Cylindrical contacts are labelled by category alone. Planar contacts combine category with
    /// the face's orientation; for example, a housing face with normal along the vertical axis
    /// becomes "housing_top_or_support_face".
    /// </summary>
    internal static string CalculateFaceRole(
        ComponentEvidence component,
        FaceEvidence face,
        string contactKind,
        AssemblyFrameEvidence frame)
    {
        if (contactKind == "cylindrical")
        {
            return component.Category == "end_cap"
                ? "end_cap_register_cylindrical_face"
                : component.Category == "housing"
                    ? "housing_bore_or_register_cylindrical_face"
                    : "cylindrical_mating_face";
        }

        string orientation = CalculateOrientationRole(face, frame);
        return component.Category switch
        {
            "end_cap" when orientation == "downward_facing_face" => "end_cap_bottom_mating_face",
            "end_cap" => "end_cap_planar_mating_face",
            "inspection_cover" when orientation == "downward_facing_face" => "cover_bottom_mating_face",
            "inspection_cover" => "cover_planar_mating_face",
            "housing" => orientation switch
            {
                "upward_facing_face" => "housing_top_or_support_face",
                "downward_facing_face" => "housing_bottom_or_split_face",
                "side_face" => "housing_side_face",
                "axial_end_face" => "housing_axial_end_face",
                _ => "housing_planar_mating_face"
            },
            _ => "planar_mating_face"
        };
    }

    /// <summary>
    /// Per-face role independent of any contact. Cylinders count as bores only when their axis lies
    /// within about 32 degrees of the shaft axis (0.85 cosine). Faces that are neither planes nor
    /// cylinders get "unknown".
    /// </summary>
    internal static string CalculateFunctionalRole(ComponentEvidence component, FaceEvidence face, AssemblyFrameEvidence frame)
    {
        if (face.Kind == "cylinder")
        {
            if (component.Category == "end_cap" && IsAxisParallel(face.Axis, frame.ShaftAxisMm, 0.85))
                return "end_cap_register_or_bore";
            if (component.Category == "housing" && IsAxisParallel(face.Axis, frame.ShaftAxisMm, 0.85))
                return "housing_bearing_seat_or_bore";
            return "cylindrical_feature";
        }

        if (face.Kind == "plane")
        {
            // Orientation is computed once and tested against category-specific combinations in
            // order; the first match wins.
            string orientation = CalculateOrientationRole(face, frame);
            if (component.Category == "inspection_cover" && orientation == "downward_facing_face")
                return "cover_bottom_mounting_face";
            if (component.Category == "end_cap" && orientation == "axial_end_face")
                return "end_cap_axial_mounting_face";
            if (component.Category == "housing" && orientation == "side_face")
                return "housing_side_wall_face";
            if (component.Category == "housing" && (orientation is "upward_facing_face" or "downward_facing_face"))
                return "housing_horizontal_face";
            return "planar_feature";
        }

        return "unknown";
    }

    /// <summary>
    /// The face normal is used as stored, while the frame axes are normalized, so the 0.85
    /// thresholds assume unit face normals. Vertical alignment is tested before the shaft axis.
    /// Example: with vertical (0, 0, 2) and shaft (1, 0, 0), a normal of (0.9, 0, 0.44) has
    /// vertical alignment 0.44 and shaft alignment 0.9, giving "axial_end_face".
    /// </summary>
    internal static string CalculateOrientationRole(FaceEvidence face, AssemblyFrameEvidence frame)
    {
        if (face.Kind == "plane" && face.Normal is not null)
        {
            double[] vertical = Vec.Normalize(frame.VerticalAxisMm);
            double[] shaft = Vec.Normalize(frame.ShaftAxisMm);
            double alignment = Vec.Dot(face.Normal, vertical);
            if (alignment > 0.85)
                return "upward_facing_face";
            if (alignment < -0.85)
                return "downward_facing_face";
            if (Math.Abs(Vec.Dot(face.Normal, shaft)) > 0.85)
                return "axial_end_face";
            return "side_face";
        }

        if (face.Kind == "cylinder" && face.Axis is not null)
        {
            // Shaft alignment is checked first, so an axis within tolerance of both frame axes is
            // reported as a shaft-axis cylinder.
            if (IsAxisParallel(face.Axis, frame.ShaftAxisMm, 0.85))
                return "shaft_axis_cylindrical_face";
            if (IsAxisParallel(face.Axis, frame.VerticalAxisMm, 0.85))
                return "vertical_axis_cylindrical_face";
            return "side_axis_cylindrical_face";
        }

        return "unknown";
    }

    /// <summary>
    /// Returns false for null vectors or vectors with fewer than three components. Both inputs are
    /// normalized and the absolute dot product is used, so opposite directions count as parallel.
    /// With tolerance 0.85 the vectors may be up to about 32 degrees apart.
    /// </summary>
    internal static bool IsAxisParallel(double[]? a, double[]? b, double tolerance)
    {
        if (a is null || b is null || a.Length < 3 || b.Length < 3)
            return false;
        return Math.Abs(Vec.Dot(Vec.Normalize(a), Vec.Normalize(b))) >= tolerance;
    }

    /// <summary>
    /// Greedy clustering: each unassigned cylinder seeds a group and pulls in every later
    /// unassigned cylinder that is coaxial with the seed. Membership is tested against the seed
    /// only, not transitively, so list order affects the groups. Keys combine component name and
    /// face index so each face joins at most one group.
    /// </summary>
    internal static List<AxisGroupEvidence> DetectCoaxialGroups(List<ComponentEvidence> components)
    {
        List<(ComponentEvidence Component, FaceEvidence Face)> cylinders = components
            .SelectMany(c => c.Cylinders.Select(f => (component: c, face: f)))
            .ToList();

        var groups = new List<AxisGroupEvidence>();
        var assigned = new HashSet<string>();
        int groupNo = 0;

        for (int i = 0; i < cylinders.Count; i++)
        {
            (ComponentEvidence component, FaceEvidence face) = cylinders[i];
            string key = $"{component.Name}:{face.FaceIndex}";
            if (assigned.Contains(key))
                continue;

            var members = new List<(ComponentEvidence Component, FaceEvidence Face)> { (component, face) };
            assigned.Add(key);
            for (int j = i + 1; j < cylinders.Count; j++)
            {
                var other = cylinders[j];
                string otherKey = $"{other.Component.Name}:{other.Face.FaceIndex}";
                if (assigned.Contains(otherKey))
                    continue;
                if (!IsCoaxialCandidate(face, other.Face))
                    continue;
                members.Add(other);
                assigned.Add(otherKey);
            }

            // Group numbers follow discovery order, but the final list is sorted by distinct
            // component count, then cylinder count, both descending. As a result, "axis_1" need
            // not come first.
            groupNo++;
            groups.Add(new AxisGroupEvidence
            {
                GroupId = $"axis_{groupNo}",
                AxisPointMm = Vec.Round(face.AxisPointMm),
                Axis = Vec.Round(face.Axis),
                CylinderCount = members.Count,
                ComponentCount = members.Select(m => m.Component.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                RadiusMinMm = Math.Round(members.Min(m => m.Face.RadiusMm), 3),
                RadiusMaxMm = Math.Round(members.Max(m => m.Face.RadiusMm), 3),
                Members = members.Select(m => new AxisMemberEvidence
                {
                    ComponentName = m.Component.Name,
                    ComponentCategory = m.Component.Category,
                    FaceIndex = m.Face.FaceIndex,
                    RadiusMm = Math.Round(m.Face.RadiusMm, 3),
                    AreaMm2 = Math.Round(m.Face.AreaMm2, 3)
                }).ToList()
            });
        }

        return groups
            .OrderByDescending(g => g.ComponentCount)
            .ThenByDescending(g => g.CylinderCount)
            .ToList();
    }

    /// <summary>
    /// Axes must be within about 10 degrees of parallel (0.985 cosine for unit axes). The
    /// perpendicular offset between the axis points must then stay within 8 percent of the smaller
    /// radius, but never below 1 mm.
    /// </summary>
    internal static bool IsCoaxialCandidate(FaceEvidence a, FaceEvidence b)
    {
        if (a.Axis is null || b.Axis is null || a.AxisPointMm is null || b.AxisPointMm is null)
            return false;

        if (Math.Abs(Vec.Dot(a.Axis, b.Axis)) < 0.985)
            return false;

        // Removing the component of the point difference along a's axis leaves only the
        // perpendicular offset, so points anywhere along the same axis still match.
        double[] delta = Vec.Sub(a.AxisPointMm, b.AxisPointMm);
        double[] parallel = Vec.Mul(a.Axis, Vec.Dot(delta, a.Axis));
        double[] radial = Vec.Sub(delta, parallel);
        // For radii 20 and 30 the tolerance is 1.6 mm. For radii 5 and 30 it would be 0.4 mm, so
        // the 1 mm floor applies.
        double tolerance = Math.Max(1.0, Math.Min(a.RadiusMm, b.RadiusMm) * 0.08);
        return Vec.Norm(radial) <= tolerance;
    }

    /// <summary>
    /// Inclusive per-axis interval test, widened by toleranceMm. Boxes that merely touch count as
    /// overlapping; with a 0.5 mm tolerance, X ranges [0, 10] and [10.4, 20] also overlap.
    /// </summary>
    internal static bool HasOverlappingAabb(Box a, Box b, double toleranceMm)
    {
        return a.XMin <= b.XMax + toleranceMm && a.XMax + toleranceMm >= b.XMin
            && a.YMin <= b.YMax + toleranceMm && a.YMax + toleranceMm >= b.YMin
            && a.ZMin <= b.ZMax + toleranceMm && a.ZMax + toleranceMm >= b.ZMin;
    }
}
