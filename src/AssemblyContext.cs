/*
 * Declares plain, mutable property-bag types that hold geometric evidence about assembly
 * components, their faces, cylinder axis groups, mate relations, face-to-face contacts, frame axes
 * and per-face process labels. No class here computes anything: each one only stores values that
 * other code fills in. String, array and list properties start as empty values rather than null,
 * so readers and System.Text.Json output see empty content by default. Properties declared with ?
 * can stay null. Live SolidWorks interop objects sit beside plain numbers, and the ones marked
 * JsonIgnore are left out of JSON output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// Per-component record that mixes plain identifiers with live SolidWorks objects (transform,
/// bounding box, bodies). Faces and Cylinders are two separate FaceEvidence lists, and nothing in
/// this class links one list to the other.
/// </summary>
internal sealed class ComponentEvidence
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>
    /// Transform and BoundingBox are nullable and have no initializer, so callers must check them
    /// for null before use.
    /// </summary>
    public MathTransform? Transform { get; set; }
    public Box? BoundingBox { get; set; }
    public List<Body2> Bodies { get; set; } = new();
    public string Category { get; set; } = "";
    public List<FaceEvidence> Faces { get; set; } = new();
    public List<FaceEvidence> Cylinders { get; set; } = new();
}

/// <summary>
/// Holds one face's measurements as numeric arrays. Optional geometry (Normal, RootPointMm,
/// AxisPointMm, Axis) is null when unset, while CenterMm defaults to a zero-length array, so
/// callers need a different check for each.
/// </summary>
internal sealed class FaceEvidence
{
    public int FaceIndex { get; set; }
    /// <summary>
    /// Unlike most string fields in this file, Kind starts as "other" rather than empty, so an
    /// unclassified face still has a non-empty kind.
    /// </summary>
    public string Kind { get; set; } = "other";
    public double AreaMm2 { get; set; }
    public double[] CenterMm { get; set; } = Array.Empty<double>();
    public double[]? Normal { get; set; }
    public double[]? RootPointMm { get; set; }
    public double[]? AxisPointMm { get; set; }
    public double[]? Axis { get; set; }
    public double RadiusMm { get; set; }
    /// <summary>
    /// Box has no initializer, so it starts at the default value of the Box type.
    /// </summary>
    public Box Box { get; set; }
    public List<double[]> SamplePointsMm { get; set; } = new();
    public List<FaceTriangleMm> TrianglesMm { get; set; } = new();
    /// <summary>
    /// Tells "never tessellated" apart from "tessellated but produced no triangles", because
    /// TrianglesMm is empty in both cases.
    /// </summary>
    public bool TessellationAttempted { get; set; }
    /// <summary>
    /// JsonIgnore keeps the live Face2 and the transform snapshot out of serialized output, so
    /// after a JSON round trip they come back as null and an empty array.
    /// </summary>
    [JsonIgnore] public Face2? RuntimeFace { get; set; }
    [JsonIgnore] public double[] AssemblyTransformSnapshot { get; set; } = Array.Empty<double>();
}

/// <summary>
/// Counts and the radius range are stored values, not derived ones. Nothing here keeps
/// CylinderCount in step with Members or keeps RadiusMinMm at or below RadiusMaxMm.
/// </summary>
internal sealed class AxisGroupEvidence
{
    public string GroupId { get; set; } = "";
    public double[] AxisPointMm { get; set; } = Array.Empty<double>();
    public double[] Axis { get; set; } = Array.Empty<double>();
    public int CylinderCount { get; set; }
    public int ComponentCount { get; set; }
    public double RadiusMinMm { get; set; }
    public double RadiusMaxMm { get; set; }
    public List<AxisMemberEvidence> Members { get; set; } = new();
}

/// <summary>
/// Stores mate type and alignment twice, as an integer code and as a name string, so output stays
/// readable without a lookup table. The A and B field sets describe the two mated components.
/// </summary>
internal sealed class AssemblyMateRelation
{
    public string Id { get; set; } = "";
    public string MateName { get; set; } = "";
    public int MateType { get; set; }
    public string MateTypeName { get; set; } = "";
    public int Alignment { get; set; }
    public string AlignmentName { get; set; } = "";
    public int EntityCount { get; set; }
    public string ComponentA { get; set; } = "";
    public string ComponentDisplayNameA { get; set; } = "";
    public string ComponentPathA { get; set; } = "";
    public string ComponentFileNameA { get; set; } = "";
    public string ComponentB { get; set; } = "";
    public string ComponentDisplayNameB { get; set; } = "";
    public string ComponentPathB { get; set; } = "";
    public string ComponentFileNameB { get; set; } = "";
    public string Evidence { get; set; } = "";
}

/// <summary>
/// Flat record for one contact between face A and face B. Every per-side value is repeated with an
/// A or B suffix, so a single object carries both sides without nesting.
/// </summary>
internal sealed class AssemblyFaceContactEvidence
{
    public string Id { get; set; } = "";
    public string ContactKind { get; set; } = "";
    public string ComponentA { get; set; } = "";
    public string ComponentDisplayNameA { get; set; } = "";
    public string ComponentPathA { get; set; } = "";
    public string ComponentFileNameA { get; set; } = "";
    public string ComponentCategoryA { get; set; } = "";
    public int FaceA { get; set; }
    public string FaceKindA { get; set; } = "";
    public string ComponentB { get; set; } = "";
    public string ComponentDisplayNameB { get; set; } = "";
    public string ComponentPathB { get; set; } = "";
    public string ComponentFileNameB { get; set; } = "";
    public string ComponentCategoryB { get; set; } = "";
    public int FaceB { get; set; }
    public string FaceKindB { get; set; } = "";
    public string MateRole { get; set; } = "";
    public double GapMm { get; set; }
    public double NormalDot { get; set; }
    public double RadiusAmm { get; set; }
    public double RadiusBmm { get; set; }
    public double AxisDistanceMm { get; set; }
    public double AxialOverlapMm { get; set; }
    public double OverlapMeasureMm2 { get; set; }
    public bool TrimmedPatchVerified { get; set; }
    public int VerificationSampleHits { get; set; }
    public double VerificationMinDistanceMm { get; set; }
    public double[] CenterA { get; set; } = Array.Empty<double>();
    public double[] CenterB { get; set; } = Array.Empty<double>();
    public double[] NormalA { get; set; } = Array.Empty<double>();
    public double[] NormalB { get; set; } = Array.Empty<double>();
    public double[] AxisA { get; set; } = Array.Empty<double>();
    public double[] AxisB { get; set; } = Array.Empty<double>();
    public double[] BBoxA { get; set; } = Array.Empty<double>();
    public double[] BBoxB { get; set; } = Array.Empty<double>();
    public string FaceRoleA { get; set; } = "";
    public string FaceRoleB { get; set; } = "";
    public string OrientationRoleA { get; set; } = "";
    public string OrientationRoleB { get; set; } = "";
    public string SurfaceProcessRoleA { get; set; } = "";
    public string SurfaceProcessRoleB { get; set; } = "";
    public string ProcessConfidenceA { get; set; } = "";
    public string ProcessConfidenceB { get; set; } = "";
    public string ProcessBasisA { get; set; } = "";
    public string ProcessBasisB { get; set; } = "";
    public string MachiningScopeA { get; set; } = "";
    public string MachiningScopeB { get; set; } = "";
    public string VerificationStatus { get; set; } = "";
    public string VerificationMethod { get; set; } = "";
    public double Confidence { get; set; }
    public string Evidence { get; set; } = "";
    /// <summary>
    /// Live faces used during processing are excluded from JSON by JsonIgnore and are null after
    /// deserialization.
    /// </summary>
    [JsonIgnore] public Face2? RuntimeFaceA { get; set; }
    [JsonIgnore] public Face2? RuntimeFaceB { get; set; }
}

/// <summary>
/// Flattened per-face record. Unlike FaceEvidence, every vector field here is a non-nullable empty
/// array, so an absent normal or axis appears as an empty array rather than null.
/// </summary>
internal sealed class AssemblyFaceEvidence
{
    public int FaceIndex { get; set; }
    public string ComponentName { get; set; } = "";
    public string ComponentDisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    public string ComponentFileName { get; set; } = "";
    public string ComponentCategory { get; set; } = "";
    public string FaceKind { get; set; } = "";
    public double AreaMm2 { get; set; }
    public double[] CenterMm { get; set; } = Array.Empty<double>();
    public double[] BBoxMm { get; set; } = Array.Empty<double>();
    public double[] Normal { get; set; } = Array.Empty<double>();
    public double[] RootPointMm { get; set; } = Array.Empty<double>();
    public double[] AxisPointMm { get; set; } = Array.Empty<double>();
    public double[] Axis { get; set; } = Array.Empty<double>();
    public double RadiusMm { get; set; }
    /// <summary>
    /// DiameterMm is a separate stored value; nothing in this class derives it from RadiusMm.
    /// </summary>
    public double DiameterMm { get; set; }
    public string OrientationRole { get; set; } = "";
    public string FunctionalRole { get; set; } = "";
    public string SurfaceProcessRole { get; set; } = "";
    public string ProcessConfidence { get; set; } = "";
    public string ProcessBasis { get; set; } = "";
    public string MachiningScope { get; set; } = "";
}

internal sealed class AssemblyFrameEvidence
{
    public double[] ShaftAxisMm { get; set; } = Array.Empty<double>();
    public double[] VerticalAxisMm { get; set; } = Array.Empty<double>();
    public string Inference { get; set; } = "";
}

/// <summary>
/// Carries the same four process properties, under the same names, that AssemblyFaceEvidence and
/// the A/B contact fields hold.
/// </summary>
internal sealed class FaceProcessAnnotation
{
    public string SurfaceProcessRole { get; set; } = "";
    public string ProcessConfidence { get; set; } = "";
    public string ProcessBasis { get; set; } = "";
    public string MachiningScope { get; set; } = "";
}
