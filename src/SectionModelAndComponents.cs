/*
 * Turns SolidWorks section and component data into canonical geometry that later steps can
 * measure. BuildSectionModel keeps only section entities of kind "edge", projects their 3D
 * endpoints onto the section plane's U/V axes, and records one CanonicalSectionEdge for each.
 * BuildProfileLoops chains sketch edges that share vertices into closed loops.
 * BuildMeasuredDimensions reads edges and relations and emits candidate dimensions.
 * EnumerateAssemblyComponents classifies each assembly component and gathers its bodies, faces and
 * box, and the face-visibility pair index and transform cache are shared across the whole loop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal partial class Program
{
    /// <summary>
    /// Greedy walk: each unvisited edge seeds a chain that moves from its end vertex to the first
    /// unvisited edge at the current vertex. It stops when no such edge exists or when it comes
    /// back to the seed's start vertex. Edges in open chains stay visited, so they never seed or
    /// join a later loop. Example: e1 A-B, e2 B-C, e3 C-A gives A→B via e1, then C via e2, then A
    /// via e3, which closes loop_1 as [e1,e2,e3].
    /// </summary>
    internal static List<SketchLoop> BuildProfileLoops(Canonical2DSketchGraph sketch)
    {
        // ToDictionary throws if two edges have ids that differ only by case or are identical.
        var edgeById = sketch.Edges.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
        // Each vertex lists its edges in sketch order, so at a branching vertex the earliest
        // unvisited edge decides which loop forms.
        var adjacency = new Dictionary<string, List<SketchDrawableEdge>>(StringComparer.OrdinalIgnoreCase);
        foreach (var edge in sketch.Edges)
        {
            AddAdjacency(adjacency, edge.StartVertex, edge);
            AddAdjacency(adjacency, edge.EndVertex, edge);
        }

        var loops = new List<SketchLoop>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var edge in sketch.Edges)
        {
            if (visited.Contains(edge.Id)) continue;
            var chain = new List<string>();
            string start = edge.StartVertex;
            string current = edge.EndVertex;
            chain.Add(edge.Id);
            visited.Add(edge.Id);

            // Caps the walk at the edge count plus two steps, whatever the adjacency holds.
            for (int guard = 0; guard < sketch.Edges.Count + 2; guard += 1)
            {
                SketchDrawableEdge? next = adjacency.TryGetValue(current, out var neighbors)
                    ? neighbors.FirstOrDefault(e => !visited.Contains(e.Id))
                    : null;
                if (next is null) break;
                visited.Add(next.Id);
                chain.Add(next.Id);
                // Edges are treated as undirected: the walk continues from whichever endpoint is
                // not the current vertex.
                current = next.StartVertex == current ? next.EndVertex : next.StartVertex;
                if (current == start) break;
            }

            bool sameVertex = current == start;
            // Open chains are dropped, and so are closed chains of one or two edges, such as a
            // pair of edges joining the same two vertices.
            if (!sameVertex || chain.Count < 3) continue;
            // For each chain edge, takes its source edge ids followed by its own id, then removes
            // case-insensitive duplicates and keeps the first occurrence order.
            var sourceRefs = chain
                .SelectMany(id => edgeById.TryGetValue(id, out var member) ? member.SourceEdgeIds.Append(id) : new[] { id })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            loops.Add(new SketchLoop
            {
                Id = $"loop_{loops.Count + 1}",
                EdgeRefs = chain,
                SourceEdgeRefs = sourceRefs,
                Closed = true,
                Role = "profile_loop",
            });
        }
        return loops;
    }

    /// <summary>
    /// Runs five passes in a fixed order, and one edge can yield several entries (a length plus
    /// outer, push or sleeve entries). Contact entries come from the relations argument, while the
    /// sleeve pass checks sketch.Relations.
    /// </summary>
    internal static List<SketchDimension> BuildMeasuredDimensions(Canonical2DSketchGraph sketch, List<Canonical2DRelation> relations)
    {
        var dimensions = new List<SketchDimension>();
        foreach (var edge in sketch.Edges)
        {
            dimensions.Add(new SketchDimension
            {
                Id = $"dim_length_{edge.Id}",
                Kind = "edge_length",
                TargetRefs = new List<string> { edge.Id },
                Value = edge.Length,
                Units = sketch.Source.Units,
                Role = edge.Role,
            });
        }

        foreach (var relation in relations.Where(r => r.Type == "contact"))
        {
            dimensions.Add(new SketchDimension
            {
                Id = $"dim_contact_{dimensions.Count + 1}",
                Kind = "contact_length_candidate",
                TargetRefs = new List<string> { relation.A, relation.B },
                Value = ContactLengthCandidate(sketch, relation.A, relation.B),
                Units = sketch.Source.Units,
                Role = "close_fit_contact",
            });
        }

        foreach (var edge in sketch.Edges.Where(e => string.Equals(e.Role, "outer_boundary_candidate", StringComparison.OrdinalIgnoreCase)))
        {
            dimensions.Add(new SketchDimension
            {
                Id = $"dim_outer_{edge.Id}",
                Kind = "outer_span",
                TargetRefs = new List<string> { edge.Id },
                Value = Math.Round(edge.Length, 3),
                Units = sketch.Source.Units,
                Role = edge.Role,
            });
        }

        foreach (var edge in sketch.Edges.Where(e => string.Equals(e.Role, "push_face", StringComparison.OrdinalIgnoreCase)))
        {
            dimensions.Add(new SketchDimension
            {
                Id = $"dim_push_{edge.Id}",
                Kind = "push_face_height_candidate",
                TargetRefs = new List<string> { edge.Id },
                Value = Math.Round(edge.Length, 3),
                Units = sketch.Source.Units,
                Role = edge.Role,
            });
        }

        // Needs all three: an owner name that looks like a sleeve, an adjacent_to_outside relation
        // naming the edge or one of its source ids as A, and a short near-vertical shape.
        foreach (var edge in sketch.Edges.Where(e => IsSleeveOwner(e.Owner) && HasOutsideAdjacency(sketch, e) && IsGenericShortSleeveFace(e)))
        {
            dimensions.Add(new SketchDimension
            {
                Id = $"dim_exposed_sleeve_end_{edge.Id}",
                Kind = "exposed_sleeve_end_height_candidate",
                TargetRefs = new List<string> { edge.Id },
                Value = Math.Round(edge.Length, 3),
                Units = sketch.Source.Units,
                Role = "exposed_push_face_candidate",
            });
        }

        return dimensions;
    }

    /// <summary>
    /// Case-insensitive substring test against five fixed markers, including "sleeve" and
    /// "bushing", so "Sleeve_02" matches.
    /// </summary>
    internal static bool IsSleeveOwner(string owner)
    {
        return owner.Contains("套筒", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("轴套", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("衬套", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("sleeve", StringComparison.OrdinalIgnoreCase)
            || owner.Contains("bushing", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasOutsideAdjacency(Canonical2DSketchGraph sketch, SketchDrawableEdge edge)
    {
        return sketch.Relations.Any(r =>
            r.Type == "adjacent_to_outside"
            && (string.Equals(r.A, edge.Id, StringComparison.OrdinalIgnoreCase)
                || edge.SourceEdgeIds.Any(id => string.Equals(r.A, id, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Needs at least two coordinates per endpoint. Example: Start [10,0], End [10.2,5] gives
    /// deltaU 0.2 ≤ 0.35 and deltaV 5 &gt; 1.0, so it returns true; a horizontal edge returns
    /// false.
    /// </summary>
    internal static bool IsGenericShortSleeveFace(SketchDrawableEdge edge)
    {
        if (edge.Start.Length < 2 || edge.End.Length < 2) return false;
        double deltaU = Math.Abs(edge.Start[0] - edge.End[0]);
        double deltaV = Math.Abs(edge.Start[1] - edge.End[1]);
        return deltaU <= 0.35 && deltaV > 1.0;
    }

    /// <summary>
    /// Returns 0 when either id cannot be resolved. The two flags together cover all four endpoint
    /// pairings. A shared vertex gives the shorter length, otherwise the mean: lengths 10 and 6
    /// give 6 when they touch and 8 when they do not.
    /// </summary>
    internal static double ContactLengthCandidate(Canonical2DSketchGraph sketch, string aId, string bId)
    {
        if (!TryFindSketchEdge(sketch, aId, out var a) || !TryFindSketchEdge(sketch, bId, out var b))
            return 0;
        bool sameOrdered = a.StartVertex == b.StartVertex
            || a.StartVertex == b.EndVertex
            || a.EndVertex == b.StartVertex;
        bool sameOpposite = a.EndVertex == b.EndVertex;
        return sameOrdered || sameOpposite
            ? Math.Round(Math.Min(a.Length, b.Length), 3)
            : Math.Round((a.Length + b.Length) * 0.5, 3);
    }

    /// <summary>
    /// Matches an edge by its own id or by any of its source ids and takes the first match in
    /// sketch order. Success is judged by a non-blank Id, so an edge stored with a blank Id counts
    /// as not found.
    /// </summary>
    internal static bool TryFindSketchEdge(Canonical2DSketchGraph sketch, string id, out SketchDrawableEdge edge)
    {
        edge = sketch.Edges.FirstOrDefault(e =>
            string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)
            || e.SourceEdgeIds.Any(sourceId => string.Equals(sourceId, id, StringComparison.OrdinalIgnoreCase))) ?? new SketchDrawableEdge();
        return !string.IsNullOrWhiteSpace(edge.Id);
    }

    internal static string GetString(CanonicalSectionEdge edge, string key)
    {
        // A missing key and a null value both yield an empty string.
        if (!edge.Attributes.TryGetValue(key, out var value) || value is null) return "";
        return value.ToString() ?? "";
    }

    internal static string Slug(string value)
    {
        // Replaces every character that is not a letter or digit with an underscore and keeps the
        // length unchanged: "a-b c" becomes "a_b_c".
        return new string(value.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
    }

    /// <summary>
    /// Entities whose start or end has fewer than three coordinates are skipped. Ids join the
    /// component name and entity index, so equal indices in different components stay distinct.
    /// </summary>
    internal static CanonicalSectionBrep BuildSectionModel(SectionPlaneEvidence plane, List<SectionBodyEvidence> bodies)
    {
        var edges = new List<CanonicalSectionEdge>();
        foreach (var body in bodies)
        {
            foreach (var evidence in body.SectionEntities.Where(e => e.EntityKind == "edge"))
            {
                var start = ArrayFromGeometry(evidence.Geometry, "curve_start");
                var end = ArrayFromGeometry(evidence.Geometry, "curve_end");
                if (start.Length < 3 || end.Length < 3) continue;
                var startUv = ProjectToPlaneUv(start, plane);
                var endUv = ProjectToPlaneUv(end, plane);
                edges.Add(new CanonicalSectionEdge
                {
                    Id = $"{body.ComponentName}:edge_{evidence.EntityIndex}",
                    Kind = InferCurveKind(evidence.Geometry),
                    Start = startUv,
                    End = endUv,
                    Length = Math.Round(Vec.Norm(Vec.Sub(endUv, startUv)), 3),
                    Attributes = new Dictionary<string, object?>
                    {
                        ["component"] = body.ComponentName,
                        ["component_category"] = body.Category,
                        ["provenance"] = evidence.Provenance,
                        ["source"] = "solidworks_section_intersection",
                        ["is_line"] = evidence.Geometry.GetValueOrDefault("is_line"),
                        ["is_circle"] = evidence.Geometry.GetValueOrDefault("is_circle"),
                        ["is_ellipse"] = evidence.Geometry.GetValueOrDefault("is_ellipse"),
                    },
                });
            }
        }

        // The metadata keeps the plane frame used for projection, so the U/V values can be related
        // back to model space.
        return new CanonicalSectionBrep
        {
            SourceKind = "solidworks_model_section",
            CoordinateSystem = "section_plane_uv_mm",
            Metadata = new Dictionary<string, object?>
            {
                ["origin_mm"] = plane.OriginMm,
                ["axis_mm"] = plane.AxisMm,
                ["normal_mm"] = plane.PlaneNormalMm,
                ["u_axis_mm"] = plane.UAxisMm,
                ["v_axis_mm"] = plane.VAxisMm,
            },
            Edges = edges,
            Annotations = new List<CanonicalSectionAnnotation>(),
        };
    }

    /// <summary>
    /// Subtracts the plane origin, then takes dot products with the U and V axes and drops the
    /// normal component. Example: origin [0,0,0], U [1,0,0], V [0,1,0] and point [3,4,5] give
    /// [3,4]. Axes that are not unit length scale the result.
    /// </summary>
    internal static double[] ProjectToPlaneUv(double[] pointMm, SectionPlaneEvidence plane)
    {
        var relative = Vec.Sub(pointMm, plane.OriginMm);
        return new[]
        {
            Math.Round(Vec.Dot(relative, plane.UAxisMm), 3),
            Math.Round(Vec.Dot(relative, plane.VAxisMm), 3),
        };
    }

    /// <summary>
    /// The first flag that is a true bool wins, in the order line, circle, ellipse. Non-bool values
    /// are ignored, and "curve" is the fallback.
    /// </summary>
    internal static string InferCurveKind(Dictionary<string, object?> geometry)
    {
        if (geometry.TryGetValue("is_line", out var line) && line is bool isLine && isLine) return "line";
        if (geometry.TryGetValue("is_circle", out var circle) && circle is bool isCircle && isCircle) return "arc_or_circle";
        if (geometry.TryGetValue("is_ellipse", out var ellipse) && ellipse is bool isEllipse && isEllipse) return "ellipse";
        return "curve";
    }

    internal static double[] ArrayFromGeometry(Dictionary<string, object?> data, string key)
    {
        if (!data.TryGetValue(key, out var value) || value is null) return Array.Empty<double>();
        if (value is double[] direct) return direct;
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Array)
            return element.EnumerateArray().Select(e => e.GetDouble()).ToArray();
        if (value is object[] objectArray)
            return objectArray.Select(Convert.ToDouble).ToArray();
        return Array.Empty<double>();
    }

    internal static List<ComponentEvidence> EnumerateAssemblyComponents(
        AssemblyDoc assy,
        ModelDoc2 doc,
        object mathUtility,
        IReadOnlyList<string> purchasedComponentHints,
        IReadOnlyList<string> externalInterfaceRoots,
        Action<string, string> log)
    {
        var result = new List<ComponentEvidence>();
        var comps = ((IAssemblyDoc)assy).GetComponents(false) as object[] ?? Array.Empty<object>();
        // Entries that are not Component2 are dropped before counting, so index/enumeratedCount in
        // the logs refer to this filtered list.
        var componentList = comps.OfType<Component2>().ToList();
        // Computed once before the loop. Components judged children of these roots are skipped
        // below, and their geometry is gathered through the root.
        var purchasedVisibilityRoots = BuildPurchasedVisibilityRoots(componentList, purchasedComponentHints);
        // Both collections live for one call and are shared by every component in it, so
        // transforms are looked up once per component name.
        var pairIndex = new Dictionary<string, HashSet<nint>>(StringComparer.OrdinalIgnoreCase);
        var transformCache = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        int enumeratedCount = componentList.Count;
        int index = 0;
        foreach (var comp in componentList)
        {
            index += 1;
            var name = Safe(() => comp.Name2, "");
            var path = Safe(() => comp.GetPathName(), "");
            if (IsPurchasedVisibilityChild(name, purchasedVisibilityRoots))
            {
                log("enumerate_component_skipped_purchased_child", $"{index}/{enumeratedCount} {BuildDisplayName(name, path)} parent={PurchasedComponentVisibilityRoot(name, purchasedVisibilityRoots)}");
                continue;
            }
            // A match against the user's hints overrides ClassifyComponent.
            var category = IsUserPurchasedComponent(name, path, purchasedComponentHints) ? "user_purchased_component" : ClassifyComponent(name, path);
            var isAssemblyContextOnly = ShouldReviewAssemblyComponent(category, name, path);
            var reviewScope = isAssemblyContextOnly ? "assembly_context_only" : "part_design_required";
            var isExternalInterfaceComponent = IsUserPurchasedComponent(name, path, externalInterfaceRoots);
            log("enumerate_component", $"{index}/{enumeratedCount} {BuildDisplayName(name, path)} category={category} review_scope={reviewScope}");
            var evidence = new ComponentEvidence
            {
                Name = name,
                Path = path,
                Category = category,
                Transform = Safe(() => comp.Transform2, (MathTransform?)null),
            };
            if (isAssemblyContextOnly)
            {
                var ownerRoot = PurchasedComponentVisibilityRoot(name, purchasedVisibilityRoots);
                var leaves = ComponentsInVisibilityGroup(componentList, ownerRoot);
                // When the visibility group has no leaves, the component alone stands in for it.
                if (leaves.Count == 0) leaves = new List<Component2> { comp };
                foreach (var body in leaves.SelectMany(GetComponentBodies))
                    evidence.Bodies.Add(body);
                var indexedFaces = GetBodyFaces(leaves);
                // Prefers the union of leaf boxes and falls back to the box SolidWorks reports for
                // the component.
                evidence.BoundingBox = UnionComponentBoundingBoxes(leaves) ?? ComponentBoxMmFromSolidWorks(comp);
                // External interface components keep every leaf face, with no view-based pruning.
                if (isExternalInterfaceComponent)
                {
                    foreach (var indexed in indexedFaces)
                    {
                        var indexedOwner = indexed.OwnerComponent ?? comp;
                        var faceEvidence = ExtractFaceEvidence(indexed.Face, indexed.FaceIndex, indexedOwner, ComponentTransform(indexedOwner, transformCache));
                        if (faceEvidence is not null) evidence.Faces.Add(faceEvidence);
                    }
                    log("enumerate_component_external_interface_black_box", $"{index}/{enumeratedCount} {BuildDisplayName(name, path)} internal_pairs=excluded full_leaf_faces={evidence.Faces.Count} leaf_components={leaves.Count}");
                }
                else if (evidence.BoundingBox.HasValue)
                {
                    // View-based pruning runs only when a bounding box exists, and it adds entries
                    // to the shared pairIndex.
                    var prunedIndexedFaces = ClassifyFacesVisibleInAssemblyViews(doc, assy, comp, evidence.BoundingBox.Value, indexedFaces, leaves, ownerRoot, pairIndex, log);
                    foreach (var indexed in prunedIndexedFaces)
                    {
                        var indexedOwner = indexed.OwnerComponent ?? comp;
                        var faceEvidence = ExtractFaceEvidence(indexed.Face, indexed.FaceIndex, indexedOwner, ComponentTransform(indexedOwner, transformCache));
                        if (faceEvidence is not null) evidence.Faces.Add(faceEvidence);
                    }
                }
                // Also runs when the external-interface path or pruning produced no faces; proxy
                // filtering then supplies the envelope faces.
                if (evidence.Faces.Count == 0)
                {
                    foreach (var indexed in FilterProxyFaces(indexedFaces, evidence.BoundingBox, mathUtility))
                    {
                        var indexedOwner = indexed.OwnerComponent ?? comp;
                        var faceEvidence = ExtractFaceEvidence(indexed.Face, indexed.FaceIndex, indexedOwner, ComponentTransform(indexedOwner, transformCache));
                        if (faceEvidence is not null) evidence.Faces.Add(faceEvidence);
                    }
                }
                // Cylinders is the subset of the gathered faces whose kind is "cylinder".
                evidence.Cylinders.AddRange(evidence.Faces.Where(f => f.Kind == "cylinder"));
                log("enumerate_component_visible_faces_purchased", $"{index}/{enumeratedCount} {BuildDisplayName(name, path)} scope=overall_envelope_only bbox={(evidence.BoundingBox.HasValue ? "yes" : "no")} bodies={evidence.Bodies.Count} envelope_faces={evidence.Faces.Count} candidate_face_refs={indexedFaces.Count}");
                result.Add(evidence);
                continue;
            }
            // Other components use only their own bodies, with faces placed through the cached
            // component transform. The box comes from the faces, else from SolidWorks.
            foreach (var body in GetComponentBodies(comp)) evidence.Bodies.Add(body);
            var matrix = ComponentTransform(comp, transformCache);
            evidence.Faces.AddRange(ExtractFacesFromBodies(evidence.Bodies, comp, matrix));
            evidence.Cylinders.AddRange(evidence.Faces.Where(f => f.Kind == "cylinder"));
            evidence.BoundingBox = ComponentBoxFromFaces(evidence) ?? ComponentBoxMmFromSolidWorks(comp);
            log("enumerate_component_completed", $"{index}/{enumeratedCount} {BuildDisplayName(name, path)} bodies={evidence.Bodies.Count} faces={evidence.Faces.Count}");
            result.Add(evidence);
        }

        return result;
    }

    /// <summary>
    /// Returns an empty list unless the document is a part, and otherwise a single entry. No
    /// transform is set and an empty matrix is passed for face extraction. The box comes only from
    /// faces, with no fallback.
    /// </summary>
    internal static List<ComponentEvidence> EnumeratePartComponent(ModelDoc2 doc, object mathUtility, IReadOnlyList<string> purchasedComponentHints)
    {
        var result = new List<ComponentEvidence>();
        if (doc is not PartDoc partDoc) return result;
        var name = Safe(() => doc.GetTitle(), "");
        var path = Safe(() => doc.GetPathName(), "");
        var category = IsUserPurchasedComponent(name, path, purchasedComponentHints) ? "user_purchased_component" : ClassifyComponent(name, path);
        var evidence = new ComponentEvidence
        {
            Name = name,
            Path = path,
            Category = category,
        };
        // Requests solid bodies only and skips any returned entry that is not a Body2.
        foreach (var bodyObj in AsObjectArray(partDoc.GetBodies2((int)swBodyType_e.swSolidBody, true)))
        {
            if (bodyObj is not Body2 body) continue;
            evidence.Bodies.Add(body);
        }
        evidence.Faces.AddRange(ExtractFacesFromBodies(evidence.Bodies, null, Array.Empty<double>()));
        evidence.Cylinders.AddRange(evidence.Faces.Where(f => f.Kind == "cylinder"));
        evidence.BoundingBox = ComponentBoxFromFaces(evidence);
        result.Add(evidence);
        return result;
    }

    /// <summary>
    /// Yields distinct, non-blank names of components judged relevant to purchased parts, longest
    /// first. OrderByDescending is stable, so names of equal length keep component order.
    /// </summary>
    internal static List<string> BuildPurchasedVisibilityRoots(IReadOnlyList<Component2> components, IReadOnlyList<string> purchasedComponentHints)
    {
        return components
            .Select(component => (Name: Safe(() => component.Name2, ""), Path: Safe(() => component.GetPathName(), "")))
            .Select(item => new { item.Name, item.Path, Category = IsUserPurchasedComponent(item.Name, item.Path, purchasedComponentHints) ? "user_purchased_component" : ClassifyComponent(item.Name, item.Path) })
            .Where(item => IsPurchasedRelevantComponent(item.Category, item.Name, item.Path))
            .Select(item => item.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(name => name.Length)
            .ToList();
    }
}
