/*
 * Pulls face geometry out of SolidWorks components and turns it into assembly-space evidence.
 * Component bodies are walked face by face, and each face becomes a FaceEvidence with a millimetre
 * box and centre, plus axis or normal data for cylinders and planes; tessellation is computed
 * later, on first need. The file also infers the assembly's vertical axis, compares nearby
 * component pairs face by face to collect planar and cylindrical contacts, and folds those
 * contacts into a per-face process map. Lengths from the API arrive in metres and are multiplied
 * by 1000 here, and areas by 1.0e6. Visibility helpers group component instances under root names
 * so they can be shown or boxed together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal partial class Program
{
    /// <summary>
    /// Narrows the individually visible components to those treated as purchased-relevant. The
    /// "user_purchased_component" category is rejected first, then any visible .SLDASM sub-assembly
    /// qualifies, and a visible part qualifies only when its "name file-stem" text contains one of
    /// two fixed name strings.
    /// </summary>
    internal static bool IsPurchasedRelevantComponent(
        string category,
        string name,
        string path)
    {
        if (category.Equals(
            "user_purchased_component",
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!IsIndividuallyVisibleComponent(category, name, path)) return false;
        var ext = Path.GetExtension(path);

        if (ext.Equals(".SLDASM", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Instance name and file stem are joined with a space, so a match in either one counts; a
        // stem containing the first string qualifies even when the instance name does not.
        var identity = name + " " + Path.GetFileNameWithoutExtension(path);
        return ContainsAny(
            identity,
            "小臂关节装配2",
            "灏忚噦鍏宠妭瑁呴厤2");
    }

    /// <summary>
    /// Maps an instance to the first root it equals or sits under, so the order of the roots
    /// decides which one wins when roots nest; an instance under no root is its own root.
    /// </summary>
    internal static string PurchasedComponentVisibilityRoot(
        string componentName,
        IReadOnlyList<string> purchasedVisibilityRoots)
    {
        return purchasedVisibilityRoots.FirstOrDefault(
            root => IsSameOrSubInstance(componentName, root))
            ?? componentName;
    }

    /// <summary>
    /// True only for instances strictly below a root: the case-insensitive equality test excludes
    /// the root itself, so a root is never reported as its own child.
    /// </summary>
    internal static bool IsPurchasedVisibilityChild(
        string componentName,
        IReadOnlyList<string> purchasedVisibilityRoots)
    {
        return purchasedVisibilityRoots.Any(
            root => !componentName.Equals(
                root,
                StringComparison.OrdinalIgnoreCase)
                && IsSameOrSubInstance(componentName, root));
    }

    /// <summary>
    /// Collects the group root and all its sub-instances; a component whose Name2 cannot be read is
    /// tested under an empty name.
    /// </summary>
    internal static List<Component2> ComponentsInVisibilityGroup(
        IReadOnlyList<Component2> components,
        string visibilityGroupName)
    {
        return components
            .Where(component => IsSameOrSubInstance(
                Safe(() => ((IComponent2)component).Name2, ""),
                visibilityGroupName))
            .ToList();
    }

    /// <summary>
    /// Components without a readable box are skipped, and null comes back only when none of them
    /// has one. Otherwise the result is the min/max union, e.g. X ranges 0..10 and 5..20 give
    /// 0..20.
    /// </summary>
    internal static Box? UnionComponentBoundingBoxes(
        IReadOnlyList<Component2> components)
    {
        var boxes = components
            .Select(ComponentBoxMmFromSolidWorks)
            .Where(box => box.HasValue)
            .Select(box => box!.Value)
            .ToList();
        if (boxes.Count == 0) return null;
        return new Box(
            boxes.Min(box => box.XMin),
            boxes.Min(box => box.YMin),
            boxes.Min(box => box.ZMin),
            boxes.Max(box => box.XMax),
            boxes.Max(box => box.YMax),
            boxes.Max(box => box.ZMax));
    }

    internal static List<Body2> GetComponentBodies(Component2 component)
    {
        try
        {
            // GetBodies3 is called late-bound through dynamic and asks for solid bodies only; the
            // bodyInfo output is not used, and any exception yields an empty list so callers can
            // iterate without checks.
            dynamic raw = component;
            object bodies = raw.GetBodies3(
                (int)swBodyType_e.swSolidBody,
                out object bodyInfo);
            return AsObjectArray(bodies)
                .OfType<Body2>()
                .ToList();
        }
        catch
        {
            return new List<Body2>();
        }
    }

    /// <summary>
    /// Face indices come from GetBodyFaces, so they count faces across all the given bodies in walk
    /// order, starting at 1. Faces whose surface or box cannot be read are dropped without
    /// renumbering the rest, which leaves gaps.
    /// </summary>
    internal static List<FaceEvidence> ExtractFacesFromBodies(
        IEnumerable<Body2> bodies,
        Component2? component,
        double[] transformSnapshot)
    {
        var result = new List<FaceEvidence>();
        var exactFaces = GetBodyFaces(
            bodies,
            component);
        foreach (var indexedFace in exactFaces)
        {
            var evidence = ExtractFaceEvidence(
                indexedFace.Face,
                indexedFace.FaceIndex,
                component,
                transformSnapshot);
            if (evidence != null) result.Add(evidence);
        }
        return result;
    }

    /// <summary>
    /// Numbers faces 1, 2, 3, ... continuously across every body of every component, so an index is
    /// unique only within one call and depends on list order; a body with 4 faces followed by one
    /// with 3 gives indices 1-4 and 5-7.
    /// </summary>
    internal static List<IndexedFace> GetBodyFaces(
        IReadOnlyList<Component2> components)
    {
        var faces = new List<IndexedFace>();
        var faceIndex = 0;
        foreach (var component in components)
        {
            foreach (var body in GetComponentBodies(component))
            {
                var rawFace = Safe<object>(() => body.GetFirstFace());
                while (rawFace != null)
                {
                    // The counter advances before the Face2 cast, so a non-Face2 entry still uses
                    // up an index and ends the walk of that body; the walk also ends when
                    // GetNextFace yields null.
                    faceIndex++;
                    var face = rawFace as Face2;
                    if (face == null) break;
                    faces.Add(new IndexedFace(faceIndex, face, component));
                    rawFace = Safe<object>(() => face.GetNextFace());
                }
            }
        }
        return faces;
    }

    /// <summary>
    /// Same walk as the overload above, for one owner, numbering across the given bodies in order.
    /// </summary>
    internal static List<IndexedFace> GetBodyFaces(
        IEnumerable<Body2> bodies,
        Component2 ownerComponent)
    {
        var faces = new List<IndexedFace>();
        var faceIndex = 0;
        foreach (var body in bodies)
        {
            var rawFace = Safe<object>(() => body.GetFirstFace());
            while (rawFace != null)
            {
                faceIndex++;
                var face = rawFace as Face2;
                if (face == null) break;
                faces.Add(new IndexedFace(faceIndex, face, ownerComponent));
                rawFace = Safe<object>(() => face.GetNextFace());
            }
        }
        return faces;
    }

    internal static FaceEvidence? ExtractFaceEvidence(
        Face2 face,
        int faceIndex,
        Component2? component,
        double[] transformSnapshot)
    {
        // Faces without a readable Surface are dropped before any other geometry is read.
        var surface = Safe(() => face.GetSurface() as Surface);
        if (surface == null) return null;
        // GetBox gives the min and max corners in metres, scaled here to millimetres, and fewer
        // than six values drops the face. The centre is the corners' midpoint, e.g. corners
        // (0,0,0) and (0.02,0.01,0) m give (10,5,0) mm.
        var raw = ToDoubleArray(Safe(() => face.GetBox()))
            .Take(6)
            .Select(v => v * 1000)
            .ToArray();
        if (raw.Length < 6) return null;
        var localCenter = new[]
            {
                (raw[0] + raw[3]) / 2.0,
                (raw[1] + raw[4]) / 2.0,
                (raw[2] + raw[5]) / 2.0
            };
        // With no component, the coordinates are taken as assembly space as they are. Otherwise
        // the centre, box, axis and normal are all mapped with the same snapshot, which is also
        // stored on the evidence so that later tessellation uses the same frame.
        var assemblyCenter =
            component == null
                ? localCenter
                : TransformPoint(transformSnapshot, localCenter);
        // GetArea returns square metres, and the 1.0e6 factor gives mm².
        var evidence = new FaceEvidence
        {
            FaceIndex = faceIndex,
            Box = Box.FromArray(
                component == null
                    ? raw
                    : TransformBox(transformSnapshot, raw)),
            AreaMm2 = Safe(() => ((IFace2)face).GetArea() * 1.0e6),
            CenterMm = assemblyCenter,
            RuntimeFace = face,
            AssemblyTransformSnapshot = transformSnapshot
        };
        // CylinderParams is read as an axis point (3), an axis direction (3) and a radius. Only
        // with all seven values is Kind set to "cylinder"; otherwise the face keeps whatever Kind
        // FaceEvidence starts with and gets no axis. The axis point is scaled to mm, but the
        // direction is only transformed as a vector and normalised.
        if (Safe(() => surface.IsCylinder()))
        {
            var cylinderParams = ToDoubleArray(Prop(surface, "CylinderParams"));
            if (cylinderParams.Length >= 7)
            {
                evidence.Kind = "cylinder";
                var axisPointMm = new[] { cylinderParams[0] * 1000, cylinderParams[1] * 1000, cylinderParams[2] * 1000 };
                var localAxis = new[] { cylinderParams[3], cylinderParams[4], cylinderParams[5] };
                evidence.AxisPointMm =
                    component == null
                        ? axisPointMm
                        : TransformPoint(transformSnapshot, axisPointMm);
                var transformedAxis =
                    component == null
                        ? localAxis
                        : TransformVector(transformSnapshot, localAxis);
                evidence.Axis = Vec.Normalize(transformedAxis);
                evidence.RadiusMm = cylinderParams[6] * 1000;
            }
        }
        else if (Safe(() => surface.IsPlane()))
        {
            // Unlike the cylinder case, Kind is set before the params check, so a plane with short
            // PlaneParams still counts as a plane, just without Normal and RootPointMm.
            // PlaneParams is read as the normal first, then a root point in metres.
            evidence.Kind = "plane";
            var planeParams = ToDoubleArray(Prop(surface, "PlaneParams"));
            if (planeParams.Length >= 6)
            {
                double[] localNormal = { planeParams[0], planeParams[1], planeParams[2] };
                var transformedNormal =
                    component == null
                        ? localNormal
                        : TransformVector(transformSnapshot, localNormal);
                evidence.Normal = Vec.Normalize(transformedNormal);
                evidence.RootPointMm =
                    component == null
                        ? new[] { planeParams[3] * 1000, planeParams[4] * 1000, planeParams[5] * 1000 }
                        : TransformPoint(
                            transformSnapshot,
                            new[] { planeParams[3] * 1000, planeParams[4] * 1000, planeParams[5] * 1000 });
            }
        }
        return evidence;
    }

    /// <summary>
    /// Turns the face mesh into millimetre triangles, in whichever frame fits best, then thins it
    /// to at most maxTriangles triangles and maxSamples unique sample points. A maxTriangles of 0
    /// or less keeps every triangle, and a maxSamples of 0 or less returns no samples.
    /// </summary>
    internal static FaceTessellation TessellateFace(
        Face2 face,
        double[] transformSnapshot,
        int maxTriangles = 512,
        int maxSamples = 320,
        Box? expectedAssemblyBox = null)
    {
        // GetTessellation returns flat xyz triplets, nine values per triangle, so fewer than nine
        // values means no triangle and an empty result. Trailing values that do not fill a whole
        // triangle are ignored by the i + 8 bound.
        var tess = ToDoubleArray(Safe(() => face.GetTessellation(null)));
        if (tess.Length < 9) return new FaceTessellation(
            new List<double[]>(),
            new List<FaceTriangleMm>());
        var triangles = new List<FaceTriangleMm>();
        for (int i = 0; i + 8 < tess.Length; i += 9)
        {
            var rawA = TessellationPoint(tess, i);
            var rawB = TessellationPoint(tess, i + 3);
            var rawC = TessellationPoint(tess, i + 6);
            // Slivers with an area of 1.0e-8 mm² or less are dropped (points are already in mm) so
            // that they do not skew boxes or samples.
            if (TriangleArea(rawA, rawB, rawC) > 1.0e-8)
            {
                triangles.Add(new FaceTriangleMm(rawA, rawB, rawC));
            }
        }
        var allTriangles = ChooseTessellationCoordinates(
            triangles,
            transformSnapshot,
            expectedAssemblyBox);
        // Thinning picks index i * count / max. For example, 1000 triangles with a max of 512 take
        // indices 0, 1, 3, 5, ..., which spreads the kept triangles over the whole list instead of
        // keeping the first 512.
        var retained = maxTriangles > 0 && allTriangles.Count > maxTriangles
            ? Enumerable.Range(0, maxTriangles)
                .Select(i => allTriangles[i * allTriangles.Count / maxTriangles])
                .ToList()
            : allTriangles;
        if (maxSamples <= 0) return new FaceTessellation(
            new List<double[]>(), retained);
        var samples = new List<double[]>();
        // Samples are deduplicated on their coordinates formatted to four decimals, so corners
        // shared by neighbouring triangles are counted once; each triangle offers its three
        // corners and its centroid.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void AddSample(double[] point)
        {
            var key = $"{point[0]:F4},{point[1]:F4},{point[2]:F4}";
            if (seen.Add(key)) samples.Add(point);
        }

        foreach (var triangle in retained)
        {
            AddSample(triangle.A);
            AddSample(triangle.B);
            AddSample(triangle.C);
            AddSample(Vec.Mul(
                Vec.Add(Vec.Add(triangle.A, triangle.B), triangle.C),
                1.0 / 3.0));
        }
        // Samples are thinned with the same index spread, e.g. 640 unique samples with a max of
        // 320 keep every second one.
        if (samples.Count <= maxSamples) return new FaceTessellation(
            samples, retained);
        var chosenSamples = Enumerable.Range(0, maxSamples)
            .Select(i => samples[i * samples.Count / maxSamples])
            .ToList();
        return new FaceTessellation(chosenSamples, retained);
    }

    internal static double[] TessellationPoint(double[] raw, int index)
    {
        return new[] { raw[index] * 1000, raw[index + 1] * 1000, raw[index + 2] * 1000 };
    }

    /// <summary>
    /// A snapshot shorter than 13 values leaves the triangles untransformed, and a missing expected
    /// box means the transformed triangles are used. Otherwise both versions are scored against the
    /// expected assembly box and the lower score wins, with a tie going to the untransformed mesh.
    /// </summary>
    internal static List<FaceTriangleMm> ChooseTessellationCoordinates(
        List<FaceTriangleMm> rawTriangles,
        double[] transformSnapshot,
        Box? expectedAssemblyBox)
    {
        if (rawTriangles.Count == 0 || transformSnapshot.Length < 13)
        {
            return rawTriangles;
        }
        var transformedTriangles = rawTriangles
            .Select(triangle => new FaceTriangleMm(
                TransformPoint(transformSnapshot, triangle.A),
                TransformPoint(transformSnapshot, triangle.B),
                TransformPoint(transformSnapshot, triangle.C)))
            .ToList();
        if (!expectedAssemblyBox.HasValue) return transformedTriangles;
        var rawScore = TessellationBoundingBoxScore(
            rawTriangles,
            expectedAssemblyBox.Value);
        var transformedScore = TessellationBoundingBoxScore(
            transformedTriangles,
            expectedAssemblyBox.Value);
        return rawScore <= transformedScore ? rawTriangles : transformedTriangles;
    }

    /// <summary>
    /// Lower is better, and an empty mesh scores infinity. The summed corner differences are added
    /// to ten times any per-axis gap between the boxes, all divided by the expected diagonal (at
    /// least 1). E.g. expected 0..100 on each axis (diagonal ≈173.2) and a mesh spanning 200..300
    /// on X and 0..100 elsewhere give 400/173.2 + 1000/173.2 ≈ 8.08.
    /// </summary>
    internal static double TessellationBoundingBoxScore(
        IReadOnlyList<FaceTriangleMm> triangles,
        Box expected)
    {
        if (triangles.Count == 0) return double.PositiveInfinity;
        var candidate = BoundingBoxForTriangles(triangles);
        var diagonal = Math.Sqrt(
            Math.Pow(expected.XMax - expected.XMin, 2)
                + Math.Pow(expected.YMax - expected.YMin, 2)
                + Math.Pow(expected.ZMax - expected.ZMin, 2));
        diagonal = Math.Max(1.0, diagonal);
        var boundsError =
            Math.Abs(candidate.XMin - expected.XMin)
                + Math.Abs(candidate.YMin - expected.YMin)
                + Math.Abs(candidate.ZMin - expected.ZMin)
                + Math.Abs(candidate.XMax - expected.XMax)
                + Math.Abs(candidate.YMax - expected.YMax)
                + Math.Abs(candidate.ZMax - expected.ZMax);
        var outsideError =
            Math.Max(0, Math.Max(expected.XMin - candidate.XMax, candidate.XMin - expected.XMax))
                + Math.Max(0, Math.Max(expected.YMin - candidate.YMax, candidate.YMin - expected.YMax))
                + Math.Max(0, Math.Max(expected.ZMin - candidate.ZMax, candidate.ZMin - expected.ZMax));
        return boundsError / diagonal + outsideError * 10.0 / diagonal;
    }

    /// <summary>
    /// Its only caller here checks first that the list is not empty, as Min and Max need at least
    /// one point.
    /// </summary>
    internal static Box BoundingBoxForTriangles(
        IReadOnlyList<FaceTriangleMm> triangles)
    {
        var points = triangles.SelectMany(triangle => new[]
            {
                triangle.A, triangle.B, triangle.C
            }).ToList();
        return new Box(
            points.Min(point => point[0]),
            points.Min(point => point[1]),
            points.Min(point => point[2]),
            points.Max(point => point[0]),
            points.Max(point => point[1]),
            points.Max(point => point[2]));
    }

    /// <summary>
    /// Half the length of the cross product of two edge vectors, e.g. (0,0,0), (2,0,0) and (0,2,0)
    /// give 2.
    /// </summary>
    internal static double TriangleArea(double[] a, double[] b, double[] c)
        => Vec.Norm(Vec.Cross(Vec.Sub(b, a), Vec.Sub(c, a))) * 0.5;

    /// <summary>
    /// Fills the sample points and triangles lazily, at most once per face. The attempted flag is
    /// set before any work, so a face without RuntimeFace, or whose tessellation throws and so gets
    /// empty lists, is never retried. Passing the face's own assembly box lets
    /// ChooseTessellationCoordinates keep whichever mesh frame matches it.
    /// </summary>
    internal static void EnsureFaceTessellation(FaceEvidence face)
    {
        if (face.TessellationAttempted) return;
        face.TessellationAttempted = true;
        if (face.RuntimeFace == null) return;
        try
        {
            var tessellation = TessellateFace(
                face.RuntimeFace,
                face.AssemblyTransformSnapshot,
                expectedAssemblyBox: face.Box);
            face.SamplePointsMm = tessellation.SamplePointsMm;
            face.TrianglesMm = tessellation.TrianglesMm;
        }
        catch
        {
            face.SamplePointsMm = new List<double[]>();
            face.TrianglesMm = new List<FaceTriangleMm>();
        }
    }

    /// <summary>
    /// An explicit up axis wins. Otherwise, if the first upper-housing component and the first
    /// lower-housing component both have boxes, they set the vertical; failing that, the global
    /// axis least aligned with the shaft is used, and ties go to the larger span of the union box.
    /// </summary>
    internal static AssemblyFrameEvidence InferAssemblyFrame(
        List<ComponentEvidence> components,
        double[] shaftAxis,
        double[]? upAxis)
    {
        if (upAxis != null && upAxis.Length >= 3)
        {
            return new AssemblyFrameEvidence
            {
                ShaftAxisMm = Vec.Round(Vec.Normalize(shaftAxis)),
                VerticalAxisMm = Vec.Round(Vec.Normalize(upAxis)),
                Inference = "vertical axis configured by --up-axis"
            };
        }
        double[] vertical = { 0, 1, 0 };
        // The one-character markers match any name that contains that character, and
        // FirstOrDefault keeps the first such component in list order.
        var upper = components.FirstOrDefault(c => ContainsAny(c.Name, "上箱体", "上"));
        var lower = components.FirstOrDefault(c => ContainsAny(c.Name, "下箱体", "下"));
        if (upper?.BoundingBox != null && lower?.BoundingBox != null)
        {
            // The vertical is the global axis along which the upper centre is farthest from the
            // lower one, pointing from lower to upper. E.g. a delta of (3, -40, 5) gives index 1
            // and sign -1, so (0, -1, 0); a zero component there falls back to the positive
            // direction.
            var delta = Vec.Sub(BoundsCenterMm(upper.BoundingBox.Value), BoundsCenterMm(lower.BoundingBox.Value));
            var axisIndex = LargestAbsoluteComponentIndex(delta);
            vertical = CoordinateNormalVector(axisIndex, Math.Sign(delta[axisIndex]) == 0 ? 1 : Math.Sign(delta[axisIndex]));
        }
        else
        {
            var box = Union(components);
            var candidates = new[]
            {
                new { Axis = new double[] { 1, 0, 0 }, Span = box.XMax - box.XMin },
                new { Axis = new double[] { 0, 1, 0 }, Span = box.YMax - box.YMin },
                new { Axis = new double[] { 0, 0, 1 }, Span = box.ZMax - box.ZMin }
            };
            // For a shaft along X, both Y and Z score 0 on the dot product, so the one with the
            // larger union-box span is chosen.
            vertical = candidates
                .OrderBy(c => Math.Abs(Vec.Dot(c.Axis, shaftAxis)))
                .ThenByDescending(c => c.Span)
                .First()
                .Axis;
        }
        // Both axes are normalised and then rounded before they are stored.
        return new AssemblyFrameEvidence
        {
            ShaftAxisMm = Vec.Round(Vec.Normalize(shaftAxis)),
            VerticalAxisMm = Vec.Round(Vec.Normalize(vertical)),
            Inference = upper != null && lower != null
                ? "vertical axis inferred from upper/lower housing component positions"
                : "vertical axis inferred from global axis least aligned with main shaft axis"
        };
    }

    /// <summary>
    /// Pairs each component with every later one and skips a pair only when both have boxes that do
    /// not overlap within a 5.0 margin, so components without a box are always checked. For each
    /// face pair, boxes within 1.0 try a planar contact first, and a planar hit skips the cylinder
    /// test. Two cylinders are tested when their boxes are near or HasOverlappingCylindrical flags
    /// them.
    /// </summary>
    internal static List<AssemblyFaceContactEvidence> ExtractAssemblyFaceContacts(
        List<ComponentEvidence> components,
        AssemblyFrameEvidence frame,
        Action<string, string> log)
    {
        var contacts = new List<AssemblyFaceContactEvidence>();
        var candidates = new List<(ComponentEvidence A, ComponentEvidence B)>();
        for (int i = 0; i < components.Count; i++)
        {
            var a = components[i];
            for (int j = i + 1; j < components.Count; j++)
            {
                var b = components[j];
                if (a.BoundingBox.HasValue && b.BoundingBox.HasValue
                    && !HasOverlappingAabb(
                        a.BoundingBox.Value,
                        b.BoundingBox.Value,
                        5.0))
                {
                    continue;
                }
                candidates.Add((a, b));
            }
        }
        for (int pair = 0; pair < candidates.Count; pair++)
        {
            var (a, b) = candidates[pair];
            var cylinderPairs = 0;
            var cheapCandidates = 0;
            var confirmed = 0;
            var rejectCounts = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);
            log("verify_trimmed_contact_pair",
                $"pair={pair + 1}/{candidates.Count}; a={a.Name}; b={b.Name}; " +
                $"faces={a.Faces.Count}x{b.Faces.Count}; confirmed={contacts.Count}");
            // An exception stops only the rest of this pair: the contacts it already added are
            // kept, and the loop goes on to the next pair.
            try
            {
                foreach (var fa in a.Faces)
                {
                    foreach (var fb in b.Faces)
                    {
                        var boxesNearEachOther = HasOverlappingAabb(
                            fa.Box, fb.Box, 1.0);
                        if (boxesNearEachOther)
                        {
                            var contact = DetectPlanarFaceContact(
                                a, fa, b, fb, frame);
                            if (contact != null)
                            {
                                contacts.Add(contact);
                                continue;
                            }
                        }

                        var bothCylindrical =
                            fa.Kind == "cylinder" && fb.Kind == "cylinder";
                        if (bothCylindrical) cylinderPairs++;

                        var cheapCylindricalCandidate =
                            HasOverlappingCylindrical(fa, fb);
                        if (cheapCylindricalCandidate) cheapCandidates++;
                        if (bothCylindrical
                            && (boxesNearEachOther || cheapCylindricalCandidate))
                        {
                            var contact =
                                DetectCylindricalFaceContactWithReason(
                                    a, fa, b, fb, frame,
                                    out var rejectReason);
                            if (contact != null)
                            {
                                contacts.Add(contact);
                                confirmed++;
                                if (cheapCylindricalCandidate)
                                {
                                    log("verify_cylindrical_contact_candidate_confirmed",
                                        $"a={a.Name}:face_{fa.FaceIndex}; " +
                                        $"b={b.Name}:face_{fb.FaceIndex}; " +
                                        $"radius={fa.RadiusMm:F4}/{fb.RadiusMm:F4}mm; " +
                                        $"axis_distance={DistancePointToAxis(fa.AxisPointMm!, fa.Axis!, fb.AxisPointMm!):F4}mm; " +
                                        $"axial_overlap={contact.AxialOverlapMm:F3}mm; " +
                                        $"method={contact.VerificationMethod}");
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(rejectReason))
                            {
                                // Rejections are counted by reason for the pair summary, while
                                // single rejection lines are logged only for cheap cylindrical
                                // candidates.
                                rejectCounts[rejectReason] =
                                    rejectCounts.GetValueOrDefault(rejectReason) + 1;
                                if (cheapCylindricalCandidate)
                                {
                                    log("verify_cylindrical_contact_candidate_rejected",
                                        $"a={a.Name}:face_{fa.FaceIndex}; " +
                                        $"b={b.Name}:face_{fb.FaceIndex}; " +
                                        $"radius={fa.RadiusMm:F4}/{fb.RadiusMm:F4}mm; " +
                                        $"axis_distance={DistancePointToAxis(fa.AxisPointMm!, fa.Axis!, fb.AxisPointMm!):F4}mm; " +
                                        $"reason={rejectReason}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log("verify_trimmed_contact_pair_failed",
                    $"a={a.Name}; b={b.Name}; {ex.Message}");
            }
            // The summary is written only for pairs with some cylinder activity, so a pair with
            // only planar contacts logs just its start line.
            if (cylinderPairs > 0 || cheapCandidates > 0 || confirmed > 0)
            {
                log("verify_cylindrical_contact_pair_summary",
                    $"pair={pair + 1}/{candidates.Count}; a={a.Name}; b={b.Name}; " +
                    $"cylinder_pairs={cylinderPairs}; cheap_candidates={cheapCandidates}; " +
                    $"confirmed={confirmed}; rejects=" +
                    string.Join(",", rejectCounts.Select(item => $"{item.Key}:{item.Value}")) +
                    $"; total_confirmed={contacts.Count}");
            }
        }
        log("verify_trimmed_contacts_completed",
            $"component_pairs={candidates.Count}; confirmed_contacts={contacts.Count}");
        // Sorted by component names case-insensitively, then by descending confidence, and cut to
        // 500; the completion line above reports the count before this cut.
        return contacts.OrderBy(c => c.ComponentA, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.ComponentB, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(c => c.Confidence)
            .Take(500)
            .ToList();
    }

    /// <summary>
    /// Merges both sides of each contact into one annotation per component face, keyed by
    /// FaceProcessKey. When a face appears in several contacts, an annotation replaces the stored
    /// one only with a strictly higher ConfidenceRank, so ties keep the first one seen.
    /// </summary>
    internal static Dictionary<string, FaceProcessAnnotation>
        BuildFaceProcessMap(List<AssemblyFaceContactEvidence> contacts)
    {
        var result = new Dictionary<string, FaceProcessAnnotation>(
            StringComparer.OrdinalIgnoreCase);

        void Update(
            string component,
            int faceIndex,
            FaceProcessAnnotation annotation)
        {
            var key = FaceProcessKey(component, faceIndex);
            if (!result.TryGetValue(key, out var current)
                || ConfidenceRank(annotation.ProcessConfidence)
                > ConfidenceRank(current.ProcessConfidence))
            {
                result[key] = annotation;
            }
        }

        foreach (var contact in contacts)
        {
            Update(contact.ComponentA, contact.FaceA,
                new FaceProcessAnnotation
                {
                    SurfaceProcessRole = contact.SurfaceProcessRoleA,
                    ProcessConfidence = contact.ProcessConfidenceA,
                    ProcessBasis = contact.ProcessBasisA,
                    MachiningScope = contact.MachiningScopeA
                });
            Update(contact.ComponentB, contact.FaceB,
                new FaceProcessAnnotation
                {
                    SurfaceProcessRole = contact.SurfaceProcessRoleB,
                    ProcessConfidence = contact.ProcessConfidenceB,
                    ProcessBasis = contact.ProcessBasisB,
                    MachiningScope = contact.MachiningScopeB
                });
        }
        return result;
    }
}
