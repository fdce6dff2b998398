/*
 * Turns a section B-rep analysis report into a Markdown summary, and supplies the low-level
 * helpers used to read SolidWorks COM data. Those helpers cover late-bound property reads,
 * coercion of COM variant arrays, component transforms applied to points, vectors and boxes,
 * exception-swallowing wrappers, feature-chain walking and enum naming. The transform helpers read
 * one flat double array, normally fetched and cached by ComponentTransform. In it, entries 0–8
 * form the rotation block, 9–11 the translation (multiplied by 1000 into millimeters) and 12 a
 * scale. An array shorter than a helper needs makes it hand its input back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal partial class Program {
    /// <summary>
    /// Builds the Markdown in a fixed order: a bullet summary of counts, then the plane and
    /// assembly frame, then one section per non-empty collection. Header counts are the full
    /// collection sizes, while most listed sections are cut to 120, 60, 40 or 12 entries, so a
    /// count can exceed the lines printed below it.
    /// </summary>
    internal static string RenderReport(SectionBrepReport report)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Section B-rep Report");
        sb.AppendLine($"- Ok: {report.Ok}");
        sb.AppendLine($"- Path: `{report.Path}`");
        sb.AppendLine($"- Document kind: `{report.DocumentKind}`");
        sb.AppendLine($"- Message: {report.Message}");
        // Only the first non-empty line of a multi-line error is kept, so the bullet stays on one
        // line; "Boom\r\n   at X" prints as `Boom`.
        if (!string.IsNullOrWhiteSpace(report.Error)) sb.AppendLine($"- Error: `{report.Error.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()}`");
        if (!string.IsNullOrWhiteSpace(report.OutputDir)) sb.AppendLine($"- Output dir: `{report.OutputDir}`");
        sb.AppendLine($"- Axis group: `{report.AxisGroupId}`");
        sb.AppendLine($"- Canonical edges: {report.CanonicalSection.Edges.Count}");
        sb.AppendLine($"- Assembly components: {report.AssemblyComponents.Count}");
        sb.AppendLine($"- Component evidence packages: {report.ComponentEvidencePackages.Count}");
        sb.AppendLine($"- Part image plan items: {report.PartImagePlan.Count}");
        sb.AppendLine($"- Assembly faces: {report.AssemblyFaces.Count}");
        sb.AppendLine($"- Assembly face contacts: {report.AssemblyFaceContacts.Count}");
        sb.AppendLine($"- Assembly mates: {report.AssemblyMates.Count}");
        sb.AppendLine($"- Mechanical features: {report.FeatureGraph.Features.Count}");
        if (report.ImageExport != null)
        {
            sb.AppendLine($"- Image export: {report.ImageExport.SuccessCount}/{report.ImageExport.Views.Count} views -> `{report.ImageExport.OutputDir}`");
        }
        if (report.SectionImagePlan.Requests.Count > 0)
        {
            sb.AppendLine($"- Auto section image plan: {report.SectionImagePlan.Requests.Count}/{report.SectionImagePlan.MaxRequests} requests");
        }
        sb.AppendLine();
        sb.AppendLine("## Plane");
        sb.AppendLine($"- Origin: [{string.Join(", ", report.SectionPlane.OriginMm)}]");
        sb.AppendLine($"- Axis: [{string.Join(", ", report.SectionPlane.AxisMm)}]");
        sb.AppendLine($"- Plane normal: [{string.Join(", ", report.SectionPlane.PlaneNormalMm)}]");
        sb.AppendLine();
        sb.AppendLine("## Assembly Frame");
        sb.AppendLine($"- Shaft axis: [{string.Join(", ", report.AssemblyFrame.ShaftAxisMm)}]");
        sb.AppendLine($"- Vertical axis: [{string.Join(", ", report.AssemblyFrame.VerticalAxisMm)}]");
        sb.AppendLine($"- Inference: {report.AssemblyFrame.Inference}");
        sb.AppendLine();
        if (report.AssemblyComponents.Count > 0)
        {
            sb.AppendLine("## Assembly Components");
            foreach (var c in report.AssemblyComponents.Take(120))
            {
                sb.AppendLine($"- {c.Id}: {c.DisplayName}, category={c.Category}, review_scope={c.ReviewScope}, bodies={c.BodyCount}, faces={c.FaceCount}, file=`{c.FileName}`");
            }
            sb.AppendLine();
        }
        if (report.ComponentEvidencePackages.Count > 0)
        {
            sb.AppendLine("## Component Evidence Packages");
            foreach (var pkg in report.ComponentEvidencePackages.Take(120))
            {
                sb.AppendLine($"- {pkg.ComponentId}: {pkg.DisplayName}, review_scope={pkg.ReviewScope}, brep_source={pkg.BrepSource}, image_source={pkg.ImageSource}, faces={pkg.FaceRefs.Count}, features={pkg.FeatureIds.Count}, contacts={pkg.ContactIds.Count}, mates={pkg.MateIds.Count}, part_image_plan={pkg.PartImagePlanId}");
            }
            sb.AppendLine();
        }
        if (report.PartImagePlan.Count > 0)
        {
            sb.AppendLine("## Part Image Plan");
            foreach (var item in report.PartImagePlan.Take(120))
            {
                sb.AppendLine($"- {item.Id}: {item.DisplayName}, file=`{item.ComponentFileName}`, brep_source={item.BrepSource}, image_source={item.ImageSource}, do_not_reextract_brep={item.DoNotReextractBrep}, views={string.Join(",", item.SuggestedViews)}");
            }
            sb.AppendLine();
        }
        if (report.ComponentContextImagePlan.Count > 0)
        {
            sb.AppendLine("## Component Context Image Plan");
            foreach (var item in report.ComponentContextImagePlan.Take(120))
            {
                // Only the first eight shown and internal component ids appear per plan item, and
                // longer lists are cut without a marker.
                var shown = string.Join(",", item.ShowComponents.Take(8).Select(c => c.ComponentId));
                var internalMembers = string.Join(",", item.InternalMembers.Take(8).Select(c => c.ComponentId));
                sb.AppendLine($"- {item.Id}: target={item.TargetComponentId} `{item.TargetDisplayName}`, group={item.GroupId}, strategy={item.Strategy}, display={item.DisplayMode}, views={string.Join(",", item.SuggestedViews)}, shown=[{shown}], internal_members=[{internalMembers}]");
            }
            sb.AppendLine();
        }
        // Every entry of Components gets a heading, even one with no section entities, and at most
        // 12 entities are listed as kind#index with provenance.
        foreach (var body in report.Components)
        {
            sb.AppendLine($"## {body.ComponentName}");
            sb.AppendLine($"- Category: {body.Category}");
            sb.AppendLine($"- Entities: {body.SectionEntities.Count}");
            foreach (var entity in body.SectionEntities.Take(12)) sb.AppendLine($"  - {entity.EntityKind}#{entity.EntityIndex} via {entity.Provenance}");
            sb.AppendLine();
        }
        if (report.AssemblyFaceContacts.Count > 0)
        {
            sb.AppendLine("## Assembly Face Contacts");
            foreach (var contact in report.AssemblyFaceContacts.Take(40))
            {
                sb.AppendLine($"- {contact.MateRole}: {contact.ComponentDisplayNameA} face#{contact.FaceA} ({contact.FaceRoleA}/{contact.OrientationRoleA}/{contact.SurfaceProcessRoleA}) <-> {contact.ComponentDisplayNameB} face#{contact.FaceB} ({contact.FaceRoleB}/{contact.OrientationRoleB}/{contact.SurfaceProcessRoleB}), confidence={contact.Confidence}, gap={contact.GapMm}");
            }
            sb.AppendLine();
        }
        if (report.AssemblyMates.Count > 0)
        {
            sb.AppendLine("## Assembly Mates");
            foreach (var mate in report.AssemblyMates.Take(60))
            {
                sb.AppendLine($"- {mate.Id}: {mate.MateTypeName}/{mate.AlignmentName}, {mate.ComponentDisplayNameA} <-> {mate.ComponentDisplayNameB}, name=`{mate.MateName}`");
            }
            sb.AppendLine();
        }
        if (report.FeatureGraph.Features.Count > 0)
        {
            sb.AppendLine("## Mechanical Feature Graph");
            foreach (var feature in report.FeatureGraph.Features.Take(40))
            {
                var possible = string.Join(",", feature.PossibleFunctions.Take(3));
                var faceRefs = string.Join(",", feature.FaceRefs.Take(4));
                // A blank display name is replaced by the internal component name.
                var displayName = string.IsNullOrWhiteSpace(feature.ComponentDisplayName) ? feature.ComponentName : feature.ComponentDisplayName;
                sb.AppendLine($"- {feature.Id}: type={feature.Type}, component={displayName}, faces=[{faceRefs}], possible={possible}, confidence={feature.Confidence}");
            }
            sb.AppendLine();
        }
        // The contract section depends on Schema alone; a contract with feature types but a blank
        // schema prints nothing.
        if (!string.IsNullOrWhiteSpace(report.SemanticFusionContract.Schema))
        {
            sb.AppendLine("## Semantic Fusion Contract");
            sb.AppendLine($"- Schema: `{report.SemanticFusionContract.Schema}`");
            sb.AppendLine($"- Feature types: {string.Join(", ", report.SemanticFusionContract.FeatureTypes)}");
            sb.AppendLine("- Pipeline:");
            foreach (var step in report.SemanticFusionContract.Pipeline) sb.AppendLine($"  - {step}");
            sb.AppendLine("- Semantic types:");
            foreach (var semanticType in report.SemanticFusionContract.SemanticTypes) sb.AppendLine($"  - {semanticType.Name}: {semanticType.Purpose}");
            sb.AppendLine();
        }
        if (report.ImageExport != null)
        {
            sb.AppendLine("## Model Images");
            foreach (var view in report.ImageExport.Views)
            {
                sb.AppendLine($"- {view.ViewName}: ok={view.Ok}, file=`{view.OutputPath}`, errors={view.SaveErrors}, warnings={view.SaveWarnings}, message={view.Message}");
            }
            sb.AppendLine();
        }
        if (report.SectionImagePlan.Requests.Count > 0)
        {
            sb.AppendLine("## Auto Section Image Plan");
            foreach (var request in report.SectionImagePlan.Requests)
            {
                sb.AppendLine($"- {request.Rule}: plane={request.PlaneKey}, offset_mm={request.OffsetMm}, target={request.Target}, reason={request.Reason}");
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }
    /// <summary>
    /// Reads a property by name through late binding, for COM objects whose interface is not known
    /// at compile time; a missing property or failing getter surfaces as an exception from
    /// InvokeMember.
    /// </summary>
    internal static object? Prop(object obj, string name) => obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, binder: null, target: obj, args: null);
    /// <summary>
    /// Normalizes a COM variant result to object[]: an object[] comes back as the same instance,
    /// any other array (such as double[]) is boxed into a new array, and null or a non-array value
    /// gives an empty array.
    /// </summary>
    internal static object[] AsObjectArray(object? value)
    {
        if (value is object[] items) return items;
        if (value is Array array) return array.Cast<object>().ToArray();
        return Array.Empty<object>();
    }
    internal static double[] ToDoubleArray(object? value)
    {
        if (value is double[] doubles) return doubles;
        if (value is float[] floats) return floats.Select(x => (double)x).ToArray();
        if (value is object?[] objects) return objects.Select(x => Convert.ToDouble(x)).ToArray();
        if (value is Array arr) return arr.Cast<object>().Select(Convert.ToDouble).ToArray();
        return Array.Empty<double>();
    }
    /// <summary>
    /// Returns the component's flat transform array, memoized in the caller's cache by Name2 so
    /// repeated lookups skip the COM call. A blank or unreadable name is never cached. A failing
    /// Transform2 read is cached as an empty array, which makes TransformPoint, TransformVector and
    /// TransformBox return their input unchanged for that component.
    /// </summary>
    internal static double[] ComponentTransform(Component2 component, IDictionary<string, double[]> cache)
    {
        var name = Safe(() => component.Name2, "");
        if (!string.IsNullOrWhiteSpace(name) && cache.TryGetValue(name, out var cached)) return cached;
        var value = Safe(() => {
            var transform = component.Transform2;
            return transform == null ? Array.Empty<double>() : ToDoubleArray(transform.ArrayData);
        }, Array.Empty<double>());
        if (!string.IsNullOrWhiteSpace(name)) cache[name] = value;
        return value;
    }
    /// <summary>
    /// Applies rotation, scale and translation to a millimeter point. Example: identity rotation,
    /// translation (0.1, 0, 0) and scale 1 turn (5, 0, 0) into (105, 0, 0). A scale within 1e-12 of
    /// zero is treated as 1, so points are not collapsed onto the translation.
    /// </summary>
    internal static double[] TransformPoint(double[] transform, double[] pointMm)
    {
        // The guard returns the same pointMm instance, not a copy.
        if (transform.Length < 13 || pointMm.Length < 3) return pointMm;
        // SolidWorks: X' = X*R00 + Y*R10 + Z*R20 + translation. Translation is meters.
        var scale = transform.Length > 12 && Math.Abs(transform[12]) > 1e-12 ? transform[12] : 1.0;
        return new[]
        {
            scale * (pointMm[0] * transform[0] + pointMm[1] * transform[3] + pointMm[2] * transform[6]) + transform[9] * 1000.0,
            scale * (pointMm[0] * transform[1] + pointMm[1] * transform[4] + pointMm[2] * transform[7]) + transform[10] * 1000.0,
            scale * (pointMm[0] * transform[2] + pointMm[1] * transform[5] + pointMm[2] * transform[8]) + transform[11] * 1000.0
        };
    }
    /// <summary>
    /// Undoes TransformPoint: subtract the translation in millimeters, divide by scale, then
    /// multiply by the transpose of the rotation block used forward. That transpose is the inverse
    /// when the block is a pure rotation. Continuing the TransformPoint example, (105, 0, 0) maps
    /// back to (5, 0, 0).
    /// </summary>
    internal static double[] InverseTransformPoint(double[] transform, double[] pointMm)
    {
        if (transform.Length < 13 || pointMm.Length < 3) return pointMm;
        // The length check above already guarantees index 12 exists.
        var scale = Math.Abs(transform[12]) > 1e-12 ? transform[12] : 1.0;
        var x = (pointMm[0] - transform[9] * 1000.0) / scale;
        var y = (pointMm[1] - transform[10] * 1000.0) / scale;
        var z = (pointMm[2] - transform[11] * 1000.0) / scale;
        return new[]
        {
            x * transform[0] + y * transform[1] + z * transform[2],
            x * transform[3] + y * transform[4] + z * transform[5],
            x * transform[6] + y * transform[7] + z * transform[8]
        };
    }
    /// <summary>
    /// Rotates and scales a direction without translation, since a vector has no position. Only
    /// nine entries are needed, and the scale is applied only when index 12 is present. The result
    /// is not renormalized, so a scale of 2 doubles the vector's length.
    /// </summary>
    internal static double[] TransformVector(double[] transform, double[] vector)
    {
        if (transform.Length < 9 || vector.Length < 3) return vector;
        var scale = transform.Length > 12 && Math.Abs(transform[12]) > 1e-12 ? transform[12] : 1.0;
        return new[]
        {
            scale * (vector[0] * transform[0] + vector[1] * transform[3] + vector[2] * transform[6]),
            scale * (vector[0] * transform[1] + vector[1] * transform[4] + vector[2] * transform[7]),
            scale * (vector[0] * transform[2] + vector[1] * transform[5] + vector[2] * transform[8])
        };
    }
    /// <summary>
    /// Transforms all eight corners and takes their per-axis minimum and maximum, returned as
    /// [xmin, ymin, zmin, xmax, ymax, zmax]. Under rotation the result encloses the turned box and
    /// can grow: a 10 mm cube turned 45° about Z becomes about 14.14 mm wide in X and Y.
    /// </summary>
    internal static double[] TransformBox(double[] transform, double[] bboxMm)
    {
        if (transform.Length < 13) return bboxMm;
        var points = BoxCorners(Box.FromArray(bboxMm)).Select(point => TransformPoint(transform, point)).ToList();
        return new[] { points.Min(p => p[0]), points.Min(p => p[1]), points.Min(p => p[2]), points.Max(p => p[0]), points.Max(p => p[1]), points.Max(p => p[2]) };
    }
    /// <summary>
    /// Does the job of TransformPoint through the SolidWorks math utility via dynamic dispatch.
    /// Millimeters are converted to meters for CreatePoint, multiplied by the component's
    /// Transform2, then scaled back. No Safe wrapper or cache is used, so COM errors reach the
    /// caller; a result with fewer than three values returns the input point.
    /// </summary>
    internal static double[] ComponentTransformedPoint(object mathUtility, Component2 component, double[] pointMm)
    {
        var mathPoint = ((dynamic)mathUtility).CreatePoint(new double[] { pointMm[0] / 1000.0, pointMm[1] / 1000.0, pointMm[2] / 1000.0 });
        var transformedPoint = mathPoint.MultiplyTransform(component.Transform2);
        double[] value = ToDoubleArray(transformedPoint.ArrayData);
        return value.Length >= 3 ? new[] { value[0] * 1000.0, value[1] * 1000.0, value[2] * 1000.0 } : pointMm;
    }
    /// <summary>
    /// Box counterpart of ComponentTransformedPoint. It makes one COM round trip per corner, eight
    /// per box, and returns the same min/max layout as TransformBox.
    /// </summary>
    internal static double[] ComponentTransformedBox(object mathUtility, Component2 component, double[] bboxMm)
    {
        var points = BoxCorners(Box.FromArray(bboxMm)).Select(p => ComponentTransformedPoint(mathUtility, component, p)).ToList();
        return new[] { points.Min(p => p[0]), points.Min(p => p[1]), points.Min(p => p[2]), points.Max(p => p[0]), points.Max(p => p[1]), points.Max(p => p[2]) };
    }
    /// <summary>
    /// Returns the function's value, or the fallback on any exception of any type. The fallback
    /// argument is evaluated before the call, so a costly fallback expression always runs.
    /// </summary>
    internal static T Safe<T>(Func<T> func, T fallback = default!)
    {
        try { return func(); } catch { return fallback; }
    }
    /// <summary>
    /// Walks the feature chain from the given feature, yielding each feature at most once per key,
    /// with keys compared case-insensitively.
    /// </summary>
    internal static IEnumerable<Feature> IterateFeatures(Feature feature)
    {
        return IterateFeatures(feature, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }
    internal static IEnumerable<Feature> IterateFeatures(Feature feature, HashSet<string> visited)
    {
        // The key is the feature ID, else its name, else a fresh GUID. The nested fallback is
        // computed eagerly, so Name is read even when GetID succeeds, and a feature with neither
        // gets a key that never matches another.
        var key = Safe(() => feature.GetID().ToString(), Safe(() => feature.Name, Guid.NewGuid().ToString()));
        // A repeated key ends this branch, which stops cycles in the chain and repeats from the
        // nested calls.
        if (!visited.Add(key)) yield break;
        yield return feature;
        Feature? next = Safe(() => feature.GetNextFeature() as Feature, null);
        // Each recursive call already walks the rest of the chain after next. When it returns, the
        // following features are already in visited and yield nothing, so output is plain chain
        // order with one nested enumerator per step.
        while (next != null)
        {
            foreach (var child in IterateFeatures(next, visited)) yield return child;
            next = Safe(() => next!.GetNextFeature() as Feature, null);
        }
    }
    /// <summary>
    /// Builds an identity key for a COM object from its IUnknown pointer, which COM keeps the same
    /// for one object across its interface references. On failure or a null pointer the fallback is
    /// returned. The key only means something while the object is alive, since a released pointer
    /// value can be reused.
    /// </summary>
    internal static string ObjectKey(object value, string fallback)
    {
        try
        {
            var unknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(value);
            try
            {
                // IntPtr.ToString renders the pointer as a decimal number.
                if (unknown != IntPtr.Zero) return unknown.ToString();
            }
            finally
            {
                // GetIUnknownForObject adds a reference, so it is released here whether or not the
                // key was returned.
                if (unknown != IntPtr.Zero) System.Runtime.InteropServices.Marshal.Release(unknown);
            }
        }
        catch
        {
        }
        return fallback;
    }
    /// <summary>
    /// Converts a raw mate type to its swMateType_e member name. Casting an int to an enum does not
    /// validate it, so an undefined value prints as its digits; 999 gives "999".
    /// </summary>
    internal static string MateTypeName(int mateType)
    {
        try
        {
            return ((swMateType_e)mateType).ToString();
        }
        catch
        {
            return mateType.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Same conversion for swMateAlign_e alignment codes.
    /// </summary>
    internal static string MateAlignmentName(int alignment)
    {
        try
        {
            return ((swMateAlign_e)alignment).ToString();
        }
        catch
        {
            return alignment.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Produces a 9 by 9 grid of 81 parallel rays aimed at the box. The grid spans the corners'
    /// extent on the two axes from PlanarAxes. Each origin sits 30 past the corners' maximum along
    /// the view direction, and each ray points along the negated view, back toward the box.
    /// </summary>
    internal static IEnumerable<(double[] Origin, double[] Direction)> ComponentViewRays(Box box, double[] viewDirection)
    {
        var view = Vec.Normalize(viewDirection);
        var (a, b) = PlanarAxes(view);
        var corners = BoxCornerList(box);
        var aExtent = Extent1D(corners, a);
        var bExtent = Extent1D(corners, b);
        var viewExtent = Extent1D(corners, view);
        var depth = viewExtent.Max + 30.0;
        // i / 8.0 steps through 0, 0.125, …, 1, so both ends of the range are included and each
        // loop takes nine samples.
        for (var i = 0; i <= 8; i++)
        {
            var u = Lerp(aExtent.Min, aExtent.Max, i / 8.0);
            for (var j = 0; j <= 8; j++)
            {
                var v = Lerp(bExtent.Min, bExtent.Max, j / 8.0);
                var origin = Vec.Add(Vec.Add(Vec.Mul(a, u), Vec.Mul(b, v)), Vec.Mul(view, depth));
                yield return (origin, Vec.Mul(view, -1.0));
            }
        }
    }
    /// <summary>
    /// Yields the eight corners with X varying slowest and Z fastest, from (XMin, YMin, ZMin) to
    /// (XMax, YMax, ZMax).
    /// </summary>
    internal static IEnumerable<double[]> BoxCorners(Box b)
    {
        foreach (var x in new[] { b.XMin, b.XMax })
        {
            foreach (var y in new[] { b.YMin, b.YMax })
            {
                foreach (var z in new[] { b.ZMin, b.ZMax })
                {
                    yield return new[] { x, y, z };
                }
            }
        }
    }
}
