using System;
using System.Collections.Generic;
using System.IO;

internal partial class Program
{
    // A component that is shown, hidden and highlighted as one whole in the assembly
    // views: the purchased, assembly-context-only components (bearings, motors,
    // reducers, user-named purchased parts) whose own sub-components are not looked at.
    internal static bool IsIndividuallyVisibleComponent(string category, string name, string path)
    {
        // Visibility reuses the review test as is, so changing ShouldReviewAssemblyComponent
        // changes both.
        return ShouldReviewAssemblyComponent(category, name, path);
    }

    // A virtual component is saved inside its assembly: it has no part file of its
    // own, and SolidWorks names it "Part^Assembly".
    internal static bool IsVirtualComponent(AssemblyComponentSummary component)
    {
        // Any one sign is enough; a blank path is tested first and needs no caret in either name.
        return string.IsNullOrWhiteSpace(component.Path)
            || Path.GetFileName(component.Path).Contains('^')
            || component.InstanceName.Contains('^');
    }

    // Designed mechanism parts (mounts, brackets, flanges, housings, covers, plates,
    // arms, ...) that carry a purchased-part word in their name, such as a motor
    // mounting plate or a bearing seat: they are parts to design, not purchased context.
    // `lower` is the lower-case "name file-stem" text.
    internal static bool IsExcludedReviewComponent(string lower)
    {
        return IsCompositeMechanismName(lower);
    }

    /// <summary>
    /// Edges are appended without a duplicate check, so adding the same edge twice lists it twice
    /// for that vertex.
    /// </summary>
    internal static void AddAdjacency(
        Dictionary<string, List<SketchDrawableEdge>> adjacency,
        string vertexId,
        SketchDrawableEdge edge)
    {
        if (!adjacency.TryGetValue(vertexId, out List<SketchDrawableEdge>? list))
        {
            list = new List<SketchDrawableEdge>();
            adjacency[vertexId] = list;
        }
        list.Add(edge);
    }
}
