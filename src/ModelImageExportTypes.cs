/*
 * Defines plain data carriers for model image export: requests for component and feature highlight
 * images, view and section-view specs, a preference toggle, visibility counts, and scored
 * directions and projected boxes. Apart from ContextProjectedBox.Area, none of them holds logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal sealed record ModelImageViewSpec(string Name, string NamedView, int ViewId);

/// <summary>
/// Every property starts as an empty string, list or array, so a request whose fields are never set
/// still reads as empty rather than null.
/// </summary>
internal sealed class ComponentHighlightImageRequest
{
    public string PlanId { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    public List<string> Views { get; set; } = new();
    public double[] PreferredDirectionMm { get; set; } = Array.Empty<double>();
    public List<ComponentImageRef> ShowComponents { get; set; } = new();
    public List<ComponentImageRef> PreserveComponents { get; set; } = new();
}

/// <summary>
/// As with the component request, every member defaults to an empty value instead of null.
/// </summary>
internal sealed class FeatureHighlightImageRequest
{
    public string PlanId { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    public string FeatureId { get; set; } = "";
    public string FeatureType { get; set; } = "";
    public List<string> FaceRefs { get; set; } = new();
    public List<string> Views { get; set; } = new();
    public double[] PreferredDirectionMm { get; set; } = Array.Empty<double>();
    public List<string> BlockingFaceRefs { get; set; } = new();
    public string SelectionBasis { get; set; } = "";
    public string OutputRelativeDirectory { get; set; } = "";
    public string OutputFileStem { get; set; } = "";
    public string ImageKind { get; set; } = "";
    public string EvidenceFamily { get; set; } = "";
    public string EvidencePurpose { get; set; } = "";
}

internal sealed record SectionViewRequestSpec(
    string PlaneKey,
    double OffsetMm,
    string Label,
    string Target,
    string Reason);

internal readonly record struct TemporaryUserPreferenceToggle(
    string Name,
    int Preference,
    bool OriginalValue,
    bool Valid);

internal readonly record struct ComponentVisibilityIsolationStats(int Shown, int Preserved, int Hidden);

internal sealed record ContextBboxDirectionScore(
    double[] Direction,
    double Score,
    double OcclusionRatio);

internal sealed record ContextProjectedBox(
    double MinU,
    double MaxU,
    double MinV,
    double MaxV,
    double MinDepth,
    double MaxDepth)
{
    /// <summary>
    /// Each span is clamped at zero before multiplying, so an inverted box gives 0. With MinU 2,
    /// MaxU 1, MinV 0 and MaxV 3, the area is max(0, -1) * 3 = 0. A box inverted on both axes
    /// cannot turn two negative spans into a positive area.
    /// </summary>
    public double Area => Math.Max(0.0, MaxU - MinU) * Math.Max(0.0, MaxV - MinV);
}
