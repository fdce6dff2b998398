/*
 * Measures component and face bounds in millimetres, keeps the faces that reach a component's
 * outer box, and finds which faces can be seen from outside an assembly. It does this by showing
 * only one group of components and casting a 3x3 grid of rays from each of the six axis
 * directions. The set of COM identities of the faces those rays hit is cached per group name, and
 * the original component visibility is restored afterwards. It also checks whether two planar or
 * cylindrical faces really overlap inside their trimmed boundaries, rather than only on their
 * extended surfaces. The planar check works on tessellated triangles; the cylindrical check works
 * on axial slices and angular intervals.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SwDatum = SolidWorks.Interop.sldworks.Datum;
using SwFeature = SolidWorks.Interop.sldworks.Feature;
using SwFace2 = SolidWorks.Interop.sldworks.Face2;
using SwModelDoc2 = SolidWorks.Interop.sldworks.ModelDoc2;

internal partial class Program
{
    /// <summary>
    /// Marks a component whose visibility could not be read, so that RestoreComponentVisibility
    /// leaves that component unchanged instead of writing a guessed state.
    /// </summary>
    private const int UnknownVisibility = -1;

    /// <summary>
    /// Combines the boxes of all components that have a bounding box into one enclosing box. If no
    /// component has a box, it returns an all-zero box at the origin rather than null, so callers
    /// cannot tell that case apart from a real degenerate box there.
    /// </summary>
    private static Box Union(List<ComponentEvidence> components)
    {
        List<Box> boxes = components.Where(c => c.BoundingBox is not null).Select(c => c.BoundingBox!.Value).ToList();
        if (boxes.Count == 0)
        {
            return new Box(0, 0, 0, 0, 0, 0);
        }

        return new Box(boxes.Min(b => b.XMin), boxes.Min(b => b.YMin), boxes.Min(b => b.ZMin), boxes.Max(b => b.XMax), boxes.Max(b => b.YMax), boxes.Max(b => b.ZMax));
    }

    private static Box? ComponentBoxFromFaces(ComponentEvidence component)
    {
        if (component.Faces.Count == 0)
        {
            return null;
        }

        return ComponentBoxFromFaces(component.Faces);
    }

    /// <summary>
    /// Encloses every face box with a min/max taken per axis. An empty list gives null, so a
    /// component with no faces yields no box at all.
    /// </summary>
    private static Box? ComponentBoxFromFaces(IReadOnlyList<FaceEvidence> faces)
    {
        if (faces.Count == 0)
        {
            return null;
        }

        return new Box(
            faces.Min(f => f.Box.XMin),
            faces.Min(f => f.Box.YMin),
            faces.Min(f => f.Box.ZMin),
            faces.Max(f => f.Box.XMax),
            faces.Max(f => f.Box.YMax),
            faces.Max(f => f.Box.ZMax));
    }

    /// <summary>
    /// Keeps only the faces whose box, in millimetres, lies within 0.25 mm of at least one of the
    /// six sides of the component box. The result is ordered by FaceIndex so that it is the same on
    /// every run. Without a component box, nothing qualifies.
    /// </summary>
    private static List<IndexedFace> FilterProxyFaces(IReadOnlyList<IndexedFace> faces, Box? componentBox, object? mathUtility)
    {
        if (componentBox is null)
        {
            return [];
        }
        return faces.Where(face =>
            {
                // GetBox reports metres, so each value is scaled by 1000 to millimetres. If the
                // call fails or gives fewer than six numbers, the face is dropped.
                double[] raw = ToDoubleArray(Safe<object?>(() => ((IFace2)face.Face).GetBox(), null)).Take(6).Select(value => value * 1000.0).ToArray();
                if (raw.Length < 6)
                {
                    return false;
                }
                // A face that belongs to a component is moved into assembly coordinates first, so
                // that it is compared in the same frame as componentBox.
                double[] absolute = face.OwnerComponent is null ? raw : ComponentTransformedBox(mathUtility, face.OwnerComponent, raw);
                return absolute.Length >= 6 && TouchesBoxBoundary(
                    Box.FromArray(absolute),
                    componentBox.Value,
                    0.25);
            })
            .OrderBy(face => face.FaceIndex)
            .ToList();
    }

    /// <summary>
    /// A single side is enough to pass. For example, with componentBox.XMin = 0 and faceBox.XMin =
    /// 0.2 the test 0.2 &lt;= 0 + 0.25 holds, even if the face sits well inside the box on every
    /// other axis.
    /// </summary>
    private static bool TouchesBoxBoundary(Box faceBox, Box componentBox, double toleranceMm)
    {
        return faceBox.XMin <= componentBox.XMin + toleranceMm ||
               faceBox.YMin <= componentBox.YMin + toleranceMm ||
               faceBox.ZMin <= componentBox.ZMin + toleranceMm ||
               faceBox.XMax >= componentBox.XMax - toleranceMm ||
               faceBox.YMax >= componentBox.YMax - toleranceMm ||
               faceBox.ZMax >= componentBox.ZMax - toleranceMm;
    }

    private static List<IndexedFace> ClassifyFacesVisibleInAssemblyViews(
        SwModelDoc2 doc,
        AssemblyDoc assembly,
        Component2 target,
        Box visibilityBox,
        IReadOnlyList<IndexedFace> indexedFaces,
        IReadOnlyList<Component2> visibilityGroupComponents,
        string visibilityGroupName,
        IDictionary<string, HashSet<IntPtr>> visibleFaceKeyCache,
        Action<string, string> log)
    {
        if (indexedFaces.Count == 0)
        {
            return [];
        }

        SelectionMgr? selectionManager = Safe<SelectionMgr?>(() => ((IModelDoc2)doc).SelectionManager as SelectionMgr, null);
        if (selectionManager is null)
        {
            return [];
        }

        // Sampling runs only once per group name. A later call with the same name reuses the
        // cached keys, even if its target or visibilityBox differ.
        if (!visibleFaceKeyCache.TryGetValue(visibilityGroupName, out HashSet<IntPtr>? visibleFaceKeys))
        {
            Dictionary<Component2, int> originalVisibility = new();
            visibleFaceKeys = [];
            int rayCount = 0;
            try
            {
                // Hides every component outside the group, so that rays cannot stop on parts in
                // front of it. The saved states in originalVisibility are put back in the finally
                // block.
                SetComponentVisibilityForPartPreviews(assembly, visibilityGroupComponents, originalVisibility);
                _ = ((IModelDoc2)doc).ClearSelection2(true);
                _ = ((IModelDoc2)doc).GraphicsRedraw2();
                // There are six directions with nine rays each, so a complete pass casts 54 rays.
                // Distinct hit faces are collected as COM identity pointers.
                foreach (double[] direction in VisibilityViewDirectionsMm())
                {
                    foreach ((double[] origin, double[] rayDirection) in ViewProbeRays(visibilityBox, direction))
                    {
                        rayCount++;
                        IntPtr key = SelectFaceKeyAlongRay(doc, selectionManager, visibilityGroupComponents, origin, rayDirection);
                        if (key != IntPtr.Zero)
                        {
                            visibleFaceKeys.Add(key);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                log("visible_face_sampling_failed", $"{visibilityGroupName}; {exception.Message}");
            }
            finally
            {
                try { _ = ((IModelDoc2)doc).ClearSelection2(true); } catch { }
                RestoreComponentVisibility(originalVisibility);
            }
            visibleFaceKeyCache[visibilityGroupName] = visibleFaceKeys;
            log("visible_face_sampling_completed", $"{visibilityGroupName}; directions=6; rays={rayCount}; visible_face_keys={visibleFaceKeys.Count}");
        }

        // A face counts as visible only when its COM identity matches a key hit by some ray. Faces
        // whose identity cannot be taken are left out.
        return indexedFaces.Where(face =>
            {
                IntPtr key = ComIdentity(face.Face);
                return key != IntPtr.Zero && visibleFaceKeys.Contains(key);
            })
            .OrderBy(face => face.FaceIndex)
            .ToList();
    }

    /// <summary>
    /// Casts one selection ray and returns the COM identity of the face it picks, or IntPtr.Zero on
    /// a miss, a hit outside the group, or any exception. The selection is cleared first, so that
    /// index 1 refers to this ray's pick.
    /// </summary>
    private static IntPtr SelectFaceKeyAlongRay(
        SwModelDoc2 doc,
        SelectionMgr selectionManager,
        IReadOnlyList<Component2> visibilityGroupComponents,
        double[] originMm,
        double[] direction)
    {
        try
        {
            _ = ((IModelDoc2)doc).ClearSelection2(true);
            // SelectByRay takes its origin in metres, so the millimetre origin is divided by 1000.
            // The direction is a unit vector and needs no scaling.
            bool found = ((IModelDocExtension)((IModelDoc2)doc).Extension).SelectByRay(
                originMm[0] / 1000.0,
                originMm[1] / 1000.0,
                originMm[2] / 1000.0,
                direction[0],
                direction[1],
                direction[2],
                0.00075,
                (int)swSelectType_e.swSelFACES,
                false,
                0,
                0);
            if (!found || selectionManager.GetSelectedObjectCount2(-1) <= 0)
            {
                return IntPtr.Zero;
            }

            object selectedComponentObject = selectionManager.GetSelectedObjectsComponent4(1, -1);
            // Rejects hits on components outside the group. A face with no owning component object
            // is not filtered out here.
            if (selectedComponentObject is Component2 selectedComponent &&
                !visibilityGroupComponents.Any(component => AreSameAssemblyComponent(selectedComponent, component)))
            {
                return IntPtr.Zero;
            }

            object selectedFace = selectionManager.GetSelectedObject6(1, -1);
            if (selectedFace is null)
            {
                return IntPtr.Zero;
            }
            return ComIdentity(selectedFace);
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Spreads nine parallel rays over the box's silhouette as seen along viewDirection. The grid
    /// fractions 0.5/3, 1.5/3 and 2.5/3 put each ray at a cell centre, so no ray runs along the box
    /// edges.
    /// </summary>
    private static IEnumerable<(double[] Origin, double[] Direction)> ViewProbeRays(Box box, double[] viewDirection)
    {
        (double[] right, double[] up) = ViewPlaneAxes(viewDirection);
        List<double[]> points = BoxCornerList(box);
        (double minRight, double maxRight) = Extent1D(points, right);
        (double minUp, double maxUp) = Extent1D(points, up);
        const int grid = 3;
        for (int rightIndex = 0; rightIndex < grid; rightIndex++)
        {
            double rightFraction = (rightIndex + 0.5) / grid;
            double rightValue = Lerp(minRight, maxRight, rightFraction);
            for (int upIndex = 0; upIndex < grid; upIndex++)
            {
                double upFraction = (upIndex + 0.5) / grid;
                double upValue = Lerp(minUp, maxUp, upFraction);
                // The origin keeps the box's right/up coordinates and sits 5000 mm out along
                // viewDirection. The ray then points back along -viewDirection, toward the box.
                double[] origin = Vec.Add(Vec.Add(Vec.Mul(right, rightValue), Vec.Mul(up, upValue)), Vec.Mul(viewDirection, 5000.0));
                yield return (origin, Vec.Normalize(Vec.Mul(viewDirection, -1.0)));
            }
        }
    }

    private static List<double[]> VisibilityViewDirectionsMm() =>
    [
        [1, 0, 0],
        [-1, 0, 0],
        [0, 1, 0],
        [0, -1, 0],
        [0, 0, 1],
        [0, 0, -1],
    ];

    /// <summary>
    /// Builds two unit axes perpendicular to the view direction. The seed switches to +Y when the
    /// direction is nearly parallel to Z, so the cross product never collapses. For [1,0,0] this
    /// gives right = [0,1,0] and up = [0,0,1].
    /// </summary>
    private static (double[] Right, double[] Up) ViewPlaneAxes(double[] direction)
    {
        double[] seed = Math.Abs(direction[2]) < 0.9 ? [0, 0, 1] : [0, 1, 0];
        double[] right = Vec.Normalize(Vec.Cross(seed, direction));
        double[] up = Vec.Normalize(Vec.Cross(direction, right));
        return (right, up);
    }

    private static List<double[]> BoxCornerList(Box box) =>
    [
        [box.XMin, box.YMin, box.ZMin],
        [box.XMin, box.YMin, box.ZMax],
        [box.XMin, box.YMax, box.ZMin],
        [box.XMin, box.YMax, box.ZMax],
        [box.XMax, box.YMin, box.ZMin],
        [box.XMax, box.YMin, box.ZMax],
        [box.XMax, box.YMax, box.ZMin],
        [box.XMax, box.YMax, box.ZMax],
    ];

    /// <summary>
    /// Gives the range of the points' projections onto axis. Traced over the box corners, this is
    /// the box's extent as seen along that axis.
    /// </summary>
    private static (double Min, double Max) Extent1D(IReadOnlyList<double[]> points, double[] axis)
    {
        List<double> values = points.Select(point => Vec.Dot(point, axis)).ToList();
        return (values.Min(), values.Max());
    }

    private static double Lerp(double a, double b, double t) => a + ((b - a) * t);

    /// <summary>
    /// GetComponents(false) returns components at every level, not only the top level. Each one has
    /// its current state recorded before it is set to visible (group member) or hidden (everything
    /// else).
    /// </summary>
    private static void SetComponentVisibilityForPartPreviews(AssemblyDoc assembly, IReadOnlyList<Component2> visibleComponents, IDictionary<Component2, int> originalVisibility)
    {
        List<Component2> components = (((IAssemblyDoc)assembly).GetComponents(false) as object[] ?? []).OfType<Component2>().ToList();
        foreach (Component2 component in components)
        {
            int original = UnknownVisibility;
            try
            {
                // If reading fails, the UnknownVisibility sentinel is stored, so that the restore
                // step skips this component.
                original = ((IComponent2)component).Visible;
            }
            catch
            {
            }

            originalVisibility[component] = original;
            ((IComponent2)component).Visible = visibleComponents.Any(visible => AreSameAssemblyComponent(component, visible))
                ? (int)swComponentVisibilityState_e.swComponentVisible
                : (int)swComponentVisibilityState_e.swComponentHidden;
        }
    }

    /// <summary>
    /// Restore failures are swallowed one component at a time, so that one bad component does not
    /// stop the others being restored.
    /// </summary>
    private static void RestoreComponentVisibility(IDictionary<Component2, int> originalVisibility)
    {
        foreach (KeyValuePair<Component2, int> item in originalVisibility)
        {
            try
            {
                if (item.Value != UnknownVisibility)
                {
                    ((IComponent2)item.Key).Visible = item.Value;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Tests three levels in turn: the same managed reference, then the same COM IUnknown pointer,
    /// then names and paths compared by IsSameComponentReference. Name and path reads that fail
    /// become empty strings.
    /// </summary>
    private static bool AreSameAssemblyComponent(Component2 a, Component2 b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        IntPtr aIdentity = ComIdentity(a);
        IntPtr bIdentity = ComIdentity(b);
        if (aIdentity != IntPtr.Zero && bIdentity != IntPtr.Zero && aIdentity == bIdentity)
        {
            return true;
        }
        string aName = Safe(() => ((IComponent2)a).Name2, "");
        string bName = Safe(() => ((IComponent2)b).Name2, "");
        string aPath = Safe(() => ((IComponent2)a).GetPathName(), "");
        string bPath = Safe(() => ((IComponent2)b).GetPathName(), "");
        return IsSameComponentReference(aName, bName, aPath, bPath);
    }

    /// <summary>
    /// Returns the object's IUnknown pointer as an identity key. The reference added by
    /// GetIUnknownForObject is released before returning, so only the pointer value is used for
    /// comparison, never for calls.
    /// </summary>
    private static IntPtr ComIdentity(object? value)
    {
        if (value is null)
        {
            return IntPtr.Zero;
        }
        IntPtr unknown = IntPtr.Zero;
        try
        {
            unknown = Marshal.GetIUnknownForObject(value);
            return unknown;
        }
        catch
        {
            return IntPtr.Zero;
        }
        finally
        {
            if (unknown != IntPtr.Zero)
            {
                Marshal.Release(unknown);
            }
        }
    }

    /// <summary>
    /// Reads the component box through a dynamic call and converts metres to millimetres. A failed
    /// call, fewer than six values, or any NaN or infinite value gives null.
    /// </summary>
    private static Box? ComponentBoxMmFromSolidWorks(Component2? component)
    {
        if (component is null)
        {
            return null;
        }
        try
        {
            object rawBox = ((dynamic)component).GetBox(false, false);
            double[] raw = ToDoubleArray(rawBox).Take(6).Select(v => v * 1000.0).ToArray();
            if (raw.Length < 6 || raw.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
            {
                return null;
            }
            return Box.FromArray(raw);
        }
        catch
        {
            return null;
        }
    }

    private static double[] BoundsCenterMm(Box box) => [
        (box.XMin + box.XMax) / 2.0,
        (box.YMin + box.YMax) / 2.0,
        (box.ZMin + box.ZMax) / 2.0
    ];

    /// <summary>
    /// Returns the index of the entry with the largest magnitude. On a tie the earlier index wins,
    /// so [0.5, -2, 2] gives 1. The array needs at least one element.
    /// </summary>
    private static int LargestAbsoluteComponentIndex(double[] values)
    {
        int bestIndex = 0;
        double bestValue = Math.Abs(values[0]);
        for (int i = 1; i < values.Length; i++)
        {
            double value = Math.Abs(values[i]);
            if (value > bestValue)
            {
                bestValue = value;
                bestIndex = i;
            }
        }
        return bestIndex;
    }

    /// <summary>
    /// Makes a unit vector along one coordinate axis. An out-of-range index is clamped to 0..2, and
    /// a sign of zero counts as positive.
    /// </summary>
    private static double[] CoordinateNormalVector(int axisIndex, double sign)
    {
        double[] normal = new double[3];
        normal[Math.Clamp(axisIndex, 0, 2)] = sign >= 0.0 ? 1.0 : -1.0;
        return normal;
    }

    /// <summary>
    /// Projects both boxes onto the plane perpendicular to normal and intersects the two
    /// rectangles. For example, U ranges [0,10] and [5,20] with V ranges [0,4] and [1,3] give width
    /// 5, height 2 and area 10. Boxes that only touch, or do not overlap, give all zeros.
    /// </summary>
    private static (double IntersectionAreaMm2, double WidthMm, double HeightMm) PlanarOverlapArea(Box a, Box b, double[] normal)
    {
        (double[] u, double[] v) = PlanarAxes(normal);
        (double minU, double maxU, double minV, double maxV) = Project(a, u, v);
        (double bMinU, double bMaxU, double bMinV, double bMaxV) = Project(b, u, v);
        double width = Math.Min(maxU, bMaxU) - Math.Max(minU, bMinU);
        double height = Math.Min(maxV, bMaxV) - Math.Max(minV, bMinV);
        return width > 0.0 && height > 0.0 ? (width * height, width, height) : (0.0, 0.0, 0.0);
    }

    /// <summary>
    /// Uses the same seed choice as ViewPlaneAxes, but normalizes the normal first, so callers may
    /// pass a vector that is not unit length.
    /// </summary>
    private static (double[] U, double[] V) PlanarAxes(double[] normal)
    {
        double[] n = Vec.Normalize(normal);
        double[] seed = Math.Abs(n[2]) < 0.9 ? [0, 0, 1] : [0, 1, 0];
        double[] u = Vec.Normalize(Vec.Cross(seed, n));
        double[] v = Vec.Normalize(Vec.Cross(n, u));
        return (u, v);
    }

    private static (double MinU, double MaxU, double MinV, double MaxV) Project(Box box, double[] u, double[] v)
    {
        List<double[]> points = BoxCorners(box).ToList();
        List<double> us = points.Select(p => Vec.Dot(p, u)).ToList();
        List<double> vs = points.Select(p => Vec.Dot(p, v)).ToList();
        return (us.Min(), us.Max(), vs.Min(), vs.Max());
    }

    /// <summary>
    /// Decides whether two planar faces overlap inside their trimmed boundaries. Both triangle
    /// meshes are projected into face a's plane basis, and the convex overlap area of every
    /// triangle pair is added up. A missing mesh or a missing normal on a returns Unverified rather
    /// than a rejection.
    /// </summary>
    private static TrimmedPatchVerification VerifyTrimmedPlanarPatches(
        FaceEvidence a,
        FaceEvidence b)
    {
        EnsureFaceTessellation(a);
        EnsureFaceTessellation(b);
        if (a.TrianglesMm.Count == 0 || b.TrianglesMm.Count == 0 || a.Normal is null)
        {
            return TrimmedPatchVerification.Unverified("planar_trimmed_mesh_unavailable");
        }

        (double[] u, double[] v) = PlanarAxes(a.Normal);
        // The required overlap is 0.05% of the smaller face area, clamped to the range 0.05 to 1.0
        // mm². For example, 400 mm² gives 0.2, 10 mm² gives 0.05, and 5000 mm² gives 1.0.
        double minimumIntersectionAreaMm2 = Math.Max(0.05, Math.Min(1.0, Math.Min(a.AreaMm2, b.AreaMm2) * 0.0005));
        double intersectionAreaMm2 = 0.0;
        int intersectionTriangleCount = 0;
        List<(List<double[]> Polygon, (double MinU, double MaxU, double MinV, double MaxV) Box)> aTriangles = a.TrianglesMm
            .Select(triangle => TriangleInPlaneBasis(triangle, u, v))
            .Select(polygon => (polygon, PolygonBoundsUv(polygon)))
            .ToList();
        List<(List<double[]> Polygon, (double MinU, double MaxU, double MinV, double MaxV) Box)> bTriangles = b.TrianglesMm
            .Select(triangle => TriangleInPlaneBasis(triangle, u, v))
            .Select(polygon => (polygon, PolygonBoundsUv(polygon)))
            .ToList();
        foreach ((List<double[]> aPolygon, (double MinU, double MaxU, double MinV, double MaxV) aBox) in aTriangles)
        {
            foreach ((List<double[]> bPolygon, (double MinU, double MaxU, double MinV, double MaxV) bBox) in bTriangles)
            {
                // A cheap UV bounding-box test skips triangle pairs that cannot overlap before the
                // exact polygon intersection is computed.
                if (!UvBoundingBoxesOverlap(aBox, bBox, 0.000001))
                {
                    continue;
                }
                double overlapArea = ConvexIntersectionArea(aPolygon, bPolygon);
                if (overlapArea <= 0.00000001)
                {
                    continue;
                }
                intersectionAreaMm2 += overlapArea;
                intersectionTriangleCount++;
                // Stops at the first point where the running sum reaches the threshold. The
                // reported area and triangle count are therefore lower bounds, not totals.
                if (intersectionAreaMm2 >= minimumIntersectionAreaMm2)
                {
                    double extensionResidual = PlanarDistanceMm(a, b);
                    return new TrimmedPatchVerification(
                        true,
                        "trimmed_interface_confirmed",
                        "planar_tessellated_trimmed_domain_intersection",
                        intersectionAreaMm2,
                        intersectionTriangleCount,
                        extensionResidual,
                        double.NaN);
                }
            }
        }

        // Not reaching the threshold means the faces overlap at most on their extended surfaces.
        // The residual is set to infinity and PlanarDistanceMm is not computed.
        return new TrimmedPatchVerification(
            false,
            "extension_only_rejected",
            "planar_tessellated_trimmed_domain_intersection",
            intersectionAreaMm2,
            intersectionTriangleCount,
            double.PositiveInfinity,
            double.NaN);
    }

    /// <summary>
    /// Checks whether two cylindrical faces share trimmed surface. Both faces are expressed in face
    /// a's axis frame, their axial ranges are compared, and then angular overlap is probed slice by
    /// slice.
    /// </summary>
    private static TrimmedPatchVerification VerifyTrimmedCylindricalPatches(FaceEvidence a, FaceEvidence b)
    {
        if (a.Axis is null || a.AxisPointMm is null || b.Axis is null || b.AxisPointMm is null)
        {
            return TrimmedPatchVerification.Unverified("cylindrical_analytic_axis_unavailable");
        }

        double[] axis = Vec.Normalize(a.Axis);
        double[] origin = a.AxisPointMm;
        // Using a's axis point and direction for both faces puts their axial and angular
        // coordinates in one frame, so the ranges can be compared directly.
        if (!TryCylindricalTrimmedParamDomain(a, origin, axis, out CylindricalTrimmedParamDomain aDomain) ||
            !TryCylindricalTrimmedParamDomain(b, origin, axis, out CylindricalTrimmedParamDomain bDomain))
        {
            return TrimmedPatchVerification.Unverified("cylindrical_trimmed_param_domain_unavailable");
        }

        double axialIntersectionMm = Math.Min(aDomain.AxialMaxMm, bDomain.AxialMaxMm) -
                                     Math.Max(aDomain.AxialMinMm, bDomain.AxialMinMm);
        // The axial ranges must overlap by more than 0.05 mm. The residual reported here is the
        // difference in radius.
        if (axialIntersectionMm <= 0.05)
        {
            return new TrimmedPatchVerification(
                false,
                "trimmed_domain_rejected",
                "cylindrical_trimmed_param_axial_ranges_do_not_overlap",
                0.0,
                0,
                Math.Abs(a.RadiusMm - b.RadiusMm),
                double.NaN);
        }

        double normalDot = aDomain.NormalSense * bDomain.NormalSense;
        double axialMin = Math.Max(aDomain.AxialMinMm, bDomain.AxialMinMm);
        double axialMax = Math.Min(aDomain.AxialMaxMm, bDomain.AxialMaxMm);
        const double probeLengthMm = 2.0;
        int testedSliceCount = 0;
        // Walks the shared axial range in 2 mm slices and tests the angular coverage at each slice
        // centre. An overlap from 0 to 5 mm is probed at 1, 3 and 4.5 mm.
        for (double start = axialMin; start < axialMax - 0.000000001; start += probeLengthMm)
        {
            double end = Math.Min(axialMax, start + probeLengthMm);
            if (end - start <= 0.000000001)
            {
                continue;
            }
            double probeCenterAxialMm = (start + end) * 0.5;
            testedSliceCount++;
            List<AngularInterval> aIntervals = TrimmedCylindricalAngularIntervalsAtAxial(aDomain, probeCenterAxialMm);
            if (aIntervals.Count == 0)
            {
                continue;
            }
            List<AngularInterval> bIntervals = TrimmedCylindricalAngularIntervalsAtAxial(bDomain, probeCenterAxialMm);
            if (bIntervals.Count == 0 || !AngularIntervalListsOverlap(aIntervals, bIntervals))
            {
                continue;
            }
            // The first slice with angular overlap decides the result. The product of the two
            // normal senses must be finite and at most -0.5, meaning the faces face each other, or
            // the pair is rejected.
            if (!double.IsFinite(normalDot) || normalDot > -0.5)
            {
                return new TrimmedPatchVerification(
                    false,
                    "trimmed_domain_rejected",
                    "cylindrical_trimmed_face_angular_intersection_but_normals_not_opposed",
                    0.0,
                    1,
                    Math.Abs(a.RadiusMm - b.RadiusMm),
                    normalDot);
            }
            return new TrimmedPatchVerification(
                true,
                "trimmed_cylindrical_domain_confirmed",
                "cylindrical_trimmed_face_2mm_slice_angular_intersection",
                0.0,
                1,
                Math.Abs(a.RadiusMm - b.RadiusMm),
                normalDot);
        }

        // The reason text separates two failures: an axial overlap too short to form any slice,
        // and slices that were tested but never overlapped in angle.
        return new TrimmedPatchVerification(
            false,
            "trimmed_domain_rejected",
            testedSliceCount == 0
                ? "cylindrical_trimmed_face_no_testable_axial_slice"
                : "cylindrical_trimmed_face_no_angular_intersection_in_2mm_slices",
            0.0,
            0,
            Math.Abs(a.RadiusMm - b.RadiusMm),
            normalDot);
    }
}
