/*
 * Describes a section cut as plain data: a CanonicalSectionBrep root with a schema tag, edges and
 * annotations, plus records for the cutting plane and for each body's section entities. Edges and
 * annotations both carry start and end arrays and an open attribute dictionary. Free-form values
 * go into object?-valued dictionaries (Attributes, Metadata, Geometry), so each entry can hold any
 * value the serializer can write.
 */
using System;
using System.Collections.Generic;

internal sealed class CanonicalSectionBrep
{
    /// <summary>
    /// Preset schema tag, written out unless replaced.
    /// </summary>
    public string Schema { get; set; } = "canonical_section_brep_v0";
    public string SourceKind { get; set; } = "";
    public string CoordinateSystem { get; set; } = "";
    public List<CanonicalSectionEdge> Edges { get; set; } = new();
    public List<CanonicalSectionAnnotation> Annotations { get; set; } = new();
    public Dictionary<string, object?> Metadata { get; set; } = new();
}

internal sealed class CanonicalSectionEdge
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public double[] Start { get; set; } = Array.Empty<double>();
    public double[] End { get; set; } = Array.Empty<double>();
    public double Length { get; set; }
    public Dictionary<string, object?> Attributes { get; set; } = new();
}

internal sealed class CanonicalSectionAnnotation
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public double[] Start { get; set; } = Array.Empty<double>();
    public double[] End { get; set; } = Array.Empty<double>();
    public Dictionary<string, object?> Attributes { get; set; } = new();
}

internal sealed class SectionPlaneEvidence
{
    /// <summary>
    /// Origin, axis, normal and the two in-plane axes are bare arrays. Nothing here enforces their
    /// length or that they are perpendicular to one another.
    /// </summary>
    public double[] OriginMm { get; set; } = Array.Empty<double>();
    public double[] AxisMm { get; set; } = Array.Empty<double>();
    public double[] PlaneNormalMm { get; set; } = Array.Empty<double>();
    public double[] UAxisMm { get; set; } = Array.Empty<double>();
    public double[] VAxisMm { get; set; } = Array.Empty<double>();
}

internal sealed class SectionBodyEvidence
{
    public string ComponentName { get; set; } = "";
    public string Category { get; set; } = "";
    public List<SectionEntityEvidence> SectionEntities { get; set; } = new();
}

internal sealed class SectionEntityEvidence
{
    /// <summary>
    /// ComponentName is repeated on each entity, so an entity can be read without its parent
    /// SectionBodyEvidence.
    /// </summary>
    public int EntityIndex { get; set; }
    public string ComponentName { get; set; } = "";
    public string EntityKind { get; set; } = "";
    public string Provenance { get; set; } = "";
    public Dictionary<string, object?> Geometry { get; set; } = new();
}
