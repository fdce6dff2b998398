/*
 * Builds the section B-rep report for one opened model and saves it with the run status.
 * SaveEvidence derives component evidence, section plane, frame, face contacts, face inventory,
 * mates and feature graph in dependency order, then section bodies and the canonical 2D and sketch
 * graphs from the merged section edges. Images are exported unless a command-line flag turns them
 * off, and a section cache is saved only when cut faces exist. The report goes to
 * sectionBrepReport.json plus a Markdown twin, and _boundaryStatus.json is updated last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SolidWorks.Interop.sldworks;

partial class Program
{
    // Where the builders meet: fills the report from the opened document and the section,
    // writes it as JSON and Markdown, and closes the stage log.
    static void SaveEvidence(
        bool ok,
        ModelDoc2 doc,
        string outputDir,
        string partPath,
        List<AssemblyComponentSummary> components,
        List<FaceGroupEvidence> groups,
        string? probeLog,
        List<FaceEvidence>? sectionMergedFaces = null,
        List<EdgeEvidence>? sectionMergedEdges = null,
        bool csgMode = false,
        bool finalFaceMode = false,
        List<AssemblyComponentSummary>? sectionComponents = null,
        AssemblyComponentSummary? sectionComponent = null,
        List<AssemblyComponentSummary>? componentContextComponents = null,
        List<SurfaceBodyEvidence>? assemblyExtraSurfaceBodies = null,
        IReadOnlyList<string>? sectionCutNames = null,
        bool uncut = false)
    {
        var isPart = doc is PartDoc;
        // A document with no path name falls back to partPath for image export and the section
        // cache.
        var modelPath = GetDocumentFullName(doc) is { Length: > 0 } openedPath ? openedPath : partPath;
        // StartedAt is when the report is built; it also seeds a new status when none can be read.
        var report = new SectionBrepReport
        {
            Ok = ok,
            StartedAt = DateTimeOffset.Now,
            Path = partPath,
            DocumentKind = isPart ? "part" : "assembly",
            OutputDir = outputDir,
            Message = ok
                ? $"Section B-rep extracted: {groups.Count} cut faces, {sectionMergedEdges?.Count ?? 0} section edges."
                : probeLog ?? "No section B-rep was extracted; the model evidence was saved.",
        };

        var evidence = ComponentEvidenceFor(doc);
        var axisGroups = DetectCoaxialGroups(evidence);
        report.AxisGroupId = axisGroups.FirstOrDefault()?.GroupId ?? "";
        report.SectionPlane = BuildSectionPlane(evidence, axisGroups);
        // Each step feeds the next: the frame needs the plane's axis, contacts need the frame, the
        // face inventory needs the process map from those contacts, and the feature graph needs
        // all three.
        report.AssemblyFrame = InferAssemblyFrame(evidence, report.SectionPlane.AxisMm, null);
        report.AssemblyFaceContacts = ExtractAssemblyFaceContacts(evidence, report.AssemblyFrame, LogEvidence);
        report.AssemblyFaces = BuildFaceInventory(evidence, report.AssemblyFrame, BuildFaceProcessMap(report.AssemblyFaceContacts));
        report.AssemblyMates = ReadAssemblyMates(doc);
        report.FeatureGraph = BuildMechanicalFeatureGraph(report.AssemblyFaces, report.AssemblyFaceContacts, report.AssemblyFrame);
        report.SemanticFusionContract = BuildSemanticFusionContract();

        // A part builds one summary per evidence component here; an assembly uses the passed
        // components when there are any, else the context components, else that empty list.
        report.AssemblyComponents = isPart
            ? evidence.Select(c => BuildComponentSummary(c.Name, c.Path, c.BoundingBox, c.Bodies.Count, c.Faces.Count, c.Cylinders.Count)).ToList()
            : components.Count > 0 ? components : componentContextComponents ?? components;
        var brepSource = isPart ? PartModelProcessing.DirectPartBrepSource : "assembly_component_brep_subset";
        report.ComponentEvidencePackages = BuildComponentEvidencePackages(report.AssemblyComponents, report.AssemblyFaces, report.AssemblyFaceContacts, report.AssemblyMates, report.FeatureGraph, brepSource);
        report.PartImagePlan = BuildPartImagePlans(report.AssemblyComponents, brepSource);
        // Context image plans are made only for assemblies, from the context components when
        // given.
        if (!isPart)
        {
            report.ComponentContextImagePlan = BuildNonStandardContextPlans(componentContextComponents ?? report.AssemblyComponents, report.ComponentEvidencePackages, report.AssemblyFaceContacts, report.AssemblyMates);
        }
        report.SurfaceBodies = assemblyExtraSurfaceBodies ?? new List<SurfaceBodyEvidence>();

        // With no merged edges there are no section bodies.
        report.Components = BuildSectionBodies(sectionMergedEdges ?? new List<EdgeEvidence>(), report.AssemblyComponents);
        report.CanonicalSection = BuildSectionModel(report.SectionPlane, report.Components);
        report.CanonicalSection.Metadata["csg_mode"] = csgMode;
        report.CanonicalSection.Metadata["final_face_mode"] = finalFaceMode;
        report.CanonicalSection.Metadata["section_component"] = sectionComponent?.InstanceName;
        report.CanonicalSection.Metadata["section_components"] = (sectionComponents ?? new List<AssemblyComponentSummary>()).Select(c => c.InstanceName).ToList();
        // Cut names from the face groups and the extra names are joined and deduplicated with the
        // default case-sensitive comparison.
        report.CanonicalSection.Metadata["section_cut_names"] = groups.Select(g => g.SectionCutName).Concat(sectionCutNames ?? Array.Empty<string>()).Distinct().ToList();
        report.Canonical2D = BuildCanonical2DStructureGraph(report.SectionPlane, report.Components);
        report.SketchGraph = BuildSketchGraph(report.Canonical2D, "model_section", "mm", 0.01);
        // Only parts get an axis section image plan, built from the report as filled so far.
        if (isPart)
        {
            report.SectionImagePlan = PartModelProcessing.BuildAxisSectionPlan(report);
        }

        // Skipped when --deterministic-only or --skip-model-images is passed.
        if (ExportsModelImages())
        {
            report.ImageExport = ExportModelImages(report, modelPath, Path.Combine(outputDir, ModelImagesFolderName), isPart);
        }
        if (groups.Count > 0)
        {
            SaveSectionCache(outputDir, modelPath, groups, sectionMergedFaces ?? new List<FaceEvidence>(), sectionMergedEdges ?? new List<EdgeEvidence>());
        }

        var options = EvidenceJsonOptions();
        // An uncut run writes its report under outputDir/uncut, while the status file stays in
        // outputDir.
        var reportDir = uncut ? Path.Combine(outputDir, "uncut") : outputDir;
        Directory.CreateDirectory(reportDir);
        var reportPath = Path.Combine(reportDir, "sectionBrepReport.json");
        var statusPath = Path.Combine(outputDir, "_boundaryStatus.json");
        // An existing status is extended, keeping its earlier stage log; when none can be read, a
        // new one is seeded from partPath, outputDir and the report's start time.
        var status = Safe(() => JsonSerializer.Deserialize<ExtractionRunStatus>(File.ReadAllText(statusPath), options))
            ?? new ExtractionRunStatus { InputPath = partPath, OutputDir = outputDir, StartedAt = report.StartedAt };
        status.CurrentStage = "EXTRACTION.COMPLETED";
        status.UpdatedAt = DateTimeOffset.Now;
        status.CompletedAt = status.UpdatedAt;
        status.Success = true;
        status.Axis = report.SectionPlane.AxisMm;
        status.ReportPath = reportPath;
        // The completion stage is appended, and the report then shares that same list as its stage
        // logs.
        status.Stages.Add(new ExtractionStageLog { Stage = status.CurrentStage, Message = report.Message, Timestamp = status.UpdatedAt });
        report.StageLogs = status.Stages;
        report.CompletedAt = status.CompletedAt;

        // Report JSON is swapped in atomically and the Markdown is written directly beside it; the
        // status comes last, retrying up to 12 times 50 ms apart while another process holds it,
        // otherwise dropped silently.
        WriteUtf8JsonAtomically(reportPath, JsonSerializer.Serialize(report, options));
        File.WriteAllText(Path.ChangeExtension(reportPath, ".md"), RenderReport(report), new UTF8Encoding(false));
        QuietWriteAllText(statusPath, JsonSerializer.Serialize(status, options), new UTF8Encoding(false), 12);
    }

    static bool ExportsModelImages()
    {
        // Any argument equal to either flag, ignoring case, turns export off; the process's own
        // command line is read.
        return !Environment.GetCommandLineArgs().Any(a =>
            string.Equals(a, "--deterministic-only", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--skip-model-images", StringComparison.OrdinalIgnoreCase));
    }

    static ModelImageExportReport ExportModelImages(SectionBrepReport report, string modelPath, string imageDir, bool isPart)
    {
        // Parts get section views and feature highlights but no default views or interface
        // highlights; assemblies the reverse; both get component highlight and context images.
        return isPart
            ? ModelImageExporter.Export(
                GetSolidWorks(), modelPath, imageDir,
                new List<string>(),
                PartModelProcessing.BuildSectionViewRequests(report),
                0,
                PartModelProcessing.BuildComponentHighlightImageRequests(report),
                new List<InterfaceHighlightImageRequest>(),
                PartModelProcessing.BuildFeatureHighlightImageRequests(report),
                PartModelProcessing.BuildComponentContextImageRequests(report),
                LogEvidence)
            : ModelImageExporter.Export(
                GetSolidWorks(), modelPath, imageDir,
                ModelImageExporter.DefaultViewNames,
                new List<string>(),
                0,
                AssemblyModelProcessing.BuildComponentHighlightImageRequests(report),
                AssemblyModelProcessing.BuildInterfaceHighlightImageRequests(report),
                new List<FeatureHighlightImageRequest>(),
                AssemblyModelProcessing.BuildComponentContextImageRequests(report),
                LogEvidence);
    }

    // The assembly's mate features, with the two components each one joins.
    static List<AssemblyMateRelation> ReadAssemblyMates(ModelDoc2 doc)
    {
        var mates = new List<AssemblyMateRelation>();
        // A part has no mates, so it yields an empty list.
        if (doc is not AssemblyDoc) return mates;
        foreach (var feature in DocumentFeatures(doc))
        {
            // Only features whose specific feature is a Mate2 are read.
            if (Safe(() => feature.GetSpecificFeature2()) is not Mate2 mate) continue;
            var references = Enumerable.Range(0, Safe(() => mate.GetMateEntityCount(), 0))
                .Select(i => Safe(() => mate.MateEntity(i)?.ReferenceComponent))
                .Select(c => (Name: Safe(() => c!.Name2, "") ?? "", Path: Safe(() => c!.GetPathName(), "") ?? ""))
                .ToList();
            // Only the first two entities name components A and B; a missing side stays empty
            // strings, while EntityCount keeps the full count.
            var (nameA, pathA) = references.Count > 0 ? references[0] : ("", "");
            var (nameB, pathB) = references.Count > 1 ? references[1] : ("", "");
            var type = Safe(() => mate.Type, -1);
            var alignment = Safe(() => mate.Alignment, -1);
            // Ids follow list order: the first mate read is mate_1.
            mates.Add(new AssemblyMateRelation
            {
                Id = $"mate_{mates.Count + 1}",
                MateName = Safe(() => feature.Name, "") ?? "",
                MateType = type,
                MateTypeName = MateTypeName(type),
                Alignment = alignment,
                AlignmentName = MateAlignmentName(alignment),
                EntityCount = references.Count,
                ComponentA = nameA,
                ComponentDisplayNameA = BuildDisplayName(nameA, pathA),
                ComponentPathA = pathA,
                ComponentFileNameA = Path.GetFileName(pathA),
                ComponentB = nameB,
                ComponentDisplayNameB = BuildDisplayName(nameB, pathB),
                ComponentPathB = pathB,
                ComponentFileNameB = Path.GetFileName(pathB),
                Evidence = "solidworks_mate_feature",
            });
        }
        return mates;
    }

    // One section body a component, its entities the merged section edges.
    static List<SectionBodyEvidence> BuildSectionBodies(List<EdgeEvidence> edges, List<AssemblyComponentSummary> components)
    {
        // Grouped by component name ignoring case, in order of first appearance, keyed as spelled
        // on each group's first edge; category comes from the first matching summary or is empty,
        // and entity indices restart at 1 per component.
        return edges
            .GroupBy(e => e.ComponentName, StringComparer.OrdinalIgnoreCase)
            .Select(owner => new SectionBodyEvidence
            {
                ComponentName = owner.Key,
                Category = components.FirstOrDefault(c => c.InstanceName.Equals(owner.Key, StringComparison.OrdinalIgnoreCase))?.Category ?? "",
                SectionEntities = owner.Select((edge, index) => new SectionEntityEvidence
                {
                    EntityIndex = index + 1,
                    ComponentName = owner.Key,
                    EntityKind = "edge",
                    Provenance = edge.GroupId,
                    Geometry = new Dictionary<string, object?>
                    {
                        ["curve_start"] = edge.StartMm,
                        ["curve_end"] = edge.EndMm,
                        ["is_line"] = edge.IsLine,
                    },
                }).ToList(),
            })
            .ToList();
    }
}
