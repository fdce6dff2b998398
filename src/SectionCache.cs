/*
 * Cuts one component's tessellated faces with a plane along the assembly's main axis, keeping for
 * each cut face a group record plus the segments where its triangles cross the plane, and stores
 * the result as a JSON cache with a marker file. BuildBoundaryFromCurrentDoc drives the work: it
 * reads the per-document component evidence from ComponentEvidenceFor, builds the plane, skips
 * faces whose boxes miss it and turns the remaining triangles into segments with PlaneSegments.
 * TryLoadBrepAssistedSectionGeometryV28 reuses a saved cache only when its model path and
 * fingerprint match, filling both CachedSectionEvidence and the caller's lists. The cleanup
 * helpers delete cache files, images and sidecars and ignore any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolidWorks.Interop.sldworks;

// The faces of one component that the section plane cuts, one group a face.
internal sealed class FaceGroupEvidence
{
    public string GroupId { get; set; } = "";
    public string SectionCutName { get; set; } = "";
    public string ComponentName { get; set; } = "";
    public string Category { get; set; } = "";
    public int FaceIndex { get; set; }
    public string FaceKind { get; set; } = "";
    public int EdgeCount { get; set; }
    public string Fingerprint { get; set; } = "";
}

// A section segment, in assembly coordinates (mm).
internal sealed class EdgeEvidence
{
    public string GroupId { get; set; } = "";
    public string ComponentName { get; set; } = "";
    public int FaceIndex { get; set; }
    public double[] StartMm { get; set; } = Array.Empty<double>();
    public double[] EndMm { get; set; } = Array.Empty<double>();
    public bool IsLine { get; set; } = true;
}

/// <summary>
/// Serialized shape of the cache file; SaveSectionCache takes the fingerprint from the first group,
/// and the loader compares it with the current one.
/// </summary>
internal sealed record SectionBrepCache(string ModelPath, string Fingerprint, List<FaceGroupEvidence> Groups, List<FaceEvidence> Faces, List<EdgeEvidence> Edges);

internal static class BoundaryProbeAttemptLog
{
    public static string Serialize(List<string> attempts) => JsonSerializer.Serialize(attempts, Program.EvidenceJsonOptions());
}

// The section evidence last loaded from the cache.
internal static class CachedSectionEvidence
{
    public static List<FaceGroupEvidence> Groups { get; set; } = new();
    public static List<FaceEvidence> Faces { get; set; } = new();
    public static List<EdgeEvidence> Edges { get; set; } = new();
}

partial class Program
{
    const string SectionCacheFileName = "sectionBrepV31.json";
    const string SectionCacheMarkerName = "sectionBrepV31.valid.marker";
    const string ModelImagesFolderName = "model_images";

    /// <summary>
    /// Holds one document's evidence at a time; a call for another document replaces it.
    /// </summary>
    static (ModelDoc2 Doc, List<ComponentEvidence> Components)? componentEvidenceCache;

    static void LogEvidence(string stage, string message) => Console.Error.WriteLine($"[V36 SW] stage={stage}; {message}");

    // B-rep evidence of the document's components, read once a document.
    static List<ComponentEvidence> ComponentEvidenceFor(ModelDoc2 doc)
    {
        // Matches by object reference, not by path, so a reopened document is read again.
        if (componentEvidenceCache is { } cached && ReferenceEquals(cached.Doc, doc)) return cached.Components;
        var mathUtility = GetSolidWorks().GetMathUtility();
        var noHints = Array.Empty<string>();
        var components = doc is AssemblyDoc assembly
            ? EnumerateAssemblyComponents(assembly, doc, mathUtility, noHints, noHints, LogEvidence)
            : EnumeratePartComponent(doc, mathUtility, noHints);
        componentEvidenceCache = (doc, components);
        return components;
    }

    // The plane that contains the main axis (first coaxial group), else through the box centre.
    static SectionPlaneEvidence BuildSectionPlane(List<ComponentEvidence> components, List<AxisGroupEvidence> axisGroups)
    {
        // A group counts as the main axis only if both its direction and its point have at least
        // three coordinates; otherwise the plane falls back to the bounding box.
        var main = axisGroups.FirstOrDefault(g => g.Axis.Length >= 3 && g.AxisPointMm.Length >= 3);
        var box = Union(components);
        double[] extents = [box.XMax - box.XMin, box.YMax - box.YMin, box.ZMax - box.ZMin];
        // The fallback picks the coordinate of largest extent; for extents [100, 20, 30] that is
        // index 0.
        var axis = main != null ? Vec.Normalize(main.Axis) : CoordinateNormalVector(LargestAbsoluteComponentIndex(extents), 1);
        var (u, v) = PlanarAxes(axis);
        // The U axis is the section axis itself, and the normal is the second PlanarAxes vector,
        // not the axis.
        return new SectionPlaneEvidence
        {
            OriginMm = Vec.Round(main?.AxisPointMm ?? BoundsCenterMm(box)),
            AxisMm = Vec.Round(axis),
            PlaneNormalMm = Vec.Round(v),
            UAxisMm = Vec.Round(axis),
            VAxisMm = Vec.Round(u),
        };
    }

    // The section of one component: its faces that the plane cuts and the segments where
    // their tessellation triangles cross the plane (mm, assembly coordinates).
    static bool BuildBoundaryFromCurrentDoc(
        out string cutName,
        List<FaceGroupEvidence> groups,
        List<FaceEvidence> faces,
        List<EdgeEvidence> edges,
        ModelDoc2 doc,
        string path,
        AssemblyComponentSummary component,
        string fingerprint)
    {
        // Group IDs add ":face_N" to this name, so they are unique per component instance and face
        // index.
        cutName = $"{Path.GetFileNameWithoutExtension(path)}_section_{Slug(component.InstanceName)}";
        var evidence = ComponentEvidenceFor(doc);
        // The plane is built from every component in the document, so all components of one
        // document are cut by the same plane.
        var plane = BuildSectionPlane(evidence, DetectCoaxialGroups(evidence));
        // Names match case-insensitively, and every evidence entry with the instance name
        // contributes faces.
        foreach (var owner in evidence.Where(c => c.Name.Equals(component.InstanceName, StringComparison.OrdinalIgnoreCase)))
        {
            // The box test is only a coarse filter: a face whose box straddles the plane can still
            // give no segments and then adds no group.
            foreach (var face in owner.Faces.Where(f => f.RuntimeFace != null && BoxCrossesPlane(f.Box, plane)))
            {
                var triangles = TessellateFace(face.RuntimeFace!, face.AssemblyTransformSnapshot, maxTriangles: 0, maxSamples: 0, expectedAssemblyBox: face.Box).TrianglesMm;
                var segments = PlaneSegments(triangles, plane.OriginMm, plane.PlaneNormalMm);
                if (segments.Count == 0) continue;
                var groupId = $"{cutName}:face_{face.FaceIndex}";
                groups.Add(new FaceGroupEvidence
                {
                    GroupId = groupId,
                    SectionCutName = cutName,
                    ComponentName = owner.Name,
                    Category = component.Category,
                    FaceIndex = face.FaceIndex,
                    FaceKind = face.Kind,
                    EdgeCount = segments.Count,
                    Fingerprint = fingerprint,
                });
                EnsureFaceTessellation(face);
                faces.Add(face);
                edges.AddRange(segments.Select(s => new EdgeEvidence
                {
                    GroupId = groupId,
                    ComponentName = owner.Name,
                    FaceIndex = face.FaceIndex,
                    StartMm = Vec.Round(s.Start),
                    EndMm = Vec.Round(s.End),
                }));
            }
        }
        // Counts the whole list, including groups the caller added before this call.
        return groups.Count > 0;
    }

    static bool BoxCrossesPlane(Box box, SectionPlaneEvidence plane)
    {
        // Signed distances of the box corners from the plane, measured along the normal.
        var distances = BoxCorners(box).Select(p => Vec.Dot(Vec.Sub(p, plane.OriginMm), plane.PlaneNormalMm)).ToList();
        // The plane crosses the box when corners lie on both sides or on it; distances from -2 to
        // 5 pass, distances from 0.5 to 3 do not.
        return distances.Min() <= 1e-6 && distances.Max() >= -1e-6;
    }

    // Segments where triangles cross the plane; an edge lying in the plane is kept once.
    static List<(double[] Start, double[] End)> PlaneSegments(IEnumerable<FaceTriangleMm> triangles, double[] origin, double[] normal)
    {
        const double tolerance = 1e-6;
        var segments = new List<(double[] Start, double[] End)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var triangle in triangles)
        {
            double[][] corners = [triangle.A, triangle.B, triangle.C];
            var d = corners.Select(p => Vec.Dot(Vec.Sub(p, origin), normal)).ToArray();
            var points = new List<double[]>();
            for (var i = 0; i < 3; i++)
            {
                var j = (i + 1) % 3;
                // A corner on the plane is taken as it is; an edge whose ends lie strictly on
                // opposite sides gives the point at fraction d[i]/(d[i]-d[j]), so d = 2 and -6
                // give 0.25 of the way from corner i.
                if (Math.Abs(d[i]) <= tolerance) points.Add(corners[i]);
                else if (Math.Abs(d[j]) > tolerance && Math.Sign(d[i]) != Math.Sign(d[j]))
                    points.Add(Vec.Add(corners[i], Vec.Mul(Vec.Sub(corners[j], corners[i]), d[i] / (d[i] - d[j]))));
            }
            // Only exactly two points make a segment: a single touching corner gives one point and
            // a triangle lying in the plane gives three, and both are skipped, as are segments
            // shorter than the tolerance.
            if (points.Count != 2 || Vec.Norm(Vec.Sub(points[0], points[1])) <= tolerance) continue;
            // Endpoints are ordered by the text of their rounded coordinates, so a segment shared
            // by two neighbouring triangles gives the same key either way round.
            var ordered = string.CompareOrdinal(string.Join(",", Vec.Round(points[0])), string.Join(",", Vec.Round(points[1]))) <= 0
                ? (points[0], points[1])
                : (points[1], points[0]);
            // The rounded key drops repeats, such as an edge that lies in the plane and is
            // reported by both triangles that share it.
            if (seen.Add(string.Join(",", Vec.Round(ordered.Item1)) + "|" + string.Join(",", Vec.Round(ordered.Item2)))) segments.Add(ordered);
        }
        return segments;
    }

    static void DeleteQuietly(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            // A missing or locked file is skipped silently so cleanup never stops the run.
            try { File.Delete(file); } catch { }
        }
    }

    static void CleanupModelImageExports(string outputDir)
    {
        // A missing folder or a failed recursive delete is ignored.
        try { Directory.Delete(Path.Combine(outputDir, ModelImagesFolderName), recursive: true); } catch { }
    }

    // facts-v34.json, quality-v34.json and the other V34 sidecars.
    static void CleanupV34Sidecars(string outputDir) => DeleteQuietly(Directory.EnumerateFiles(outputDir, "*-v34.json"));

    static void CleanupFullAssemblySectionCache(string outputDir)
    {
        CleanupSectionBrepCacheForV31(outputDir);
        CleanupModelImageExports(outputDir);
    }

    static void CleanupSectionBrepCacheForV31(string outputDir)
    {
        DeleteQuietly(new[] { SectionCacheFileName, SectionCacheMarkerName }.Select(name => Path.Combine(outputDir, name)));
    }

    // An empty marker was left by an interrupted write: drop it so that it is made again.
    static void RepairFragileLocalLimitMarkers(string outputDir)
    {
        // Only zero-length markers go; the marker SaveSectionCache writes holds the fingerprint
        // and is never empty.
        DeleteQuietly(Directory.EnumerateFiles(outputDir, "*.marker").Where(marker => new FileInfo(marker).Length == 0));
    }

    /// <summary>
    /// Checks only that the JSON file exists; neither the marker nor the contents are looked at.
    /// </summary>
    static bool HasV31CutManifest(string outputDir) => File.Exists(Path.Combine(outputDir, SectionCacheFileName));

    // Loads the section cache written by a run of the same model with the same fingerprint.
    static bool TryLoadBrepAssistedSectionGeometryV28(
        string outputDir,
        string path,
        List<FaceGroupEvidence> groups,
        List<FaceEvidence> faces,
        List<EdgeEvidence> edges)
    {
        var cache = Safe(() => JsonSerializer.Deserialize<SectionBrepCache>(File.ReadAllText(Path.Combine(outputDir, SectionCacheFileName)), EvidenceJsonOptions()));
        // Rejects the cache for a different model path (case-insensitive), a path with no current
        // fingerprint, a changed fingerprint or an empty group list; the caller's lists are then
        // left untouched.
        if (cache == null
            || !string.Equals(cache.ModelPath, path, StringComparison.OrdinalIgnoreCase)
            || !V31FingerprintsByPath.TryGetValue(path, out var fingerprint)
            || cache.Fingerprint != fingerprint
            || cache.Groups.Count == 0)
        {
            return false;
        }
        // The shared evidence is replaced only on a successful load, while the caller's lists are
        // appended to, not cleared.
        CachedSectionEvidence.Groups = cache.Groups;
        CachedSectionEvidence.Faces = cache.Faces;
        CachedSectionEvidence.Edges = cache.Edges;
        groups.AddRange(cache.Groups);
        faces.AddRange(cache.Faces);
        edges.AddRange(cache.Edges);
        return true;
    }

    static void SaveSectionCache(string outputDir, string path, List<FaceGroupEvidence> groups, List<FaceEvidence> faces, List<EdgeEvidence> edges)
    {
        // Needs at least one group, since the cache fingerprint is read from groups[0].
        var cache = new SectionBrepCache(path, groups[0].Fingerprint, groups, faces, edges);
        WriteUtf8JsonAtomically(Path.Combine(outputDir, SectionCacheFileName), JsonSerializer.Serialize(cache, EvidenceJsonOptions()));
        // The marker is written after the JSON and holds the fingerprint followed by a newline.
        File.WriteAllText(Path.Combine(outputDir, SectionCacheMarkerName), $"{cache.Fingerprint}\n");
    }
}
