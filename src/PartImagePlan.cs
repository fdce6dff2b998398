/*
 * Holds image-rendering plans for assembly parts as plain data. PartImagePlanItem ties one
 * component to its image sources, suggested views and the id of an assembly-context plan.
 * ComponentContextImagePlanItem describes how to show a target component among others, splitting
 * them into shown, internal and boundary members and recording occlusion analyses for the target
 * and its members. InternalOcclusionAnalysis keeps per-direction results, each with a ratio and
 * its first-hit blockers, alongside totals of occluded and open directions.
 */
using System.Collections.Generic;
using System.Text.Json;
using SolidWorks.Interop.sldworks;

internal sealed class PartImagePlanItem
{
    public string Id { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ComponentFileName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    /// <summary>
    /// A stored flag only; this class takes no action on it.
    /// </summary>
    public bool DoNotReextractBrep { get; set; }
    public string BrepSource { get; set; } = "";
    public string ImageSource { get; set; } = "";
    /// <summary>
    /// Links this item to a ComponentContextImagePlanItem by its Id string, not by an object
    /// reference.
    /// </summary>
    public string AssemblyContextImagePlanId { get; set; } = "";
    public string AssemblyContextImageSource { get; set; } = "";
    public List<string> SuggestedViews { get; set; } = new();
    public List<string> SuggestedAssemblyContextViews { get; set; } = new();
    public string HighlightInstruction { get; set; } = "";
    public List<string> Purpose { get; set; } = new();
}

internal sealed class ComponentContextImagePlanItem
{
    public string Id { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string TargetComponentId { get; set; } = "";
    public string TargetInstanceName { get; set; } = "";
    public string TargetDisplayName { get; set; } = "";
    public string TargetComponentPath { get; set; } = "";
    public string Strategy { get; set; } = "";
    public string DisplayMode { get; set; } = "";
    public string OcclusionMethod { get; set; } = "";
    public List<string> SuggestedViews { get; set; } = new();
    public List<ComponentContextMember> ShowComponents { get; set; } = new();
    public List<ComponentContextMember> InternalMembers { get; set; } = new();
    public List<ComponentContextMember> BoundaryComponents { get; set; } = new();
    public InternalOcclusionAnalysis TargetOcclusion { get; set; } = new();
    public List<InternalOcclusionAnalysis> MemberOcclusionAnalyses { get; set; } = new();
    public string HiddenPolicy { get; set; } = "";
    public List<string> Purpose { get; set; } = new();
    /// <summary>
    /// RestoreRequired and SaveModel are only stored flags; nothing here restores or saves a model.
    /// </summary>
    public bool RestoreRequired { get; set; }
    public bool SaveModel { get; set; }
}

internal sealed class ComponentContextMember
{
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    public string Role { get; set; } = "";
}

internal sealed class InternalOcclusionAnalysis
{
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsInternal { get; set; }
    public string Method { get; set; } = "";
    public string Decision { get; set; } = "";
    public List<InternalOcclusionDirectionAnalysis> Directions { get; set; } = new();
    /// <summary>
    /// These totals are set independently of Directions and are not recomputed. For example, three
    /// directions with two marked Occluded match the totals only if the writer sets 2 and 1.
    /// </summary>
    public int OccludedDirectionCount { get; set; }
    public int OpenDirectionCount { get; set; }
    public bool EarlyStop { get; set; }
}

internal sealed class InternalOcclusionDirectionAnalysis
{
    public string Direction { get; set; } = "";
    public bool Occluded { get; set; }
    /// <summary>
    /// A plain double with no enforced range; Occluded is stored separately and is not derived from
    /// this ratio.
    /// </summary>
    public double OcclusionRatio { get; set; }
    public List<OcclusionBlocker> FirstHitComponents { get; set; } = new();
}

internal sealed class OcclusionBlocker
{
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ComponentPath { get; set; } = "";
}
