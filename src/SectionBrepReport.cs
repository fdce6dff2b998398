/*
 * Plain data classes that hold the JSON-facing records of a section extraction and face-highlight
 * export run. A face-highlight plan is a tree of groups, then components, then faces, and its run
 * report follows the same group-then-component tree with requested and exported face counts.
 * SectionBrepReport collects the extraction results, and ExtractionRunStatus tracks progress by
 * stage. Every string, list and array property starts as an empty value rather than null, so a
 * freshly built object serializes with its full shape. No class here has methods or checks any
 * rule between its fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// Root of a face-highlight plan. Each property carries a JsonPropertyName attribute, so the
/// snake_case keys in the plan file map onto these PascalCase properties. The schema string
/// defaults to empty and nothing in this class checks its value.
/// </summary>
internal sealed class FaceHighlightExportPlan
{
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = "";

    [JsonPropertyName("report_file_name")]
    public string ReportFileName { get; set; } = "";

    [JsonPropertyName("groups")]
    public List<FaceHighlightExportGroup> Groups { get; set; } = new();
}

/// <summary>
/// One group in the plan. Directory is a plain string, and this class does not resolve or check it
/// as a path.
/// </summary>
internal sealed class FaceHighlightExportGroup
{
    [JsonPropertyName("group_id")]
    public string GroupId { get; set; } = "";

    [JsonPropertyName("directory")]
    public string Directory { get; set; } = "";

    [JsonPropertyName("components")]
    public List<FaceHighlightExportComponent> Components { get; set; } = new();
}

internal sealed class FaceHighlightExportComponent
{
    [JsonPropertyName("component_id")]
    public string ComponentId { get; set; } = "";

    [JsonPropertyName("instance_name")]
    public string InstanceName { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("component_path")]
    public string ComponentPath { get; set; } = "";

    [JsonPropertyName("faces")]
    public List<FaceHighlightExportFace> Faces { get; set; } = new();
}

/// <summary>
/// One face to export. PreferredDirectionMm has no set length, so a missing direction reads as an
/// empty array, not null. Views is a list of plain strings, so an empty list is a valid value and
/// duplicates are kept.
/// </summary>
internal sealed class FaceHighlightExportFace
{
    [JsonPropertyName("face_index")]
    public int FaceIndex { get; set; }

    [JsonPropertyName("plan_id")]
    public string PlanId { get; set; } = "";

    [JsonPropertyName("face_ref")]
    public string FaceRef { get; set; } = "";

    [JsonPropertyName("face_kind")]
    public string FaceKind { get; set; } = "";

    [JsonPropertyName("feature_id")]
    public string FeatureId { get; set; } = "";

    [JsonPropertyName("views")]
    public List<string> Views { get; set; } = new();

    /// <summary>
    /// May be empty or of any length. Code that reads it as a vector must check the element count
    /// itself.
    /// </summary>
    [JsonPropertyName("preferred_direction_mm")]
    public double[] PreferredDirectionMm { get; set; } = Array.Empty<double>();

    [JsonPropertyName("output_relative_directory")]
    public string OutputRelativeDirectory { get; set; } = "";

    [JsonPropertyName("output_file_stem")]
    public string OutputFileStem { get; set; } = "";
}

/// <summary>
/// Run report for a whole plan. Unlike the plan classes, the report classes carry no
/// JsonPropertyName attributes, so their JSON names come from the property names and whatever
/// naming policy the serializer is given.
/// </summary>
internal sealed class FaceHighlightPlanRunReport
{
    public bool Success { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Nullable, so a report can be written before the run ends and leave this field unset.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }
    public string Schema { get; set; } = "";
    public string GenerationMode { get; set; } = "";
    public string PlanPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string ReportPath { get; set; } = "";
    public string Message { get; set; } = "";
    public List<FaceHighlightGroupRunReport> Groups { get; set; } = new();
}

/// <summary>
/// Per-group totals. RequestedFaceCount and ExportedFaceCount are plain integers, and nothing here
/// keeps the exported count at or below the requested count.
/// </summary>
internal sealed class FaceHighlightGroupRunReport
{
    public string GroupId { get; set; } = "";
    public string Directory { get; set; } = "";
    public int RequestedFaceCount { get; set; }
    public int ExportedFaceCount { get; set; }
    public List<FaceHighlightComponentRunReport> Components { get; set; } = new();
}

/// <summary>
/// Per-component result. Views holds the image exports that were produced, one ModelImageViewExport
/// per entry.
/// </summary>
internal sealed class FaceHighlightComponentRunReport
{
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    public int RequestedFaceCount { get; set; }
    public int ExportedFaceCount { get; set; }
    public List<ModelImageViewExport> Views { get; set; } = new();
}

/// <summary>
/// Progress record with a start time, a last update time and an optional completion time.
/// CurrentStage is a free-form string, and Stages keeps the log entries in list order.
/// </summary>
internal sealed class ExtractionRunStatus
{
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public bool Success { get; set; }
    public string InputPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public double[] Axis { get; set; } = Array.Empty<double>();
    public string CurrentStage { get; set; } = "";
    public string ReportPath { get; set; } = "";
    public string Error { get; set; } = "";
    public List<ExtractionStageLog> Stages { get; set; } = new();
}

/// <summary>
/// Aggregate result of one extraction. Every nested section is built with new(), so even a failed
/// run has empty sub-objects rather than nulls. ImageExport is the only reference-typed section
/// that may be null.
/// </summary>
internal sealed class SectionBrepReport
{
    public bool Ok { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string Path { get; set; } = "";
    public string DocumentKind { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string Message { get; set; } = "";
    public string Error { get; set; } = "";
    public List<ExtractionStageLog> StageLogs { get; set; } = new();
    /// <summary>
    /// The one nullable section; readers must handle null before they reach into it.
    /// </summary>
    public ModelImageExportReport? ImageExport { get; set; }
    public string AxisGroupId { get; set; } = "";
    public AssemblyFrameEvidence AssemblyFrame { get; set; } = new();
    public SectionPlaneEvidence SectionPlane { get; set; } = new();
    public CanonicalSectionBrep CanonicalSection { get; set; } = new();
    public Canonical2DStructureGraph Canonical2D { get; set; } = new();
    public Canonical2DSketchGraph SketchGraph { get; set; } = new();
    public AutoSectionImagePlan SectionImagePlan { get; set; } = new();
    public MechanicalFeatureGraph FeatureGraph { get; set; } = new();
    public SemanticFusionContract SemanticFusionContract { get; set; } = new();
    public List<AssemblyComponentSummary> AssemblyComponents { get; set; } = new();
    public List<ComponentEvidencePackage> ComponentEvidencePackages { get; set; } = new();
    public List<string> ExternalInterfaceRoots { get; set; } = new();
    public List<PartImagePlanItem> PartImagePlan { get; set; } = new();
    public List<ComponentContextImagePlanItem> ComponentContextImagePlan { get; set; } = new();
    public List<AssemblyFaceEvidence> AssemblyFaces { get; set; } = new();
    public List<AssemblyFaceContactEvidence> AssemblyFaceContacts { get; set; } = new();
    public List<AssemblyMateRelation> AssemblyMates { get; set; } = new();
    public List<SectionBodyEvidence> Components { get; set; } = new();
    public List<SurfaceBodyEvidence> SurfaceBodies { get; set; } = new();
}

/// <summary>
/// List of automatic section-image requests with a default schema tag.
/// </summary>
internal sealed class AutoSectionImagePlan
{
    public string Schema { get; set; } = "auto_section_image_plan_v1";
    /// <summary>
    /// Defaults to 6. This class does not limit Requests to that number; any cap has to be applied
    /// by code that fills the list.
    /// </summary>
    public int MaxRequests { get; set; } = 6;
    public List<AutoSectionImageRequest> Requests { get; set; } = new();
}

/// <summary>
/// One requested section image. The point and direction arrays are all initially empty and have no
/// fixed length.
/// </summary>
internal sealed class AutoSectionImageRequest
{
    public string Request { get; set; } = "";
    public string Rule { get; set; } = "";
    public string Target { get; set; } = "";
    public string Reason { get; set; } = "";
    public string PlaneKey { get; set; } = "";
    public double[] OriginMm { get; set; } = Array.Empty<double>();
    public double[] PreferredNormalMm { get; set; } = Array.Empty<double>();
    public double[] PreferredContainedAxisMm { get; set; } = Array.Empty<double>();
    public List<string> SourceRefs { get; set; } = new();
    /// <summary>
    /// A double that defaults to 0 when not set.
    /// </summary>
    public double OffsetMm { get; set; }
}

internal sealed class MechanicalFeatureGraph
{
    public string Schema { get; set; } = "mechanical_feature_graph_v1";
    public List<MechanicalFeature> Features { get; set; } = new();
    public List<MechanicalFeatureRelation> Relations { get; set; } = new();
    public List<string> FusionGuidance { get; set; } = new();
}

/// <summary>
/// Link between two features, named by the strings A and B. Confidence is an unbounded double, and
/// this class puts no range on it.
/// </summary>
internal sealed class MechanicalFeatureRelation
{
    public string Type { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public double Confidence { get; set; }
    public string Source { get; set; } = "";
    /// <summary>
    /// Open-ended extra data. System.Text.Json writes object-typed values by their runtime type, so
    /// any value placed here must be serializable.
    /// </summary>
    public Dictionary<string, object?> Attributes { get; set; } = new();
}

/// <summary>
/// A group of hole faces that share a pattern.
/// </summary>
internal sealed class HoleFeatureGroup
{
    public string PatternType { get; set; } = "";
    public string GroupingBasis { get; set; } = "";
    public double[] PatternNormal { get; set; } = Array.Empty<double>();
    public double[] PatternCenterMm { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Nullable, so a group can leave the plane position unset instead of using 0.
    /// </summary>
    public double? PatternPlaneTmm { get; set; }
    public double PatternRadiusMm { get; set; }
    /// <summary>
    /// Holds the grouped faces as full evidence records, not ids.
    /// </summary>
    public List<AssemblyFaceEvidence> Members { get; set; } = new();
    public double SpacingMm { get; set; }
}

internal sealed class SemanticTypeSpec
{
    public string Name { get; set; } = "";
    public string AppliesTo { get; set; } = "";
    public string Purpose { get; set; } = "";
    public List<string> TypicalTargets { get; set; } = new();
}

/// <summary>
/// Planar graph of edges, regions, relations and annotations. Each collection starts empty.
/// </summary>
internal sealed class Canonical2DStructureGraph
{
    public Canonical2DSource Source { get; set; } = new();
    public List<Canonical2DEdge> Edges { get; set; } = new();
    public List<Canonical2DRegion> Regions { get; set; } = new();
    public List<Canonical2DRelation> Relations { get; set; } = new();
    public List<Canonical2DAnnotation> Annotations { get; set; } = new();
}

/// <summary>
/// One 2D edge. Start and End are arrays with no enforced length, so the number of coordinates is
/// up to the producer.
/// </summary>
internal sealed class Canonical2DEdge
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public double[] Start { get; set; } = Array.Empty<double>();
    public double[] End { get; set; } = Array.Empty<double>();
    public string Owner { get; set; } = "";
    public string Role { get; set; } = "";
    public string SourceEntity { get; set; } = "";
    public Dictionary<string, object?> Attributes { get; set; } = new();
}

/// <summary>
/// Region outline. EdgeRefs stores strings rather than edge objects, so any link to
/// Canonical2DEdge.Id is by value and is not checked here.
/// </summary>
internal sealed class Canonical2DRegion
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> EdgeRefs { get; set; } = new();
}

/// <summary>
/// Annotation whose shape matches an edge's start and end points plus open attributes, with no
/// owner or role fields.
/// </summary>
internal sealed class Canonical2DAnnotation
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public double[] Start { get; set; } = Array.Empty<double>();
    public double[] End { get; set; } = Array.Empty<double>();
    public Dictionary<string, object?> Attributes { get; set; } = new();
}
