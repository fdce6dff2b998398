/// <summary>
/// Builds image-render requests from a SectionBrepReport: one highlight per top-level component,
/// context views that show a target with its boundary members and hide occluders, and highlights of
/// physical interfaces. Interface requests come from confirmed face contacts that pass a
/// purchased-or-external-root test and a fit-like test. Those contacts are merged into groups by a
/// geometric key plus axial overlap, then ranked by keyword and confidence and capped. Viewing
/// directions come from axis-aligned boxes: components look outward from the assembly center, while
/// interfaces score eight cube diagonals by projected visibility and alignment. The class keeps no
/// state between calls.
/// </summary>
internal static class AssemblyModelProcessing
{
    /// <summary>
    /// Takes plan items in report order and keeps those with a component id and a top-level
    /// instance name. Only the first item for each id, compared ignoring case, is kept, so later
    /// plan items for the same component add nothing. Each request asks for a single best_oblique
    /// view.
    /// </summary>
    public static List<ComponentHighlightImageRequest> BuildComponentHighlightImageRequests(SectionBrepReport report)
    {
        // Component ids in AssemblyComponents must be unique ignoring case; ToDictionary throws on
        // a duplicate key, which aborts the whole build.
        var componentsById = report.AssemblyComponents.ToDictionary(component => component.Id, StringComparer.OrdinalIgnoreCase);
        // When the id has no summary, the preferred direction is empty. The shown reference then
        // falls back to the plan item's own names and path, because GetValueOrDefault passes null
        // to BuildComponentImageRef.
        return report.PartImagePlan
            .Where(item => !string.IsNullOrWhiteSpace(item.ComponentId))
            .Where(item => IsTopLevelAssemblyComponent(item.InstanceName))
            .GroupBy(item => item.ComponentId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(item => new ComponentHighlightImageRequest
            {
                PlanId = item.AssemblyContextImagePlanId,
                ComponentId = item.ComponentId,
                InstanceName = item.InstanceName,
                DisplayName = item.DisplayName,
                ComponentPath = item.ComponentPath,
                Views = new List<string> { "best_oblique" },
                PreferredDirectionMm = componentsById.TryGetValue(item.ComponentId, out var component)
                    ? ChooseComponentHighlightDirection(component, report.AssemblyComponents)
                    : Array.Empty<double>(),
                ShowComponents = new List<ComponentImageRef>
                {
                    BuildComponentImageRef(componentsById.GetValueOrDefault(item.ComponentId), item.InstanceName, item.DisplayName, item.ComponentPath)
                }
            })
            .ToList();
    }

    /// <summary>
    /// Top-level means a nonblank instance name with no '/' or '\' separator, so "Bracket-1"
    /// qualifies while "Gearbox-1/Shaft-2" does not.
    /// </summary>
    private static bool IsTopLevelAssemblyComponent(string instanceName)
    {
        return !string.IsNullOrWhiteSpace(instanceName)
            && !instanceName.Contains("/", StringComparison.Ordinal)
            && !instanceName.Contains("\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Each plan item keeps its shown and boundary members, gets their bounding boxes from the
    /// component summaries, and gains a hide list built from its occlusion analyses. Items whose
    /// target lies under an external interface root, and items that show nothing, are dropped. The
    /// same unique-id rule as the highlight builder applies to ToDictionary here.
    /// </summary>
    public static List<ComponentContextImageRequest> BuildComponentContextImageRequests(SectionBrepReport report)
    {
        var componentsById = report.AssemblyComponents.ToDictionary(component => component.Id, StringComparer.OrdinalIgnoreCase);
        return report.ComponentContextImagePlan
            .Where(item => ShouldExportComponentContext(item, report.ExternalInterfaceRoots))
            .Where(item => item.ShowComponents.Count > 0)
            .Select(item =>
            {
                // The ComponentContextMember overload takes names from the plan member and looks
                // up only the box by id; an unknown id gives an empty box.
                var showComponents = item.ShowComponents.Select(component => BuildComponentImageRef(component, componentsById)).ToList();
                var preserveComponents = item.BoundaryComponents.Select(component => BuildComponentImageRef(component, componentsById)).ToList();
                // Any id that is shown or preserved is protected, so a component that blocks the
                // view of another member is still drawn when it is itself shown or a boundary
                // member.
                var protectedIds = showComponents.Concat(preserveComponents).Select(component => component.ComponentId).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The hide list collects every first-hit component of every occluded direction
                // across all member analyses, minus protected ids. It is deduplicated on
                // "instance::path" ignoring case, and the first occurrence supplies the id and
                // names.
                var hideComponents = item.MemberOcclusionAnalyses
                    .SelectMany(analysis => analysis.Directions)
                    .Where(direction => direction.Occluded)
                    .SelectMany(direction => direction.FirstHitComponents)
                    .Where(blocker => !protectedIds.Contains(blocker.ComponentId))
                    .DistinctBy(blocker => blocker.InstanceName + "::" + blocker.ComponentPath, StringComparer.OrdinalIgnoreCase)
                    .Select(blocker => new ComponentImageRef
                    {
                        ComponentId = blocker.ComponentId,
                        InstanceName = blocker.InstanceName,
                        DisplayName = blocker.DisplayName,
                        ComponentPath = blocker.ComponentPath,
                        BBoxMm = componentsById.TryGetValue(blocker.ComponentId, out var component) ? component.BBoxMm : Array.Empty<double>()
                    })
                    .ToList();

                // The preferred direction depends only on the target's box against the whole
                // assembly, not on the shown, preserved or hidden sets.
                return new ComponentContextImageRequest
                {
                    PlanId = item.Id,
                    GroupId = item.GroupId,
                    TargetComponentId = item.TargetComponentId,
                    TargetInstanceName = item.TargetInstanceName,
                    TargetDisplayName = item.TargetDisplayName,
                    TargetComponentPath = item.TargetComponentPath,
                    Views = new List<string> { "best_oblique" },
                    PreferredDirectionMm = componentsById.TryGetValue(item.TargetComponentId, out var component)
                        ? ChooseComponentHighlightDirection(component, report.AssemblyComponents)
                        : Array.Empty<double>(),
                    ShowComponents = showComponents,
                    PreserveComponents = preserveComponents,
                    HideComponents = hideComponents
                };
            })
            .ToList();
    }

    /// <summary>
    /// With no roots configured, every item passes. Otherwise an item is dropped only when its
    /// target lies strictly under a root; the root instance itself is kept.
    /// </summary>
    private static bool ShouldExportComponentContext(
        ComponentContextImagePlanItem item,
        IReadOnlyList<string> externalInterfaceRoots)
    {
        return externalInterfaceRoots.Count == 0
            || !IsExternalInterfaceRootDescendant(item.TargetInstanceName, item.TargetComponentPath, externalInterfaceRoots);
    }

    /// <summary>
    /// Tests whether an instance lies strictly below one of the roots. Each root is compared with
    /// three normalized forms: the raw instance name, the name with "-N" suffixes removed, and the
    /// file stem of the path. Example with root "Motor": "Motor-1" strips to "Motor", equals the
    /// root and returns false. "Motor-1/Shaft-1" strips to "Motor/Shaft", starts with "Motor/" and
    /// returns true.
    /// </summary>
    private static bool IsExternalInterfaceRootDescendant(
        string instanceName,
        string path,
        IReadOnlyList<string> roots)
    {
        var instance = NormalizeRootMatchText(instanceName);
        var instanceRoot = NormalizeRootMatchText(StripInstanceSuffix(instanceName));
        var partRoot = NormalizeRootMatchText(Path.GetFileNameWithoutExtension(path));

        foreach (var root in roots.Select(NormalizeRootMatchText).Where(root => root.Length > 0))
        {
            // An exact match ends the whole search with false, even when a later root would match
            // as a prefix, so the order of roots matters when one root lies under another.
            if (instance.Equals(root, StringComparison.OrdinalIgnoreCase)
                || instanceRoot.Equals(root, StringComparison.OrdinalIgnoreCase)
                || partRoot.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A prefix match needs '-' or '/' right after the root, so root "Motor" does not claim
            // "MotorMount-1". The file stem is used only for exact matches.
            if (instance.StartsWith(root + "-", StringComparison.OrdinalIgnoreCase)
                || instance.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)
                || instanceRoot.StartsWith(root + "-", StringComparison.OrdinalIgnoreCase)
                || instanceRoot.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Interface requests exist only for assembly documents that have face contacts. Groups are
    /// ordered by analysis priority, with ties broken by the highest contact confidence. At most
    /// maxRequests are kept, and zero or a negative value gives an empty list. compactViews
    /// replaces the per-kind view set with a single assembled_oblique view.
    /// </summary>
    public static List<InterfaceHighlightImageRequest> BuildInterfaceHighlightImageRequests(
        SectionBrepReport report,
        int maxRequests = 30,
        bool compactViews = false)
    {
        if (!report.DocumentKind.Equals("assembly", StringComparison.OrdinalIgnoreCase)
            || report.AssemblyFaceContacts.Count == 0)
        {
            return new List<InterfaceHighlightImageRequest>();
        }

        var components = report.AssemblyComponents;
        // A group is created only together with the contact added to it, so every group has at
        // least one contact. Max here and Contacts[0] below therefore never see an empty list.
        var groups = BuildPhysicalInterfaceGroups(report.AssemblyFaceContacts, report.ExternalInterfaceRoots)
            .OrderByDescending(group => group.AnalysisPriority)
            .ThenByDescending(group => group.Contacts.Max(contact => contact.Confidence))
            .Take(Math.Max(0, maxRequests))
            .ToList();

        var requests = new List<InterfaceHighlightImageRequest>();
        foreach (var group in groups)
        {
            // The first contact of a group fixes its kind, mate role, A and B components and
            // preferred direction. Later contacts only add faces, boxes, centers and verification
            // figures.
            var contact = group.Contacts[0];
            var componentA = FindComponentSummary(components, contact.ComponentA, contact.ComponentPathA);
            var componentB = FindComponentSummary(components, contact.ComponentB, contact.ComponentPathB);
            // When no summary matches, the reference uses the contact's own names, with an id
            // sanitized from them.
            var refA = BuildComponentImageRef(componentA, contact.ComponentA, contact.ComponentDisplayNameA, contact.ComponentPathA);
            var refB = BuildComponentImageRef(componentB, contact.ComponentB, contact.ComponentDisplayNameB, contact.ComponentPathB);
            // The axis and normal come from the first contact that carries one,
            // sign-canonicalized. The center is the mean of per-contact midpoints, and the box
            // spans both sides of all contacts.
            var axis = RepresentativeAxis(group.Contacts);
            var normal = RepresentativeNormal(group.Contacts);
            var union = UnionBoxes(group.Contacts.SelectMany(item => new[] { item.BBoxA, item.BBoxB }));
            var cylindrical = contact.ContactKind.Contains("cylindrical", StringComparison.OrdinalIgnoreCase);
            // Statuses collapse to a single value when all contacts agree ignoring case; any other
            // count, including zero, yields "mixed_verified_interface".
            var verificationStatuses = group.Contacts
                .Select(item => item.VerificationStatus)
                .Where(status => !string.IsNullOrWhiteSpace(status))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // FaceARef and FaceAIndex hold the first contact's A face. The group's face lists
            // start empty, and the first contact passed the positive-face filter in its own
            // orientation, so element zero exists. Sample hits are summed, and the minimum
            // distance is the smallest across contacts.
            requests.Add(new InterfaceHighlightImageRequest
            {
                PlanId = "physical_interface_highlight_" + SanitizeId(group.Id),
                InterfaceId = group.Id,
                ContactKind = contact.ContactKind,
                MateRole = contact.MateRole,
                ComponentA = refA,
                ComponentB = refB,
                FaceARef = group.FaceARefs[0],
                FaceBRef = group.FaceBRefs[0],
                FaceAIndex = group.FaceAIndices[0],
                FaceBIndex = group.FaceBIndices[0],
                FaceARefs = group.FaceARefs,
                FaceBRefs = group.FaceBRefs,
                FaceAIndices = group.FaceAIndices,
                FaceBIndices = group.FaceBIndices,
                RuntimeFaces = group.RuntimeFaces,
                SourceContactIds = group.Contacts.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Views = compactViews
                    ? new List<string> { "assembled_oblique" }
                    : (cylindrical
                        ? new List<string> { "assembled_oblique", "axis_end", "axis_side" }
                        : new List<string> { "assembled_oblique", "normal_view" }),
                PreferredDirectionMm = ChooseInterfaceHighlightDirection(contact, components),
                InterfaceAxisMm = axis,
                InterfaceNormalMm = normal,
                InterfaceCenterMm = AverageCenters(group.Contacts),
                InterfaceBBoxMm = union,
                AnalysisPriority = group.AnalysisPriority,
                ConfidenceTier = group.ConfidenceTier,
                EvidencePurpose = "physical_interface_function_analysis",
                TrimmedPatchVerified = group.Contacts.All(item => item.TrimmedPatchVerified),
                VerificationStatus = verificationStatuses.Count == 1 ? verificationStatuses[0] : "mixed_verified_interface",
                VerificationMethods = group.Contacts
                    .Select(item => item.VerificationMethod)
                    .Where(method => !string.IsNullOrWhiteSpace(method))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                VerificationSampleHits = group.Contacts.Sum(item => item.VerificationSampleHits),
                VerificationMinDistanceMm = group.Contacts.Min(item => item.VerificationMinDistanceMm),
                DisplayMode = "actual_assembly_position_with_native_selected_interface_faces",
                ActualAssemblyPosition = true,
                NotActualClearance = true,
                ShowComponents = new List<ComponentImageRef> { refA, refB },
                PreserveComponents = new List<ComponentImageRef>()
            });
        }
        return requests;
    }

    /// <summary>
    /// Merges contacts into physical interfaces. A contact is used only when both face indices are
    /// positive, it is confirmed, exactly one side is external or purchased, and it is a coaxial
    /// fit or part of a planar profile pair. Each contact joins the first group with the same base
    /// key whose contacts overlap it as one segment; otherwise it starts a new group. Groups are
    /// not merged afterward, so the result depends on contact order.
    /// </summary>
    private static List<PhysicalInterfaceGroup> BuildPhysicalInterfaceGroups(
        IReadOnlyList<AssemblyFaceContactEvidence> contacts,
        IReadOnlyList<string> externalInterfaceRoots)
    {
        // The profile pair set is computed from all input contacts, before the confirmation and
        // positive-face filters, so unconfirmed planar candidates still count toward a pair
        // qualifying.
        var planarProfilePairKeys = BuildPlanarProfilePairKeys(contacts);
        var groups = new List<PhysicalInterfaceGroup>();
        var requestSourceContacts = contacts
            .Where(contact => contact.FaceA > 0 && contact.FaceB > 0)
            .Where(contact => IsConfirmedInterfaceContact(contact));
        foreach (var contact in requestSourceContacts
            .Where(contact => IsExternalPurchasedInterfaceContact(contact, externalInterfaceRoots))
            .Where(contact => ShouldExportFitLikeInterface(contact, planarProfilePairKeys)))
        {
            var key = PhysicalInterfaceKey(contact);
            var group = groups.FirstOrDefault(candidate =>
                candidate.BaseKey.Equals(key, StringComparison.OrdinalIgnoreCase)
                && candidate.Contacts.Any(existing => SamePhysicalInterfaceSegment(existing, contact)));
            if (group is null)
            {
                // Groups are numbered in creation order with three digits, e.g.
                // "physical_interface_001_ShaftA__HousingB", using tokens of at most 24
                // characters.
                group = new PhysicalInterfaceGroup
                {
                    BaseKey = key,
                    Id = $"physical_interface_{groups.Count + 1:000}_{ShortInterfaceToken(contact.ComponentFileNameA, contact.ComponentA)}__{ShortInterfaceToken(contact.ComponentFileNameB, contact.ComponentB)}"
                };
                groups.Add(group);
            }
            // Orientation is judged against the group's first contact. A later contact whose A
            // side has the same identity as the group's A is added as is; otherwise its sides are
            // swapped, so FaceA lists stay on one component and FaceB lists on the other. The
            // first contact counts as same orientation.
            var first = group.Contacts.FirstOrDefault();
            var sameOrientation = first is null
                || SameComponentIdentity(first.ComponentA, first.ComponentPathA, contact.ComponentA, contact.ComponentPathA);
            // Runtime faces from both sides go into one shared list, in A-then-B order of the
            // group's orientation.
            group.Contacts.Add(contact);
            if (sameOrientation)
            {
                AddFace(group.FaceARefs, group.FaceAIndices, contact.ComponentA, contact.FaceA);
                AddFace(group.FaceBRefs, group.FaceBIndices, contact.ComponentB, contact.FaceB);
                AddRuntimeFace(group.RuntimeFaces, contact.RuntimeFaceA);
                AddRuntimeFace(group.RuntimeFaces, contact.RuntimeFaceB);
            }
            else
            {
                AddFace(group.FaceARefs, group.FaceAIndices, contact.ComponentB, contact.FaceB);
                AddFace(group.FaceBRefs, group.FaceBIndices, contact.ComponentA, contact.FaceA);
                AddRuntimeFace(group.RuntimeFaces, contact.RuntimeFaceB);
                AddRuntimeFace(group.RuntimeFaces, contact.RuntimeFaceA);
            }
        }

        // Priority example: a cylindrical group whose text mentions bearing, with best confidence
        // 0.9 and four contacts, scores 100 + 30 + 18 + 4 = 152 and is an anchor. A planar group
        // with no keyword, confidence 0.5 and two contacts scores 0 + 10 + 10 + 2 = 22 and is
        // medium. The contact count adds at most 10.
        foreach (var group in groups)
        {
            var joinedText = string.Join(" ", group.Contacts.Select(contact =>
                $"{contact.ContactKind} {contact.MateRole} {contact.ComponentCategoryA} {contact.ComponentCategoryB} {contact.ComponentDisplayNameA} {contact.ComponentDisplayNameB}"));
            // Keywords are matched as case-insensitive substrings of the joined kind, role,
            // category and display-name text of all contacts, so one contact's wording marks the
            // whole group.
            var highValue = ContainsAny(joinedText, "bearing", "轴承", "bolt", "screw", "nut", "pin", "key", "螺", "销", "键");
            var maxConfidence = group.Contacts.Max(contact => contact.Confidence);
            group.AnalysisPriority = (highValue ? 100 : 0)
                + (group.Contacts.Any(contact => contact.ContactKind.Contains("cylindrical", StringComparison.OrdinalIgnoreCase)) ? 30 : 10)
                + maxConfidence * 20
                + Math.Min(10, group.Contacts.Count);
            // An anchor needs a keyword and confidence of at least 0.75. Otherwise 0.75 or more is
            // high, 0.45 or more is medium, and anything lower is low.
            group.ConfidenceTier = highValue && maxConfidence >= 0.75
                ? "anchor"
                : maxConfidence >= 0.75 ? "high" : maxConfidence >= 0.45 ? "medium" : "low";
        }
        return groups;
    }

    /// <summary>
    /// With external roots configured, a contact qualifies only when exactly one side lies in or
    /// under a root. Without roots, exactly one side must look purchased and the other side must be
    /// a top-level instance. Contacts between two purchased parts, two designed parts, or a
    /// purchased part and a nested designed part are therefore dropped.
    /// </summary>
    private static bool IsExternalPurchasedInterfaceContact(
        AssemblyFaceContactEvidence contact,
        IReadOnlyList<string> externalInterfaceRoots)
    {
        if (externalInterfaceRoots.Count > 0)
        {
            var aIsExternal = IsExternalInterfaceRootMember(contact.ComponentA, contact.ComponentPathA, externalInterfaceRoots);
            var bIsExternal = IsExternalInterfaceRootMember(contact.ComponentB, contact.ComponentPathB, externalInterfaceRoots);
            return aIsExternal != bIsExternal;
        }

        var purchasedA = IsPurchasedInterfaceComponent(contact.ComponentCategoryA, contact.ComponentA, contact.ComponentPathA);
        var purchasedB = IsPurchasedInterfaceComponent(contact.ComponentCategoryB, contact.ComponentB, contact.ComponentPathB);
        if (purchasedA == purchasedB)
        {
            return false;
        }

        var otherName = purchasedA ? contact.ComponentB : contact.ComponentA;
        var otherCategory = purchasedA ? contact.ComponentCategoryB : contact.ComponentCategoryA;
        var otherPath = purchasedA ? contact.ComponentPathB : contact.ComponentPathA;
        return !IsPurchasedInterfaceComponent(otherCategory, otherName, otherPath)
            && IsTopLevelAssemblyComponent(otherName);
    }

    /// <summary>
    /// Unlike the descendant test, this counts the root itself as a member: an exact match, or a
    /// "-" or "/" prefix on the instance forms, returns true.
    /// </summary>
    private static bool IsExternalInterfaceRootMember(
        string instanceName,
        string path,
        IReadOnlyList<string> roots)
    {
        var instance = NormalizeRootMatchText(instanceName);
        var instanceRoot = NormalizeRootMatchText(StripInstanceSuffix(instanceName));
        var partRoot = NormalizeRootMatchText(Path.GetFileNameWithoutExtension(path));
        foreach (var root in roots.Select(NormalizeRootMatchText).Where(root => root.Length > 0))
        {
            if (instance.Equals(root, StringComparison.OrdinalIgnoreCase)
                || instanceRoot.Equals(root, StringComparison.OrdinalIgnoreCase)
                || partRoot.Equals(root, StringComparison.OrdinalIgnoreCase)
                || instance.StartsWith(root + "-", StringComparison.OrdinalIgnoreCase)
                || instance.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)
                || instanceRoot.StartsWith(root + "-", StringComparison.OrdinalIgnoreCase)
                || instanceRoot.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes each "-digits" run that ends a path segment, e.g. "Gearbox-1/Shaft-12" becomes
    /// "Gearbox/Shaft"; null becomes empty. Digits followed by other characters, as in "M6-2x",
    /// stay.
    /// </summary>
    private static string StripInstanceSuffix(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value ?? "", @"-\d+(?=/|$)", "");
    }

    /// <summary>
    /// Trims outer whitespace and turns backslashes into forward slashes, so both separators meet
    /// the "/" prefix checks; null becomes empty.
    /// </summary>
    private static string NormalizeRootMatchText(string value)
    {
        return (value ?? "").Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Five categories count as purchased outright. Otherwise the lowercased category, instance
    /// name and path are searched. Connector or housing words such as bracket or flange veto first,
    /// and then any purchased token counts. Example: a path containing both "motor" and "bracket"
    /// is treated as designed, not purchased.
    /// </summary>
    private static bool IsPurchasedInterfaceComponent(string category, string instanceName, string path)
    {
        if (category.Equals("bearing", StringComparison.OrdinalIgnoreCase)
            || category.Equals("purchased_motor", StringComparison.OrdinalIgnoreCase)
            || category.Equals("purchased_reducer", StringComparison.OrdinalIgnoreCase)
            || category.Equals("purchased_motor_reducer_assembly", StringComparison.OrdinalIgnoreCase)
            || category.Equals("user_purchased_component", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var text = $"{category} {instanceName} {path}".ToLowerInvariant();
        if (LooksLikeDesignedConnectorOrHousing(text))
        {
            return false;
        }
        return ContainsAny(text,
            "gb", "t70", "t276", "bearing", "bolt", "screw", "csg", "shg", "mhc", "ec60",
            "purchased_motor", "purchased_reducer", "gearbox", "motor", "servo", "reducer", "gear motor",
            "轴承", "螺钉", "螺栓", "电机", "马达", "伺服", "减速器", "减速机");
    }

    private static bool LooksLikeDesignedConnectorOrHousing(string text)
    {
        return ContainsAny(text,
            "连接件", "法兰", "外壳", "壳体", "支架", "座",
            "connector", "adapter", "bracket", "flange", "housing", "mount");
    }

    /// <summary>
    /// TrimmedPatchVerified must be set, and the status must be one of three exact strings compared
    /// ignoring case.
    /// </summary>
    private static bool IsConfirmedInterfaceContact(AssemblyFaceContactEvidence contact)
    {
        return contact.TrimmedPatchVerified
            && (contact.VerificationStatus.Equals("trimmed_interface_confirmed", StringComparison.OrdinalIgnoreCase)
                || contact.VerificationStatus.Equals("trimmed_cylindrical_domain_confirmed", StringComparison.OrdinalIgnoreCase)
                || contact.VerificationStatus.Equals("analytic_cylindrical_domain_confirmed", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the file stem when present, else the component name, else "component". The result is
    /// sanitized and cut to its first 24 characters.
    /// </summary>
    private static string ShortInterfaceToken(string fileName, string componentName)
    {
        var raw = SanitizeId(FirstNonEmpty(Path.GetFileNameWithoutExtension(fileName), componentName, "component"));
        return raw.Length <= 24 ? raw : raw.Substring(0, 24);
    }

    /// <summary>
    /// Decides whether two contacts with the same base key form one segment. Non-cylindrical
    /// contacts, a missing axis or missing boxes all count as the same segment. Cylindrical
    /// contacts are projected on the first contact's axis and must overlap within 3 percent of the
    /// mean positive radius, at least 0.5. Example: radius 20 gives a tolerance of 0.6, so [0, 10]
    /// and [10.5, 20] join, while [0, 10] and [11, 20] stay apart.
    /// </summary>
    private static bool SamePhysicalInterfaceSegment(
        AssemblyFaceContactEvidence a,
        AssemblyFaceContactEvidence b)
    {
        if (!a.ContactKind.Contains("cylindrical", StringComparison.OrdinalIgnoreCase)
            || !b.ContactKind.Contains("cylindrical", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Only the first contact's axis is used, falling back to its B axis when the A axis is
        // missing.
        var axis = a.AxisA.Length >= 3 ? Vec.Normalize(a.AxisA) : Vec.Normalize(a.AxisB);
        if (axis.Length < 3)
        {
            return true;
        }
        var intervalA = ContactAxialInterval(a, axis);
        var intervalB = ContactAxialInterval(b, axis);
        if (intervalA is null || intervalB is null)
        {
            return true;
        }
        // With no positive radius the mean defaults to 1, so the tolerance becomes its floor of
        // 0.5.
        var radius = new[] { a.RadiusAmm, a.RadiusBmm, b.RadiusAmm, b.RadiusBmm }
            .Where(value => value > 0)
            .DefaultIfEmpty(1)
            .Average();
        var tolerance = Math.Max(0.5, radius * 0.03);
        return intervalA.Value.Min <= intervalB.Value.Max + tolerance && intervalB.Value.Min <= intervalA.Value.Max + tolerance;
    }

    /// <summary>
    /// Returns the extent, along the axis, of the eight corners of each side box that has at least
    /// six values; null when neither box has them.
    /// </summary>
    private static (double Min, double Max)? ContactAxialInterval(AssemblyFaceContactEvidence contact, double[] axis)
    {
        var boxes = new[] { contact.BBoxA, contact.BBoxB }.Where(box => box.Length >= 6).ToList();
        if (boxes.Count == 0)
        {
            return null;
        }
        var values = boxes
            .SelectMany(BoxCorners)
            .Select(point => Vec.Dot(point, axis))
            .ToList();
        return (values.Min(), values.Max());
    }

    /// <summary>
    /// The base key joins the unordered component pair, preferring paths over names, with the
    /// contact kind, so all planar contacts of a pair share one key. Cylindrical keys add the
    /// sign-canonical axis in steps of 0.02, the axis line's position in steps of 1 percent of the
    /// radius (at least 0.1), and the radius to two decimals. Coaxial contacts of equal radius on
    /// one shaft therefore share a key.
    /// </summary>
    private static string PhysicalInterfaceKey(AssemblyFaceContactEvidence contact)
    {
        var pair = ComponentPairKey(FirstNonEmpty(contact.ComponentPathA, contact.ComponentA), FirstNonEmpty(contact.ComponentPathB, contact.ComponentB));
        if (!contact.ContactKind.Contains("cylindrical", StringComparison.OrdinalIgnoreCase))
        {
            return pair + "|planar_profile";
        }

        var axis = contact.AxisA.Length >= 3 ? Vec.Normalize(contact.AxisA) : Vec.Normalize(contact.AxisB);
        axis = CanonicalDirection(axis);
        // The radius is the mean of both sides' positive radii, or 0 when neither is positive,
        // which leaves the position step at its floor of 0.1.
        var radius = new[] { contact.RadiusAmm, contact.RadiusBmm }.Where(value => value > 0).DefaultIfEmpty(0).Average();
        var center = AverageVectors(contact.CenterA, contact.CenterB);
        // Removing the center's component along a unit axis leaves the point of the axis line
        // nearest the origin, so centers at different places on one line give the same value.
        var axisPoint = axis.Length >= 3 && center.Length >= 3 ? Vec.Sub(center, Vec.Mul(axis, Vec.Dot(center, axis))) : Array.Empty<double>();
        return string.Join("|", new[]
        {
            pair,
            "cylindrical",
            VectorKey(axis, 0.02),
            VectorKey(axisPoint, Math.Max(0.1, radius * 0.01)),
            $"r{Math.Round(radius, 2):0.00}"
        });
    }

    /// <summary>
    /// Refs and indices are parallel lists: a face is added to both or to neither. Indices of zero
    /// or below are skipped, and a repeated ref such as "Shaft-1:face#12", compared ignoring case,
    /// is not added again.
    /// </summary>
    private static void AddFace(List<string> refs, List<int> indices, string component, int faceIndex)
    {
        if (faceIndex <= 0)
        {
            return;
        }
        var faceRef = $"{component}:face#{faceIndex}";
        if (refs.Contains(faceRef, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        refs.Add(faceRef);
        indices.Add(faceIndex);
    }

    /// <summary>
    /// Runtime faces are deduplicated by object reference, not by geometry; null is skipped.
    /// </summary>
    private static void AddRuntimeFace(List<SolidWorks.Interop.sldworks.Face2> faces, SolidWorks.Interop.sldworks.Face2? face)
    {
        if (face is not null && !faces.Any(existing => ReferenceEquals(existing, face)))
        {
            faces.Add(face);
        }
    }

    /// <summary>
    /// Compares paths when both are present, otherwise instance names, in both cases ignoring case.
    /// </summary>
    private static bool SameComponentIdentity(string nameA, string pathA, string nameB, string pathB)
    {
        return string.IsNullOrWhiteSpace(pathA) || string.IsNullOrWhiteSpace(pathB)
            ? nameA.Equals(nameB, StringComparison.OrdinalIgnoreCase)
            : pathA.Equals(pathB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first contact that has an axis, preferring its A axis over its B axis, then
    /// normalizes and sign-canonicalizes it. Returns empty when no contact has three components.
    /// </summary>
    private static double[] RepresentativeAxis(IReadOnlyList<AssemblyFaceContactEvidence> contacts)
    {
        var axis = contacts.Select(contact => contact.AxisA.Length >= 3 ? contact.AxisA : contact.AxisB).FirstOrDefault(axis => axis.Length >= 3);
        return axis is not null && axis.Length >= 3 ? CanonicalDirection(Vec.Normalize(axis)) : Array.Empty<double>();
    }

    /// <summary>
    /// The same selection as the axis, applied to face normals.
    /// </summary>
    private static double[] RepresentativeNormal(IReadOnlyList<AssemblyFaceContactEvidence> contacts)
    {
        var normal = contacts.Select(contact => contact.NormalA.Length >= 3 ? contact.NormalA : contact.NormalB).FirstOrDefault(normal => normal.Length >= 3);
        return normal is not null && normal.Length >= 3 ? CanonicalDirection(Vec.Normalize(normal)) : Array.Empty<double>();
    }

    /// <summary>
    /// Averages the midpoints of contacts that have at least one center, so contacts without
    /// centers do not pull the result toward the origin.
    /// </summary>
    private static double[] AverageCenters(IReadOnlyList<AssemblyFaceContactEvidence> contacts)
    {
        var centers = contacts.Select(contact => AverageVectors(contact.CenterA, contact.CenterB)).Where(center => center.Length >= 3).ToList();
        return centers.Count == 0
            ? Array.Empty<double>()
            : new[]
            {
                centers.Average(center => center[0]),
                centers.Average(center => center[1]),
                centers.Average(center => center[2])
            };
    }

    /// <summary>
    /// Flips a direction so that its first component with magnitude above 0.000001 is positive,
    /// making v and -v equal; (0, -1, 0) becomes (0, 1, 0). An all-near-zero vector is returned
    /// unchanged, and inputs shorter than three give an empty array.
    /// </summary>
    private static double[] CanonicalDirection(double[] direction)
    {
        if (direction.Length < 3)
        {
            return Array.Empty<double>();
        }
        var first = direction.FirstOrDefault(value => Math.Abs(value) > 0.000001);
        return first < 0 ? Vec.Mul(direction, -1) : direction;
    }

    /// <summary>
    /// Quantizes the first three components to integers by dividing by the tolerance and rounding,
    /// formatted with the invariant culture; (0, 0, 1) at 0.02 gives "0,0,50". Short vectors give
    /// "none", and the tolerance floor of 0.000001 keeps the division finite.
    /// </summary>
    private static string VectorKey(double[] vector, double tolerance)
    {
        if (vector.Length < 3)
        {
            return "none";
        }
        tolerance = Math.Max(tolerance, 0.000001);
        return string.Join(",", vector.Take(3).Select(value => Math.Round(value / tolerance).ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// A planar pair qualifies as a profile when it has at least two planar candidates and either
    /// three or more of them or normals in at least two families. Only the A normal is read. A
    /// normal joins a family when its absolute dot product with the family's first normal is at
    /// least 0.92, so opposite normals share a family. Normals along z and x form two families and
    /// qualify; two parallel faces do not. Pairs are keyed by instance names, not paths.
    /// </summary>
    private static HashSet<string> BuildPlanarProfilePairKeys(IReadOnlyList<AssemblyFaceContactEvidence> contacts)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in contacts
            .Where(contact => contact.ContactKind.Equals("planar_face_contact_candidate", StringComparison.OrdinalIgnoreCase))
            .GroupBy(contact => ComponentPairKey(contact.ComponentA, contact.ComponentB), StringComparer.OrdinalIgnoreCase))
        {
            var items = group.ToList();
            if (items.Count < 2)
            {
                continue;
            }

            var families = new List<double[]>();
            foreach (var item in items)
            {
                var normal = item.NormalA.Length >= 3 ? Vec.Normalize(item.NormalA) : Array.Empty<double>();
                if (normal.Length < 3)
                {
                    continue;
                }
                var sameFamily = families.Any(family => Math.Abs(Vec.Dot(family, normal)) >= 0.92);
                if (!sameFamily)
                {
                    families.Add(normal);
                }
            }

            if (families.Count >= 2 || items.Count >= 3)
            {
                result.Add(group.Key);
            }
        }
        return result;
    }

    /// <summary>
    /// A coaxial fit candidate passes on its own, and a planar candidate passes only if its name
    /// pair is in the profile set. Any other kind is rejected. Kind names are matched exactly,
    /// ignoring case.
    /// </summary>
    private static bool ShouldExportFitLikeInterface(
        AssemblyFaceContactEvidence contact,
        IReadOnlySet<string> planarProfilePairKeys)
    {
        if (contact.ContactKind.Equals("cylindrical_coaxial_fit_candidate", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!contact.ContactKind.Equals("planar_face_contact_candidate", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return planarProfilePairKeys.Contains(ComponentPairKey(contact.ComponentA, contact.ComponentB));
    }

    private static ComponentImageRef BuildComponentImageRef(
        ComponentContextMember component,
        IReadOnlyDictionary<string, AssemblyComponentSummary> componentsById)
    {
        return new ComponentImageRef
        {
            ComponentId = component.ComponentId,
            InstanceName = component.InstanceName,
            DisplayName = component.DisplayName,
            ComponentPath = component.ComponentPath,
            BBoxMm = componentsById.TryGetValue(component.ComponentId, out var summary) ? summary.BBoxMm : Array.Empty<double>()
        };
    }

    /// <summary>
    /// Summary fields are used when a summary exists. Without one, the id is sanitized from the
    /// first nonblank of instance name, display name, file stem or "component", e.g. "Bolt M6-2"
    /// becomes "Bolt_M6_2".
    /// </summary>
    private static ComponentImageRef BuildComponentImageRef(
        AssemblyComponentSummary? component,
        string instanceName,
        string displayName,
        string componentPath)
    {
        return new ComponentImageRef
        {
            ComponentId = component?.Id ?? SanitizeId(FirstNonEmpty(instanceName, displayName, Path.GetFileNameWithoutExtension(componentPath), "component")),
            InstanceName = component?.InstanceName ?? instanceName,
            DisplayName = component?.DisplayName ?? displayName,
            ComponentPath = component?.Path ?? componentPath,
            BBoxMm = component?.BBoxMm ?? Array.Empty<double>()
        };
    }

    /// <summary>
    /// The first pass matches the instance name and accepts the path if either side is blank or the
    /// two agree. The second pass matches on path alone. A blank name and a blank path return null.
    /// </summary>
    private static AssemblyComponentSummary? FindComponentSummary(
        IReadOnlyList<AssemblyComponentSummary> components,
        string instanceName,
        string componentPath)
    {
        return components.FirstOrDefault(component =>
            !string.IsNullOrWhiteSpace(instanceName)
            && component.InstanceName.Equals(instanceName, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(componentPath) || string.IsNullOrWhiteSpace(component.Path) || component.Path.Equals(componentPath, StringComparison.OrdinalIgnoreCase)))
            ?? components.FirstOrDefault(component =>
                !string.IsNullOrWhiteSpace(componentPath)
                && !string.IsNullOrWhiteSpace(component.Path)
                && component.Path.Equals(componentPath, StringComparison.OrdinalIgnoreCase));
    }

    private static double ContactPriority(AssemblyFaceContactEvidence contact)
    {
        var text = $"{contact.ContactKind} {contact.MateRole} {contact.FaceRoleA} {contact.FaceRoleB}".ToLowerInvariant();
        if (text.Contains("cylindrical") || text.Contains("bearing") || text.Contains("hinge") || text.Contains("fit"))
        {
            return 3;
        }
        if (text.Contains("planar") || text.Contains("profile") || text.Contains("slot") || text.Contains("key"))
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Orders the two names ignoring case before joining them with "||", so (A, B) and (B, A) give
    /// the same key.
    /// </summary>
    private static string ComponentPairKey(string a, string b)
    {
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase) <= 0 ? a + "||" + b : b + "||" + a;
    }

    /// <summary>
    /// Picks one of eight cube diagonals for viewing an interface. It favors looking from outside
    /// the assembly, along the direction from the assembly box center to the contact midpoint when
    /// the two are more than 1 mm apart. It also favors seeing both component boxes apart, using
    /// summary boxes over the contact's own boxes. OrderByDescending is stable, so ties go to the
    /// earliest diagonal.
    /// </summary>
    private static double[] ChooseInterfaceHighlightDirection(
        AssemblyFaceContactEvidence contact,
        IReadOnlyList<AssemblyComponentSummary> components)
    {
        var center = AverageVectors(contact.CenterA, contact.CenterB);
        var assemblyBox = UnionBoxes(components.Select(component => component.BBoxMm));
        var outward = Array.Empty<double>();
        if (center.Length >= 3 && assemblyBox.Length >= 6)
        {
            var raw = Vec.Sub(center, BoxCenter(assemblyBox));
            if (Vec.Norm(raw) > 1)
            {
                outward = Vec.Normalize(raw);
            }
        }

        // Axis and normal each prefer side A and fall back to side B; a missing pair leaves the
        // matching bonus out of the score.
        var axis = contact.AxisA.Length >= 3 ? Vec.Normalize(contact.AxisA) : contact.AxisB.Length >= 3 ? Vec.Normalize(contact.AxisB) : Array.Empty<double>();
        var normal = contact.NormalA.Length >= 3 ? contact.NormalA : contact.NormalB;
        normal = normal.Length >= 3 ? Vec.Normalize(normal) : Array.Empty<double>();
        var isCylindrical = contact.ContactKind.Contains("cylindrical", StringComparison.OrdinalIgnoreCase);
        var componentA = FindComponentSummary(components, contact.ComponentA, contact.ComponentPathA);
        var componentB = FindComponentSummary(components, contact.ComponentB, contact.ComponentPathB);
        var boxA = componentA?.BBoxMm is not null && componentA.BBoxMm.Length >= 6 ? componentA.BBoxMm : contact.BBoxA;
        var boxB = componentB?.BBoxMm is not null && componentB.BBoxMm.Length >= 6 ? componentB.BBoxMm : contact.BBoxB;

        return InterfaceObliqueCandidateDirections()
            .OrderByDescending(direction => ScoreInterfaceViewDirection(direction, boxA, boxB, outward, axis, normal, isCylindrical))
            .First();
    }

    /// <summary>
    /// The score is the projected visibility times one plus an orientation bonus. The bonus is up
    /// to 0.8 for facing outward, plus up to 0.7 either for looking across a cylinder's axis or for
    /// looking along a planar normal. Example: with the axis along z and direction (1, 1, 1)/√3,
    /// |dot| ≈ 0.577, giving a cylinder bonus of 0.7 × 0.423 ≈ 0.30.
    /// </summary>
    private static double ScoreInterfaceViewDirection(
        double[] direction,
        double[] boxA,
        double[] boxB,
        double[] outward,
        double[] axis,
        double[] normal,
        bool isCylindrical)
    {
        var projected = ScorePairProjectedVisibility(boxA, boxB, direction);
        var orientationScore = 0.0;
        if (outward.Length >= 3)
        {
            orientationScore += 0.8 * Math.Max(0, Vec.Dot(direction, outward));
        }
        if (isCylindrical && axis.Length >= 3)
        {
            orientationScore += 0.7 * (1.0 - Math.Abs(Vec.Dot(direction, axis)));
        }
        if (!isCylindrical && normal.Length >= 3)
        {
            orientationScore += 0.7 * Math.Abs(Vec.Dot(direction, normal));
        }
        return projected * (1.0 + orientationScore);
    }

    /// <summary>
    /// Rewards a large combined footprint with little overlap and similar sizes, and returns a
    /// neutral 1 when a box is missing. Example: areas 100 and 50 overlapping by 25 give union 125,
    /// overlap ratio 0.5, size ratio 0.5 and a score of 125 × 0.575 × 0.875 ≈ 62.9. Union and
    /// smaller area are floored at 1, so tiny boxes do not divide by zero.
    /// </summary>
    private static double ScorePairProjectedVisibility(double[] boxA, double[] boxB, double[] direction)
    {
        if (boxA.Length < 6 || boxB.Length < 6)
        {
            return 1.0;
        }
        var a = ProjectBoxForInterface(boxA, direction);
        var b = ProjectBoxForInterface(boxB, direction);
        var areaA = a.Area;
        var areaB = b.Area;
        var overlap = OverlapArea(a, b);
        var union = Math.Max(1.0, areaA + areaB - overlap);
        var smaller = Math.Max(1.0, Math.Min(areaA, areaB));
        var larger = Math.Max(smaller, Math.Max(areaA, areaB));
        var overlapRatio = Math.Min(1.0, overlap / smaller);
        var areaRatio = smaller / larger;
        return union * (1.0 - overlapRatio * 0.85) * (0.75 + areaRatio * 0.25);
    }

    /// <summary>
    /// Builds a view-plane frame for the direction. The up reference is y unless the direction's
    /// absolute dot with y exceeds 0.92, in which case z is used, so the cross product stays well
    /// away from zero. The eight box corners are projected on the two in-plane axes, and their
    /// extents form the screen rectangle.
    /// </summary>
    private static InterfaceProjectionRect ProjectBoxForInterface(double[] box, double[] direction)
    {
        var w = Vec.Normalize(direction);
        var reference = Math.Abs(Vec.Dot(w, new[] { 0.0, 1.0, 0.0 })) > 0.92 ? new[] { 0.0, 0.0, 1.0 } : new[] { 0.0, 1.0, 0.0 };
        var u = Vec.Normalize(Vec.Cross(reference, w));
        var v = Vec.Normalize(Vec.Cross(w, u));
        var corners = BoxCorners(box);
        var uRange = ProjectionRange(corners, u);
        var vRange = ProjectionRange(corners, v);
        return new InterfaceProjectionRect(uRange.Min, uRange.Max, vRange.Min, vRange.Max);
    }

    /// <summary>
    /// Each side's overlap extent is clamped at zero, so disjoint rectangles give 0.
    /// </summary>
    private static double OverlapArea(InterfaceProjectionRect a, InterfaceProjectionRect b)
    {
        var du = Math.Max(0, Math.Min(a.UMax, b.UMax) - Math.Max(a.UMin, b.UMin));
        var dv = Math.Max(0, Math.Min(a.VMax, b.VMax) - Math.Max(a.VMin, b.VMin));
        return du * dv;
    }

    /// <summary>
    /// The box layout is min x, min y, min z, max x, max y, max z, and the list holds all eight
    /// corner combinations. Callers here pass only boxes with at least six values.
    /// </summary>
    private static List<double[]> BoxCorners(double[] box)
    {
        return
        [
            new[] { box[0], box[1], box[2] },
            new[] { box[0], box[1], box[5] },
            new[] { box[0], box[4], box[2] },
            new[] { box[0], box[4], box[5] },
            new[] { box[3], box[1], box[2] },
            new[] { box[3], box[1], box[5] },
            new[] { box[3], box[4], box[2] },
            new[] { box[3], box[4], box[5] }
        ];
    }

    private static (double Min, double Max) ProjectionRange(IReadOnlyList<double[]> points, double[] axis)
    {
        var values = points.Select(point => Vec.Dot(point, axis)).ToList();
        return (values.Min(), values.Max());
    }

    /// <summary>
    /// The eight cube diagonals, normalized; their order decides ties in direction scoring.
    /// </summary>
    private static List<double[]> InterfaceObliqueCandidateDirections()
    {
        return
        [
            Vec.Normalize(new[] { 1.0, 1.0, 1.0 }),
            Vec.Normalize(new[] { 1.0, 1.0, -1.0 }),
            Vec.Normalize(new[] { 1.0, -1.0, 1.0 }),
            Vec.Normalize(new[] { 1.0, -1.0, -1.0 }),
            Vec.Normalize(new[] { -1.0, 1.0, 1.0 }),
            Vec.Normalize(new[] { -1.0, 1.0, -1.0 }),
            Vec.Normalize(new[] { -1.0, -1.0, 1.0 }),
            Vec.Normalize(new[] { -1.0, -1.0, -1.0 })
        ];
    }

    /// <summary>
    /// Returns the midpoint of two points, or the first three values of whichever one has three, or
    /// empty when neither does.
    /// </summary>
    private static double[] AverageVectors(double[] a, double[] b)
    {
        if (a.Length < 3 && b.Length < 3) return Array.Empty<double>();
        if (a.Length < 3) return b.Take(3).ToArray();
        if (b.Length < 3) return a.Take(3).ToArray();
        return new[] { (a[0] + b[0]) / 2.0, (a[1] + b[1]) / 2.0, (a[2] + b[2]) / 2.0 };
    }

    private static bool ContainsAny(string value, params string[] tokens)
    {
        return tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each axis takes the sign of the component center's offset from the assembly box center, with
    /// small offsets resolved separately. The three ±1 values are normalized to a cube diagonal.
    /// Without a component box or any assembly box, it returns the unnormalized (1, 1, 1). Example:
    /// an offset of (30, -0.4, -50) gives +1 in x, -1 in z and a resolved y.
    /// </summary>
    private static double[] ChooseComponentHighlightDirection(
        AssemblyComponentSummary component,
        IReadOnlyList<AssemblyComponentSummary> allComponents)
    {
        if (component.BBoxMm.Length < 6)
        {
            return new[] { 1.0, 1.0, 1.0 };
        }

        var assemblyBox = UnionBoxes(allComponents.Select(item => item.BBoxMm));
        if (assemblyBox.Length < 6)
        {
            return new[] { 1.0, 1.0, 1.0 };
        }

        var componentCenter = BoxCenter(component.BBoxMm);
        var assemblyCenter = BoxCenter(assemblyBox);
        var raw = componentCenter.Zip(assemblyCenter, (a, b) => a - b).ToArray();
        return Vec.Normalize(new[]
        {
            ResolveComponentDirectionSign(raw[0], 0, component, assemblyBox),
            ResolveComponentDirectionSign(raw[1], 1, component, assemblyBox),
            ResolveComponentDirectionSign(raw[2], 2, component, assemblyBox)
        });
    }

    /// <summary>
    /// Returns the smallest box containing all boxes that have at least six values, or empty when
    /// there are none.
    /// </summary>
    private static double[] UnionBoxes(IEnumerable<double[]> boxes)
    {
        var valid = boxes.Where(box => box.Length >= 6).ToList();
        if (valid.Count == 0)
        {
            return Array.Empty<double>();
        }
        return new[]
        {
            valid.Min(box => box[0]),
            valid.Min(box => box[1]),
            valid.Min(box => box[2]),
            valid.Max(box => box[3]),
            valid.Max(box => box[4]),
            valid.Max(box => box[5])
        };
    }

    /// <summary>
    /// Returns the midpoint of a box, or empty when the box has fewer than six values.
    /// </summary>
    private static double[] BoxCenter(double[] box) => box.Length >= 6
        ? new[] { (box[0] + box[3]) / 2.0, (box[1] + box[4]) / 2.0, (box[2] + box[5]) / 2.0 }
        : Array.Empty<double>();

    /// <summary>
    /// Replaces each character that is not a Unicode letter or digit with '_' and trims underscores
    /// from both ends; "Motor-1/Shaft" becomes "Motor_1_Shaft", and non-Latin letters are kept.
    /// </summary>
    private static string SanitizeId(string value)
    {
        var chars = value.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray();
        return new string(chars).Trim('_');
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, else empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Offsets beyond 1 mm keep their sign. For a near-centered component, spanning at least 45
    /// percent of the assembly on that axis gives +1; otherwise y gets +1 while x and z get -1.
    /// Example: an assembly 200 wide in x with a component 50 wide gives -1, since 50 &lt; 90; a
    /// component 100 wide gives +1.
    /// </summary>
    private static double ResolveComponentDirectionSign(
        double value,
        int index,
        AssemblyComponentSummary component,
        double[] assemblyBox)
    {
        if (Math.Abs(value) > 1.0)
        {
            return Math.Sign(value);
        }

        var componentSpan = Math.Abs(component.BBoxMm[index + 3] - component.BBoxMm[index]);
        var assemblySpan = Math.Abs(assemblyBox[index + 3] - assemblyBox[index]);
        var dominantSpan = componentSpan >= assemblySpan * 0.45;
        if (dominantSpan)
        {
            return 1.0;
        }

        return index == 1 ? 1.0 : -1.0;
    }
}
