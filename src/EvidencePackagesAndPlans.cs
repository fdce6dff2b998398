/*
 * Decides which assembly components need review and builds per-component evidence packages and
 * image-export plans for them. Component summaries are joined by instance name and path with face,
 * feature, contact and mate evidence into packages, and each package holds the ids of its part and
 * assembly-context image plans. For internal components, contacts and mates form an undirected
 * relation graph. A breadth-first walk over that graph gathers each internal component group and
 * its boundary neighbours, cached occlusion analyses decide group membership, and one context plan
 * is emitted per group member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal partial class Program
{
    internal static bool ShouldReviewAssemblyComponent(string category, string name, string path)
    {
        string fileStem = Path.GetFileNameWithoutExtension(path);
        string lower = $"{name} {fileStem}".ToLowerInvariant();
        // A component whose name or stem matches this fixed literal is never reviewed, before any
        // other rule is checked.
        if (ContainsAny(lower, "小臂关节装配2", "小臂关节装配2"))
        {
            return false;
        }
        if (IsExcludedReviewComponent(lower))
        {
            return false;
        }

        // The switch below tests the raw category, so only these exact lowercase spellings return
        // early. Other casings still reach the keyword test through this lowercased copy. For
        // example, "Bearing" lowers to "bearing ..." and matches the "bearing" keyword, and
        // "Purchased_Motor" matches "motor".
        string categoryAndName = $"{category} {lower}".ToLowerInvariant();
        switch (category)
        {
            case "bearing":
            case "purchased_motor":
            case "purchased_reducer":
            case "purchased_motor_reducer_assembly":
            case "user_purchased_component":
                return true;
        }

        // Keywords are tested in English and Chinese against category, instance name and file stem
        // together, so a component in a generic category still counts when its name mentions a
        // bearing, motor or reducer.
        return ContainsAny(categoryAndName,
            "bearing",
            "motor",
            "servo",
            "gearbox",
            "reducer",
            "gear motor",
            "轴承",
            "电机",
            "马达",
            "伺服",
            "减速器",
            "减速机",
            "减速电机");
    }

    internal static string BuildDisplayName(string instanceName, string path)
    {
        // Instance name "Shaft-1" with path "C:\p\Shaft.SLDPRT" gives "Shaft-1 (Shaft)". An empty
        // or whitespace path, or a path with no stem, gives the instance name alone.
        string stem = string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileNameWithoutExtension(path);
        return string.IsNullOrWhiteSpace(stem) ? instanceName : $"{instanceName} ({stem})";
    }

    /// <summary>
    /// Emits one package per component, in input order. Each evidence list is scanned once per
    /// component, so the cost grows with components times evidence items. The plan ids stored here
    /// come from the same builders BuildPartImagePlans and BuildNonStandardContextPlans rely on,
    /// which is what links a package to its image plans.
    /// </summary>
    internal static List<ComponentEvidencePackage> BuildComponentEvidencePackages(
        List<AssemblyComponentSummary> components,
        List<AssemblyFaceEvidence> faces,
        List<AssemblyFaceContactEvidence> contacts,
        List<AssemblyMateRelation> mates,
        MechanicalFeatureGraph featureGraph,
        string brepSource)
    {
        var packages = new List<ComponentEvidencePackage>();
        foreach (AssemblyComponentSummary component in components)
        {
            // Faces are sorted by FaceIndex before de-duplication, so the face refs keep ascending
            // face order and a repeated ref keeps only its first place.
            List<string> faceRefs = faces
                .Where(f => IsSameComponentReference(f.ComponentName, component.InstanceName, f.ComponentPath, component.Path))
                .OrderBy(f => f.FaceIndex)
                .Select(FaceRef)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> featureIds = featureGraph.Features
                .Where(f => IsSameComponentReference(f.ComponentName, component.InstanceName, f.ComponentPath, component.Path))
                .Select(f => f.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A contact belongs to this component when either side matches it, so every contact
            // between two components appears in both of their packages.
            List<string> contactIds = contacts
                .Where(c => IsSameComponentReference(c.ComponentA, component.InstanceName, c.ComponentPathA, component.Path)
                    || IsSameComponentReference(c.ComponentB, component.InstanceName, c.ComponentPathB, component.Path))
                .Select(c => c.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> mateIds = mates
                .Where(m => IsSameComponentReference(m.ComponentA, component.InstanceName, m.ComponentPathA, component.Path)
                    || IsSameComponentReference(m.ComponentB, component.InstanceName, m.ComponentPathB, component.Path))
                .Select(m => m.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            packages.Add(new ComponentEvidencePackage
            {
                ComponentId = component.Id,
                InstanceName = component.InstanceName,
                DisplayName = component.DisplayName,
                FileName = component.FileName,
                Path = component.Path,
                Category = component.Category,
                ReviewScope = component.ReviewScope,
                BrepSource = brepSource,
                ImageSource = component.ReviewScope.Equals("part_design_required", StringComparison.OrdinalIgnoreCase)
                    ? "component_part_file_images_planned_and_assembly_component_highlight_images_planned"
                    : "assembly_images_only",
                PartImagePlanId = component.ReviewScope.Equals("part_design_required", StringComparison.OrdinalIgnoreCase)
                    ? BuildPartImagePlanId(component.Id)
                    : "",
                AssemblyContextImagePlanId = component.ReviewScope.Equals("part_design_required", StringComparison.OrdinalIgnoreCase)
                    ? BuildAssemblyContextImagePlanId(component.Id)
                    : "",
                FaceRefs = faceRefs,
                FeatureIds = featureIds,
                ContactIds = contactIds,
                MateIds = mateIds,
                BodyCount = component.BodyCount,
                FaceCount = component.FaceCount,
                CylinderFaceCount = component.CylinderFaceCount,
                BBoxMm = component.BBoxMm,
                Rules = new List<string>
                {
                    "This package is the only B-rep/feature/contact/mate evidence package for this component instance.",
                    "Do not merge faces, features, or images from another component unless a relation/contact/mate id explicitly links them.",
                    "For part-design diagnosis, use this assembly-derived B-rep subset plus the matching PartImagePlan images.",
                },
            });
        }

        return packages;
    }

    /// <summary>
    /// Returns one plan per "part_design_required" component, sorted by instance name, whatever
    /// order the input has.
    /// </summary>
    internal static List<PartImagePlanItem> BuildPartImagePlans(List<AssemblyComponentSummary> components, string brepSource)
    {
        // A B-rep source equal to the direct-part constant means a single opened part, not an
        // assembly. For that case the plan drops every assembly-context field, leaves both view
        // lists empty and allows B-rep extraction again.
        bool isDirectPart = brepSource.Equals(PartModelProcessing.DirectPartBrepSource, StringComparison.OrdinalIgnoreCase);
        return components
            .Where(c => c.ReviewScope.Equals("part_design_required", StringComparison.OrdinalIgnoreCase))
            .Select(c => new PartImagePlanItem
            {
                Id = BuildPartImagePlanId(c.Id),
                ComponentId = c.Id,
                InstanceName = c.InstanceName,
                DisplayName = c.DisplayName,
                ComponentFileName = c.FileName,
                ComponentPath = c.Path,
                BrepSource = brepSource,
                ImageSource = isDirectPart ? "part_file_direct_views" : "component_part_file",
                AssemblyContextImagePlanId = isDirectPart ? "" : BuildAssemblyContextImagePlanId(c.Id),
                AssemblyContextImageSource = isDirectPart ? "" : "assembly_component_highlight_images",
                DoNotReextractBrep = !isDirectPart,
                SuggestedViews = isDirectPart ? new List<string>() : ModelImageExporter.DefaultViewNames.ToList(),
                SuggestedAssemblyContextViews = isDirectPart ? new List<string>() : ModelImageExporter.DefaultHighlightViewNames.ToList(),
                HighlightInstruction = isDirectPart
                    ? "SLDPRT input: do not export ordinary whole-part appearance views and do not use assembly hiding/isolation/component highlight. Export feature-group face highlight images tied to FeatureGraph ids first; export one unhighlighted axis section view only as supplemental internal-structure evidence."
                    : "When exporting assembly context images, select/highlight this whole component instance, not a feature or face.",
                Purpose = isDirectPart
                    ? new List<string>
                    {
                        "Provide direct visual evidence for single-part diagnosis.",
                        "Keep geometry facts tied to the opened SLDPRT B-rep.",
                        "Use feature-group highlight images after B-rep feature grouping; each highlighted image must carry the matching feature id and face refs.",
                        "Use one unhighlighted axis section view only as supplemental internal/coaxial structure evidence.",
                        "Do not export ordinary whole-part appearance views for direct part diagnosis.",
                        "Do not use assembly-context hiding, component selection, or component highlight operations.",
                    }
                    : new List<string>
                    {
                        "Provide isolated visual evidence for nonstandard part-design diagnosis.",
                        "Keep all geometry facts tied to the component B-rep subset extracted from the assembly.",
                        "Use highlighted assembly context images to identify this component instance position and function in the assembly.",
                        "Use assembly contacts first to infer functional faces, then use part images to inspect local design and manufacturability.",
                    },
            })
            .OrderBy(i => i.InstanceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Both id builders depend only on the component id, so a package and its plan built in
    /// separate passes agree on the id.
    /// </summary>
    internal static string BuildPartImagePlanId(string componentId)
    {
        return "part_image_" + Slug(componentId);
    }

    internal static string BuildAssemblyContextImagePlanId(string componentId)
    {
        return "assembly_context_highlight_" + Slug(componentId);
    }

    /// <summary>
    /// Emits one context image plan per member of each internal component group, so a group of
    /// three members yields three plans that share the same member, boundary and analysis lists.
    /// The dictionary keyed by instance name requires instance names that are unique regardless of
    /// case, otherwise ToDictionary throws.
    /// </summary>
    internal static List<ComponentContextImagePlanItem> BuildNonStandardContextPlans(List<AssemblyComponentSummary> components, List<ComponentEvidencePackage> packages, List<AssemblyFaceContactEvidence> contacts, List<AssemblyMateRelation> mates)
    {
        var plans = new List<ComponentContextImagePlanItem>();
        var byName = components.ToDictionary(c => c.InstanceName, StringComparer.OrdinalIgnoreCase);
        var contactGraph = BuildContactGraph(components, contacts);
        var mateGraph = BuildMateGraph(components, mates);
        // Contact and mate links are merged into one neighbour map, so a mate with no face contact
        // still joins two components into the same group.
        var relationGraph = MergeGraphs(contactGraph, mateGraph);
        Box? assemblyBox = GetCombinedBox(components);
        var occlusionCache = new Dictionary<string, InternalOcclusionAnalysis>(StringComparer.OrdinalIgnoreCase);
        var coveredInternalGroupMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Memoises occlusion analysis by instance name. A component reached as a seed, as a
        // neighbour and as a target is analysed only once.
        InternalOcclusionAnalysis OcclusionFor(AssemblyComponentSummary component)
        {
            if (!occlusionCache.TryGetValue(component.InstanceName, out InternalOcclusionAnalysis? analysis))
            {
                analysis = AnalyzeInternalOcclusion(component, components);
                occlusionCache[component.InstanceName] = analysis;
            }

            return analysis;
        }

        // Seeds are sorted by name, so group discovery and the group numbering in plan ids stay
        // the same from run to run.
        List<AssemblyComponentSummary> seedComponents = components
            .Where(c => ShouldBuildInternalOcclusionContext(c, assemblyBox))
            .OrderBy(c => c.InstanceName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (AssemblyComponentSummary seed in seedComponents)
        {
            // A seed that an earlier group's walk already absorbed starts no group of its own, so
            // each internal component ends up in at most one group.
            if (coveredInternalGroupMembers.Contains(seed.InstanceName))
            {
                continue;
            }

            InternalOcclusionAnalysis seedOcclusion = OcclusionFor(seed);
            if (!seedOcclusion.IsInternal)
            {
                continue;
            }

            var internalMembers = new Dictionary<string, ComponentContextMember>(StringComparer.OrdinalIgnoreCase);
            var boundaryMembers = new Dictionary<string, ComponentContextMember>(StringComparer.OrdinalIgnoreCase);
            var memberAnalyses = new Dictionary<string, InternalOcclusionAnalysis>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<AssemblyComponentSummary>();
            AddMember(internalMembers, seed, "internal_group_seed");
            memberAnalyses[seed.InstanceName] = seedOcclusion;
            queue.Enqueue(seed);

            // The breadth-first walk grows the group only through neighbours that are internal and
            // not context-only, and only those are queued. Any other neighbour stops the walk on
            // that branch and is noted as a boundary component.
            while (queue.Count > 0)
            {
                AssemblyComponentSummary current = queue.Dequeue();
                if (!relationGraph.TryGetValue(current.InstanceName, out List<string>? neighborNames))
                {
                    continue;
                }

                foreach (string neighborName in neighborNames)
                {
                    if (!byName.TryGetValue(neighborName, out AssemblyComponentSummary? neighbor))
                    {
                        continue;
                    }

                    // A name already in the group is not processed again, which keeps the walk
                    // from looping on the symmetric edges of the graph.
                    if (internalMembers.ContainsKey(neighbor.InstanceName))
                    {
                        continue;
                    }

                    InternalOcclusionAnalysis neighborOcclusion = OcclusionFor(neighbor);
                    if (neighborOcclusion.IsInternal && !IsAssemblyContextOnlyComponent(neighbor))
                    {
                        AddMember(internalMembers, neighbor, "contact_internal_member");
                        memberAnalyses[neighbor.InstanceName] = neighborOcclusion;
                        queue.Enqueue(neighbor);
                        continue;
                    }

                    AddMember(boundaryMembers, neighbor, "contact_boundary_component");
                }
            }

            List<ComponentContextMember> showComponents = internalMembers.Values
                .OrderBy(m => m.Role == "internal_group_seed" ? 0 : 1)
                .ThenBy(m => m.InstanceName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The boundary found during the walk is discarded and rebuilt from every direct
            // neighbour of the finished group, sub-instances included, so the final boundary does
            // not depend on visiting order.
            boundaryMembers.Clear();
            AddDirectConnectedBoundaryMembers(boundaryMembers, internalMembers, byName, relationGraph);
            foreach (ComponentContextMember member in showComponents)
            {
                coveredInternalGroupMembers.Add(member.InstanceName);
            }

            // The number in the id is one more than the count of target plans emitted so far, not
            // a group counter. If the first group has three members, the second group's id starts
            // "internal_context_group_4_".
            string groupPlanId = $"internal_context_group_{plans.Count + 1}_{Slug(seed.Id)}";
            List<ComponentContextMember> boundaryList = boundaryMembers.Values
                .OrderBy(m => m.InstanceName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<InternalOcclusionAnalysis> memberAnalysisList = memberAnalyses.Values
                .OrderBy(a => a.InstanceName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (ComponentContextMember showMember in showComponents)
            {
                if (!byName.TryGetValue(showMember.InstanceName, out AssemblyComponentSummary? target))
                {
                    continue;
                }

                // Every show member is already in the cache from the walk, so this lookup does not
                // run a new analysis.
                InternalOcclusionAnalysis targetOcclusion = OcclusionFor(target);
                plans.Add(new ComponentContextImagePlanItem
                {
                    Id = $"{groupPlanId}_target_{Slug(target.Id)}",
                    GroupId = groupPlanId,
                    TargetComponentId = target.Id,
                    TargetInstanceName = target.InstanceName,
                    TargetDisplayName = target.DisplayName,
                    TargetComponentPath = target.Path,
                    Strategy = "show_internal_component_group_hide_only_occlusion_blockers_and_highlight_target",
                    DisplayMode = "targeted_blocker_hiding_with_connected_context",
                    OcclusionMethod = "six_axis_bbox_projection_four_extreme_samples_first_hit_blockers",
                    RestoreRequired = true,
                    SaveModel = false,
                    SuggestedViews = ModelImageExporter.DefaultContextViewNames.ToList(),
                    ShowComponents = showComponents,
                    InternalMembers = showComponents,
                    BoundaryComponents = boundaryList,
                    TargetOcclusion = targetOcclusion,
                    MemberOcclusionAnalyses = memberAnalysisList,
                    HiddenPolicy = "hide_only_detected_occlusion_blockers_except_direct_contact_or_mate_neighbors",
                    Purpose = new List<string>
                    {
                        "Expose this internal target component inside its geometrically internal component group.",
                        "Highlight the target component after hiding only detected geometric occlusion blockers.",
                        "Preserve every direct contact or mate neighbor of the internal component group as assembly-function context, even when it also appears in the blocker list.",
                        "Leave unrelated non-blocking components in their original visibility state.",
                        "Standard or purchased components are not diagnostic targets, but may appear as occlusion blockers or boundary context.",
                        "Use temporary component visibility changes only for image export.",
                        "Restore every component's original visibility immediately after each context image is saved.",
                        "Never save the SolidWorks model after temporary hiding.",
                    },
                });
            }
        }

        return plans;
    }

    /// <summary>
    /// Fills boundaryMembers with every component linked by contact or mate to the group that is
    /// not itself part of the group. Roots are the group's instance names, and nested instances
    /// under a root count as group members too.
    /// </summary>
    internal static void AddDirectConnectedBoundaryMembers(
        Dictionary<string, ComponentContextMember> boundaryMembers,
        Dictionary<string, ComponentContextMember> internalMembers,
        Dictionary<string, AssemblyComponentSummary> byName,
        Dictionary<string, List<string>> relationGraph)
    {
        List<string> internalRoots = internalMembers.Keys
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        bool IsGroupMember(string name) => internalRoots.Any(root => IsSameOrSubInstance(name, root));

        // Every known component name is tested against the roots, so sub-instances such as
        // "Arm-1/Pin-2" are collected even when only "Arm-1" was added during the walk.
        List<string> groupMemberNames = byName.Keys
            .Where(IsGroupMember)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (string memberName in groupMemberNames)
        {
            if (!relationGraph.TryGetValue(memberName, out List<string>? neighbors))
            {
                continue;
            }

            foreach (string neighborName in neighbors.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                // A neighbour is skipped when it is unknown or belongs to the group, so only
                // components outside the group become boundary members.
                if (!byName.TryGetValue(neighborName, out AssemblyComponentSummary? neighbor)
                    || IsGroupMember(neighbor.InstanceName))
                {
                    continue;
                }

                AddMember(boundaryMembers, neighbor, "direct_contact_or_mate_boundary_component");
            }
        }
    }

    internal static bool IsSameOrSubInstance(string candidateName, string rootName)
    {
        if (candidateName.Equals(rootName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The slash is required, so root "Arm-1" matches "Arm-1" and "Arm-1/Pin-2" but not
        // "Arm-10".
        return candidateName.StartsWith(rootName + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only design-review or purchased components can seed a group. A virtual component or one
    /// without a bounding box is rejected.
    /// </summary>
    internal static bool ShouldBuildInternalOcclusionContext(AssemblyComponentSummary component, Box? assemblyBox)
    {
        bool isPurchased = IsPurchasedComponent(component);
        if (!component.ReviewScope.Equals("part_design_required", StringComparison.OrdinalIgnoreCase)
            && !isPurchased)
        {
            return false;
        }

        if (IsVirtualComponent(component) || !TryGetComponentBox(component, out Box box))
        {
            return false;
        }

        // A non-purchased part whose box fills more than 35% of the assembly box is rejected as
        // too large to count as internal. A volume of 400 against 1000 gives 0.4 and is rejected,
        // while 100 against 1000 passes. Purchased parts skip this test, and so does every part
        // when the assembly volume is at most 1e-6.
        if (!isPurchased && assemblyBox is Box assembly)
        {
            double assemblyVolume = GetBoxVolume(assembly);
            double componentVolume = GetBoxVolume(box);
            if (assemblyVolume > 1e-6 && componentVolume / assemblyVolume > 0.35)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// "bearing" matches in any casing, but the two purchased categories in the switch must match
    /// exactly. A motor-reducer assembly counts only at the top level, with no '/' in its instance
    /// name, and nested instances under it do not. "user_purchased_component" is not treated as
    /// purchased here.
    /// </summary>
    internal static bool IsPurchasedComponent(AssemblyComponentSummary component)
    {
        if (component.Category.Equals("bearing", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        switch (component.Category)
        {
            case "purchased_motor":
            case "purchased_reducer":
                return true;
        }

        return component.Category.Equals("purchased_motor_reducer_assembly", StringComparison.OrdinalIgnoreCase)
            && !component.InstanceName.Contains('/');
    }

    internal static Dictionary<string, List<string>> BuildContactGraph(
        List<AssemblyComponentSummary> components,
        List<AssemblyFaceContactEvidence> contacts)
    {
        Dictionary<string, AssemblyComponentSummary> byName = components
            .ToDictionary(c => c.InstanceName, StringComparer.OrdinalIgnoreCase);
        // Every component gets an entry up front, so a component with no contacts maps to an empty
        // neighbour list instead of being absent.
        var graph = components.ToDictionary(
            c => c.InstanceName,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        foreach (AssemblyFaceContactEvidence contact in contacts)
        {
            AssemblyComponentSummary? a = ResolveComponent(components, byName, contact.ComponentA, contact.ComponentPathA);
            AssemblyComponentSummary? b = ResolveComponent(components, byName, contact.ComponentB, contact.ComponentPathB);
            // A contact is dropped when either side does not resolve to a component, or when both
            // sides resolve to the same instance, so there are no self-loops.
            if (a is null || b is null || a.InstanceName.Equals(b.InstanceName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Edges are added in both directions so the graph is undirected, and the sets drop
            // repeated contacts between the same pair.
            graph[a.InstanceName].Add(b.InstanceName);
            graph[b.InstanceName].Add(a.InstanceName);
        }

        // Neighbour sets become name-sorted lists, which keeps the order of later graph walks
        // deterministic.
        return graph.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList(),
            StringComparer.OrdinalIgnoreCase);
    }
}
