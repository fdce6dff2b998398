/*
 * Defines the serializable shape of a 2D sketch graph: a root with a schema tag and lists of
 * vertices, drawable edges, loops, paths, regions, relations and dimensions. Edges, loops, regions
 * and dimensions refer to one another through string ids (StartVertex, EdgeRefs, LoopRefs,
 * TargetRefs) rather than object references, so the graph serializes flat. Nothing here checks
 * that a referenced id exists. MergedSketchEdge is a separate record keyed by a string that lists
 * the source ids it combines.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;

internal sealed class Canonical2DSketchGraph
{
    /// <summary>
    /// The schema tag is preset, so every newly built graph carries it unless code overwrites it.
    /// </summary>
    public string Schema { get; set; } = "canonical_2d_sketch_graph_v1";
    public Canonical2DSketchSource Source { get; set; } = new();
    public List<SketchVertex> Vertices { get; set; } = new();
    public List<SketchDrawableEdge> Edges { get; set; } = new();
    public List<SketchLoop> Loops { get; set; } = new();
    public List<SketchPath> Paths { get; set; } = new();
    public List<SketchRegion> Regions { get; set; } = new();
    public List<SketchRelation> Relations { get; set; } = new();
    public List<SketchDimension> Dimensions { get; set; } = new();
}

internal sealed class SketchVertex
{
    public string Id { get; set; } = "";
    public double[] Point { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Point and NormalizedPoint are stored side by side; nothing in this class computes one from
    /// the other.
    /// </summary>
    public double[] NormalizedPoint { get; set; } = Array.Empty<double>();
}

internal sealed class SketchDrawableEdge
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A list, so one drawable edge can stand for several source edges.
    /// </summary>
    public List<string> SourceEdgeIds { get; set; } = new();
    public string Type { get; set; } = "";
    public string StartVertex { get; set; } = "";
    public string EndVertex { get; set; } = "";
    public double[] Start { get; set; } = Array.Empty<double>();
    public double[] End { get; set; } = Array.Empty<double>();
    public double[] NormalizedStart { get; set; } = Array.Empty<double>();
    public double[] NormalizedEnd { get; set; } = Array.Empty<double>();
    public double Length { get; set; }
    public string Owner { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// Values are typed object?, so System.Text.Json writes each one by its runtime type.
    /// </summary>
    public Dictionary<string, object?> Attributes { get; set; } = new();
}

internal sealed class SketchLoop
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Closed is a stored flag, not derived from whether the EdgeRefs chain meets itself.
    /// </summary>
    public bool Closed { get; set; }
    public List<string> EdgeRefs { get; set; } = new();
    public List<string> SourceEdgeRefs { get; set; } = new();
    public string Role { get; set; } = "";
}

internal sealed class SketchRegion
{
    public string Id { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> SourceEdgeRefs { get; set; } = new();
    public List<string> LoopRefs { get; set; } = new();
}

internal sealed class SketchDimension
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public List<string> TargetRefs { get; set; } = new();
    public double Value { get; set; }
    public string Units { get; set; } = "";
    public string Role { get; set; } = "";
}

internal sealed class MergedSketchEdge
{
    /// <summary>
    /// The string Key identifies a merged edge, and SourceIds records which edges were folded into
    /// it.
    /// </summary>
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public double[] Start { get; set; } = Array.Empty<double>();
    public double[] End { get; set; } = Array.Empty<double>();
    public string Owner { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> SourceIds { get; set; } = new();
    public Dictionary<string, object?> Attributes { get; set; } = new();
}
