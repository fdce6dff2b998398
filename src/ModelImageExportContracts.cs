/*
 * Plain data contracts for exporting model images: two request shapes describe what to show, and a
 * report with one entry per exported view records the outcome. The interface request names two
 * components and their faces, and the context request names one target component plus which
 * components to show, preserve or hide. None of the types has logic beyond defaults, except the
 * report's success count. Every string starts empty and every collection starts empty rather than
 * null, so readers can iterate or compare without null checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Asks for an image highlighting the contact between component A and component B. Side A and side
/// B each carry a single face reference and index alongside lists of references and indices, and
/// nothing here ties the single values to the lists.
/// </summary>
internal sealed class InterfaceHighlightImageRequest
{
    public string PlanId { get; set; } = "";
    public string InterfaceId { get; set; } = "";
    public string ContactKind { get; set; } = "";
    public string MateRole { get; set; } = "";

    public ComponentImageRef ComponentA { get; set; } = new ComponentImageRef();
    public ComponentImageRef ComponentB { get; set; } = new ComponentImageRef();

    public string FaceARef { get; set; } = "";
    public string FaceBRef { get; set; } = "";
    /// <summary>
    /// These int indices default to zero when absent, so zero does not by itself show that an index
    /// was supplied.
    /// </summary>
    public int FaceAIndex { get; set; }
    public int FaceBIndex { get; set; }
    public List<string> FaceARefs { get; set; } = new List<string>();
    public List<string> FaceBRefs { get; set; } = new List<string>();
    public List<int> FaceAIndices { get; set; } = new List<int>();
    public List<int> FaceBIndices { get; set; } = new List<int>();
    /// <summary>
    /// Live SolidWorks face objects are excluded from JSON both ways, so they never appear in
    /// serialized output and a deserialized request always starts with an empty list.
    /// </summary>
    [JsonIgnore]
    public List<Face2> RuntimeFaces { get; set; } = new List<Face2>();
    public List<string> SourceContactIds { get; set; } = new List<string>();
    public List<string> Views { get; set; } = new List<string>();
    /// <summary>
    /// These arrays default to the shared zero-length array, so an unset vector shows up as Length
    /// 0, never null.
    /// </summary>
    public double[] PreferredDirectionMm { get; set; } = System.Array.Empty<double>();
    public double[] InterfaceAxisMm { get; set; } = System.Array.Empty<double>();
    public double[] InterfaceNormalMm { get; set; } = System.Array.Empty<double>();
    public double[] InterfaceCenterMm { get; set; } = System.Array.Empty<double>();
    public double[] InterfaceBBoxMm { get; set; } = System.Array.Empty<double>();
    public string ConfidenceTier { get; set; } = "";
    public string EvidencePurpose { get; set; } = "";
    public string VerificationStatus { get; set; } = "";
    public List<string> VerificationMethods { get; set; } = new List<string>();
    public double AnalysisPriority { get; set; }
    public bool TrimmedPatchVerified { get; set; }
    public int VerificationSampleHits { get; set; }
    public double VerificationMinDistanceMm { get; set; }
    public string DisplayMode { get; set; } = "";
    /// <summary>
    /// These two flags default to true, unlike the matching flags on the view export record, which
    /// default to false until something assigns them.
    /// </summary>
    public bool ActualAssemblyPosition { get; set; } = true;
    public bool NotActualClearance { get; set; } = true;
    /// <summary>
    /// Shown and preserved components are separate lists, and this type has no hide list, unlike
    /// the context request.
    /// </summary>
    public List<ComponentImageRef> ShowComponents { get; set; } = new List<ComponentImageRef>();
    public List<ComponentImageRef> PreserveComponents { get; set; } = new List<ComponentImageRef>();
}

/// <summary>
/// Asks for an image of one target component, identified by id, instance name, display name and
/// path, with explicit lists of components to show, preserve and hide.
/// </summary>
internal sealed class ComponentContextImageRequest
{
    public string PlanId { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string TargetComponentId { get; set; } = "";
    public string TargetInstanceName { get; set; } = "";
    public string TargetDisplayName { get; set; } = "";
    public string TargetComponentPath { get; set; } = "";
    public List<string> Views { get; set; } = new List<string>();
    public double[] PreferredDirectionMm { get; set; } = System.Array.Empty<double>();
    public List<ComponentImageRef> ShowComponents { get; set; } = new List<ComponentImageRef>();
    public List<ComponentImageRef> PreserveComponents { get; set; } = new List<ComponentImageRef>();
    public List<ComponentImageRef> HideComponents { get; set; } = new List<ComponentImageRef>();
}

/// <summary>
/// Identifies a component by id, instance name, display name and path. The shape is shared by both
/// request types and their component lists.
/// </summary>
internal sealed class ComponentImageRef
{
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    /// <summary>
    /// Empty unless a bounding box was supplied; this type sets no required length.
    /// </summary>
    public double[] BBoxMm { get; set; } = System.Array.Empty<double>();
}

/// <summary>
/// Run-level summary of one export, wrapping the per-view records in Views.
/// </summary>
internal sealed class ModelImageExportReport
{
    public string Schema { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public double SectionOffsetMm { get; set; }
    public List<string> RequestedViews { get; set; } = new List<string>();
    public List<string> RequestedSectionViews { get; set; } = new List<string>();
    /// <summary>
    /// Computed on every read by counting Views entries whose Ok is true, so it cannot drift from
    /// the list. For example, three entries with Ok values true, false and true give 2.
    /// </summary>
    public int SuccessCount => Views.Count(v => v.Ok);
    public int OpenErrors { get; set; }
    public int OpenWarnings { get; set; }
    public System.DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Nullable so that an unfinished run keeps null here, whereas StartedAt, being non-nullable,
    /// falls back to the default DateTimeOffset if never set.
    /// </summary>
    public System.DateTimeOffset? CompletedAt { get; set; }
    public string Message { get; set; } = "";
    public string Error { get; set; } = "";
    public List<ModelImageViewExport> Views { get; set; } = new List<ModelImageViewExport>();
}

/// <summary>
/// Result of exporting one view. It flattens the identifying data of whichever request produced it,
/// plus save status and output path, into one flat record.
/// </summary>
internal sealed class ModelImageViewExport
{
    public string ImageKind { get; set; } = "";
    public string EvidenceFamily { get; set; } = "";
    public string EvidencePurpose { get; set; } = "";
    public string PositionVisibility { get; set; } = "";
    public int SolidWorksViewId { get; set; }
    public string RequestedView { get; set; } = "";
    public string ViewName { get; set; } = "";
    public string SolidWorksNamedView { get; set; } = "";
    public string SectionPlaneKey { get; set; } = "";
    public string SectionPlaneName { get; set; } = "";
    public string SectionTarget { get; set; } = "";
    public string SectionReason { get; set; } = "";
    public double SectionOffsetMm { get; set; }
    public string HighlightPlanId { get; set; } = "";
    public string HighlightComponentId { get; set; } = "";
    public string HighlightComponentInstanceName { get; set; } = "";
    public string HighlightComponentDisplayName { get; set; } = "";
    public string HighlightFeatureId { get; set; } = "";
    public string HighlightFeatureType { get; set; } = "";
    public string HighlightInterfaceId { get; set; } = "";
    public string HighlightInterfaceContactKind { get; set; } = "";
    public string HighlightInterfaceMateRole { get; set; } = "";
    public string HighlightInterfaceComponentAId { get; set; } = "";
    public string HighlightInterfaceComponentAInstanceName { get; set; } = "";
    public string HighlightInterfaceComponentADisplayName { get; set; } = "";
    public string HighlightInterfaceComponentBId { get; set; } = "";
    public string HighlightInterfaceComponentBInstanceName { get; set; } = "";
    public string HighlightInterfaceComponentBDisplayName { get; set; } = "";
    public List<string> HighlightFaceRefs { get; set; } = new List<string>();
    public List<string> HighlightInterfaceSourceContactIds { get; set; } = new List<string>();
    /// <summary>
    /// Vectors here are List&lt;double&gt; while the request types use double[], so moving values
    /// between them needs a conversion.
    /// </summary>
    public List<double> HighlightInterfaceAxisMm { get; set; } = new List<double>();
    public List<double> HighlightInterfaceCenterMm { get; set; } = new List<double>();
    public List<double> HighlightInterfaceBBoxMm { get; set; } = new List<double>();
    public string InterfaceConfidenceTier { get; set; } = "";
    public string InterfaceEvidencePurpose { get; set; } = "";
    public string InterfaceVerificationStatus { get; set; } = "";
    public List<string> InterfaceVerificationMethods { get; set; } = new List<string>();
    public double InterfaceAnalysisPriority { get; set; }
    public bool InterfaceTrimmedPatchVerified { get; set; }
    public int InterfaceVerificationSampleHits { get; set; }
    public double InterfaceVerificationMinDistanceMm { get; set; }
    public string InterfaceDisplayMode { get; set; } = "";
    /// <summary>
    /// Both flags default to false here, so a record not built from an interface request reads as
    /// false, not true.
    /// </summary>
    public bool InterfaceActualAssemblyPosition { get; set; }
    public bool InterfaceNotActualClearance { get; set; }
    public int ContextShownComponentCount { get; set; }
    public List<double> HighlightViewDirectionMm { get; set; } = new List<double>();
    public List<string> HighlightBlockingFaceRefs { get; set; } = new List<string>();
    /// <summary>
    /// The only field the report's SuccessCount looks at. Error, Message and the save counters do
    /// not affect that count.
    /// </summary>
    public bool Ok { get; set; }
    public string OutputPath { get; set; } = "";
    public string Message { get; set; } = "";
    public string Error { get; set; } = "";
    public int SaveErrors { get; set; }
    public int SaveWarnings { get; set; }
    public System.DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// As in the report, null means the view export never recorded a completion time.
    /// </summary>
    public System.DateTimeOffset? CompletedAt { get; set; }
}
