/*
 * Plain data records that carry extraction results from the SolidWorks readout to later evidence,
 * semantic and sketch stages. They cover stage logs, component summaries and evidence packages,
 * body, axis, interface and feature evidence, the semantic fusion contract, and 2D sketch sources,
 * relations and paths. The records hold no logic and point to one another mostly through string
 * ids and reference lists. Every string and collection property starts as an empty value rather
 * than null, except the nullable ConfigurationName. PhysicalInterfaceGroup.RuntimeFaces is the one
 * member here that holds live SolidWorks Face2 objects.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Timestamp has no initializer, so an entry that is never stamped keeps default(DateTimeOffset).
/// </summary>
internal sealed class ExtractionStageLog
{
    public string Stage { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
}

/// <summary>
/// Counts stay zero and BBoxMm stays an empty array until they are set, so a zero-length BBoxMm
/// means no box was recorded, not a box of zero size.
/// </summary>
internal sealed class AssemblyComponentSummary
{
    public string Id { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Category { get; set; } = "";
    public string ReviewScope { get; set; } = "";
    public double[] BBoxMm { get; set; } = Array.Empty<double>();
    public int BodyCount { get; set; }
    public int FaceCount { get; set; }
    public int CylinderFaceCount { get; set; }
}

/// <summary>
/// Ties one component to its evidence by id lists (faces, features, contacts, mates) and by two
/// image plan ids rather than by object references; Rules is a list of text entries.
/// </summary>
internal sealed class ComponentEvidencePackage
{
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Category { get; set; } = "";
    public string ReviewScope { get; set; } = "";
    public string BrepSource { get; set; } = "";
    public string ImageSource { get; set; } = "";
    public string PartImagePlanId { get; set; } = "";
    public string AssemblyContextImagePlanId { get; set; } = "";
    public List<string> FaceRefs { get; set; } = new();
    public List<string> FeatureIds { get; set; } = new();
    public List<string> ContactIds { get; set; } = new();
    public List<string> MateIds { get; set; } = new();
    public int BodyCount { get; set; }
    public int FaceCount { get; set; }
    public int CylinderFaceCount { get; set; }
    public double[] BBoxMm { get; set; } = Array.Empty<double>();
    public List<string> Rules { get; set; } = new();
}

/// <summary>
/// The flags and counts default to false and zero, and ConfigurationName stays null until it is
/// assigned, so readers must tell an unset configuration apart from an empty name.
/// </summary>
internal sealed class SurfaceBodyEvidence
{
    public string InstanceName { get; set; } = "";
    public string RepresentativeDocumentPath { get; set; } = "";
    public string OccurrenceFullName { get; set; } = "";
    public string? ConfigurationName { get; set; }
    public string BodyName { get; set; } = "";
    public int BodyIndex { get; set; }
    public string BodyType { get; set; } = "";
    public bool IsReferenced { get; set; }
    public string FeatureName { get; set; } = "";
    public string FeatureType { get; set; } = "";
    public bool FeatureSuppressed { get; set; }
    public int SketchesInDoc { get; set; }
    public int FreeDimensionsInDoc { get; set; }
    public int FaceCount { get; set; }
    public List<string> Faces { get; set; } = new();
    public List<string> Edges { get; set; } = new();
}

internal sealed class AxisMemberEvidence
{
    public string ComponentName { get; set; } = "";
    public string ComponentCategory { get; set; } = "";
    public int FaceIndex { get; set; }
    public double RadiusMm { get; set; }
    public double AreaMm2 { get; set; }
}

/// <summary>
/// Groups contacts under one BaseKey, with face refs and indices for both sides. RuntimeFaces keeps
/// live Face2 objects, which only mean something inside the SolidWorks session that produced them,
/// unlike the text fields.
/// </summary>
internal sealed class PhysicalInterfaceGroup
{
    public string Id { get; set; } = "";
    public string BaseKey { get; set; } = "";
    public List<AssemblyFaceContactEvidence> Contacts { get; set; } = new();
    public List<string> FaceARefs { get; set; } = new();
    public List<string> FaceBRefs { get; set; } = new();
    public List<int> FaceAIndices { get; set; } = new();
    public List<int> FaceBIndices { get; set; } = new();
    public List<Face2> RuntimeFaces { get; set; } = new();
    public double AnalysisPriority { get; set; }
    public string ConfidenceTier { get; set; } = "";
}

/// <summary>
/// Geometry is an open dictionary with nullable values, so readers must check for a missing key and
/// for null; Confidence defaults to 0 until set.
/// </summary>
internal sealed class MechanicalFeature
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string ComponentName { get; set; } = "";
    public string ComponentDisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    public string ComponentFileName { get; set; } = "";
    public List<string> FaceRefs { get; set; } = new();
    public double Confidence { get; set; }
    public string Source { get; set; } = "";
    public List<string> PossibleFunctions { get; set; } = new();
    public List<string> VisualObservationNeeds { get; set; } = new();
    public List<string> RequiredBrepChecks { get; set; } = new();
    public Dictionary<string, object?> Geometry { get; set; } = new();
}

/// <summary>
/// The schema sections are open dictionaries and the policies are lists of text lines; the class
/// only carries the contract and checks nothing against it.
/// </summary>
internal sealed class SemanticFusionContract
{
    public string Schema { get; set; } = "";
    public List<string> Pipeline { get; set; } = new();
    public List<string> FeatureTypes { get; set; } = new();
    public List<SemanticTypeSpec> SemanticTypes { get; set; } = new();
    public List<RetrievalViewSpec> RetrievalViews { get; set; } = new();
    public Dictionary<string, object?> GlobalMechanicalSemanticGraphSchema { get; set; } = new();
    public Dictionary<string, object?> AssertionSchema { get; set; } = new();
    public Dictionary<string, object?> LocalSemanticUnitSchema { get; set; } = new();
    public Dictionary<string, object?> CoverageAuditSchema { get; set; } = new();
    public Dictionary<string, object?> BrepFactBundleSchema { get; set; } = new();
    public List<string> EvidenceStatusValues { get; set; } = new();
    public List<string> ConfidencePolicy { get; set; } = new();
    public List<string> DedupPolicy { get; set; } = new();
    public List<string> RetrievalPolicy { get; set; } = new();
}

internal sealed class RetrievalViewSpec
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Focus { get; set; } = "";
}

/// <summary>
/// Canonical2DSketchSource below has the same shape, plus Units.
/// </summary>
internal sealed class Canonical2DSource
{
    public string Kind { get; set; } = "";
    public string CoordinateSystem { get; set; } = "";
    public Dictionary<string, object?> Metadata { get; set; } = new();
}

/// <summary>
/// A and B are ids of the two related items, Type names the relation, and Attributes holds any
/// extra values; SketchRelation has the same shape.
/// </summary>
internal sealed class Canonical2DRelation
{
    public string Type { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public Dictionary<string, object?> Attributes { get; set; } = new();
}

internal sealed class Canonical2DSketchSource
{
    public string Kind { get; set; } = "";
    public string CoordinateSystem { get; set; } = "";
    public string Units { get; set; } = "";
    public Dictionary<string, object?> Metadata { get; set; } = new();
}

/// <summary>
/// EdgeRefs, SourceEdgeRefs and VertexRefs are ids into the sketch, while Polyline holds the
/// coordinates directly as point arrays.
/// </summary>
internal sealed class SketchPath
{
    public string Id { get; set; } = "";
    public List<string> EdgeRefs { get; set; } = new();
    public List<string> SourceEdgeRefs { get; set; } = new();
    public List<string> VertexRefs { get; set; } = new();
    public List<double[]> Polyline { get; set; } = new();
    public bool Closed { get; set; }
    public string Role { get; set; } = "";
}

internal sealed class SketchRelation
{
    public string Type { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public Dictionary<string, object?> Attributes { get; set; } = new();
}
