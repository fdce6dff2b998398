/*
 * Turns a list of 2D edges into a drawable sketch graph, with helpers for picking outer
 * bounding-box lines and for finding overlapping edges of different owners. BuildSketchGraph snaps
 * endpoints to a tolerance grid and merges duplicate edges per owner. It then resolves each end to
 * a shared vertex, drops edges that collapse to one vertex, and tags each edge's orientation. It
 * normalizes coordinates, builds loops and paths, links regions to loops, and appends dimensions.
 * Vertices and edges must be complete before normalization and path building, because both look up
 * vertices by id.
 */
using System.Linq.Expressions;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal partial class Program
{
	/// <summary>
	/// Keeps only line-type edges longer than 1.0 whose two endpoints both lie within 0.35 of the
	/// same side of the bounding box. The box is taken over all valid edges, including non-line
	/// ones. With x spanning 0..10, the edge (0.2,1)-(0.1,9) is kept; (2,1)-(5,1) is kept only if
	/// y=1 is within 0.35 of the minimum or maximum y.
	/// </summary>
	internal static List<Canonical2DEdge> SelectOuterBoundaryEdges(List<Canonical2DEdge> edges)
	{
		// Edges with fewer than two coordinates at either end are dropped here, so the indexing
		// below is within range; if none remain, Min/Max would throw, hence the early empty
		// return.
		List<Canonical2DEdge> valid = edges.Where(e => e.Start.Length >= 2 && e.End.Length >= 2).ToList();
		if (valid.Count == 0)
		{
			return new List<Canonical2DEdge>();
		}
		List<double> xs = valid.SelectMany(e => new[] { e.Start[0], e.End[0] }).ToList();
		List<double> ys = valid.SelectMany(e => new[] { e.Start[1], e.End[1] }).ToList();
		double xmin = xs.Min();
		double xmax = xs.Max();
		double ymin = ys.Min();
		double ymax = ys.Max();
		double tol = 0.35;
		// Because && binds tighter than ||, each of the four alternatives requires both endpoints
		// near the same side.
		return valid.Where(e => e.Type.Contains("line", StringComparison.OrdinalIgnoreCase)).Where(e => Distance(e.Start, e.End) > 1.0).Where(e => Math.Abs(e.Start[0] - xmin) <= tol && Math.Abs(e.End[0] - xmin) <= tol || Math.Abs(e.Start[0] - xmax) <= tol && Math.Abs(e.End[0] - xmax) <= tol || Math.Abs(e.Start[1] - ymin) <= tol && Math.Abs(e.End[1] - ymin) <= tol || (Math.Abs(e.Start[1] - ymax) <= tol && Math.Abs(e.End[1] - ymax) <= tol))
			.ToList();
	}

	/// <summary>
	/// Plain Euclidean distance over the first two coordinates, e.g. (0,0) to (3,4) gives 5. Short
	/// arrays give 0, which callers comparing against a tolerance treat as degenerate.
	/// </summary>
	internal static double Distance(double[] a, double[] b)
	{
		if (a.Length < 2 || b.Length < 2)
		{
			return 0.0;
		}
		double dx = a[0] - b[0];
		double dy = a[1] - b[1];
		return Math.Sqrt(dx * dx + dy * dy);
	}

	/// <summary>
	/// Detects edges of different owners that lie on the same horizontal or vertical line
	/// and overlap along it, and emits a contact relation for each such pair.
	/// </summary>
	internal static List<Canonical2DRelation> DetectCoincidentEdgeRelations(List<Canonical2DEdge> edges)
	{
		List<Canonical2DRelation> relations = new List<Canonical2DRelation>();
		// Each unordered pair is checked once because j starts after i, so a relation's A always
		// comes earlier in the input than its B.
		for (int i = 0; i < edges.Count; i++)
		{
			for (int j = i + 1; j < edges.Count; j++)
			{
				Canonical2DEdge a = edges[i];
				Canonical2DEdge b = edges[j];
				// Pairs with the same owner are skipped case-insensitively; two null owners also
				// count as equal and are skipped.
				if (string.Equals(a.Owner, b.Owner, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				if (EdgesOverlap(a, b, 0.25))
				{
					relations.Add(new Canonical2DRelation
					{
						Type = "contact",
						A = a.Id,
						B = b.Id,
						Attributes = new Dictionary<string, object?>
						{
							["relation"] = "coincident_section_edges",
							["owner_a"] = a.Owner,
							["owner_b"] = b.Owner
						}
					});
				}
			}
		}
		return relations;
	}

	/// <summary>
	/// Two edges overlap only if both are horizontal at the same y, or both vertical at the same x,
	/// and their shared-axis projections overlap by more than the tolerance. Oblique edges never
	/// match. Example with tolerance 0.25: (0,0)-(5,0) and (4,0.1)-(9,0.1) overlap by 1 and match;
	/// edges meeting end to end overlap by 0 and do not.
	/// </summary>
	internal static bool EdgesOverlap(Canonical2DEdge a, Canonical2DEdge b, double tolerance)
	{
		if (a.Start.Length < 2 || a.End.Length < 2 || b.Start.Length < 2 || b.End.Length < 2)
		{
			return false;
		}
		bool aHorizontal = Math.Abs(a.Start[1] - a.End[1]) <= tolerance;
		bool bHorizontal = Math.Abs(b.Start[1] - b.End[1]) <= tolerance;
		// The common line is compared using the two start points only, which is enough once both
		// edges are known to be within tolerance of level.
		if (aHorizontal && bHorizontal && Math.Abs(a.Start[1] - b.Start[1]) <= tolerance)
		{
			return IntervalOverlap(a.Start[0], a.End[0], b.Start[0], b.End[0]) > tolerance;
		}
		bool aVertical = Math.Abs(a.Start[0] - a.End[0]) <= tolerance;
		bool bVertical = Math.Abs(b.Start[0] - b.End[0]) <= tolerance;
		if (aVertical && bVertical && Math.Abs(a.Start[0] - b.Start[0]) <= tolerance)
		{
			return IntervalOverlap(a.Start[1], a.End[1], b.Start[1], b.End[1]) > tolerance;
		}
		return false;
	}

	/// <summary>
	/// Endpoints are ordered first, so edge direction does not matter, and disjoint intervals clamp
	/// to 0. For [0,5] and [9,4] the result is min(5,9) - max(0,4) = 1.
	/// </summary>
	internal static double IntervalOverlap(double a0, double a1, double b0, double b1)
	{
		double aMin = Math.Min(a0, a1);
		double aMax = Math.Max(a0, a1);
		double bMin = Math.Min(b0, b1);
		double bMax = Math.Max(b0, b1);
		return Math.Max(0.0, Math.Min(aMax, bMax) - Math.Max(aMin, bMin));
	}

	/// <summary>
	/// Builds a drawable 2D sketch graph from a raw structure graph.
	/// Converts raw edges into vertex-anchored sketch edges, assigns loops and paths,
	/// re-emits generic axis-extent dimensions, and normalizes coordinates.
	/// </summary>
	internal static Canonical2DSketchGraph BuildSketchGraph(Canonical2DStructureGraph structureGraph, string sourceKind, string? units, double vertexTolerance)
	{
		Canonical2DSketchGraph sketch = new Canonical2DSketchGraph
		{
			Source = new Canonical2DSketchSource
			{
				Kind = sourceKind,
				CoordinateSystem = structureGraph.Source.CoordinateSystem,
				Units = units,
				Metadata = structureGraph.Source.Metadata
			},
			Relations = structureGraph.Relations.Select(r => new SketchRelation
			{
				Type = r.Type,
				A = r.A,
				B = r.B,
				Attributes = r.Attributes
			}).ToList()
		};
		// Merging first means duplicate geometry from one owner becomes a single drawable edge
		// carrying all of its source ids.
		List<MergedSketchEdge> mergedEdges = MergeCoincidentEdges(structureGraph.Edges, vertexTolerance);
		Dictionary<string, SketchVertex> vertexIndex = new Dictionary<string, SketchVertex>(StringComparer.OrdinalIgnoreCase);
		foreach (MergedSketchEdge mergedEdge in mergedEdges)
		{
			SketchVertex startVertex = GetOrAddVertex(mergedEdge.Start, vertexTolerance, vertexIndex);
			SketchVertex endVertex = GetOrAddVertex(mergedEdge.End, vertexTolerance, vertexIndex);
			// An edge whose two ends resolve to the same vertex key is dropped before an id is
			// taken, so sketch edge ids stay consecutive.
			if (startVertex.Id == endVertex.Id)
			{
				continue;
			}
			// Length is measured on the snapped merged coordinates and rounded to three decimals.
			double length = Math.Round(Distance(mergedEdge.Start, mergedEdge.End), 3);
			// Start and End reuse the vertex Point arrays rather than copies, so the edge
			// coordinates are the vertex coordinates.
			SketchDrawableEdge drawableEdge = new SketchDrawableEdge
			{
				Id = $"sketch_edge_{sketch.Edges.Count + 1}",
				SourceEdgeIds = mergedEdge.SourceIds,
				Type = mergedEdge.Type,
				StartVertex = startVertex.Id,
				EndVertex = endVertex.Id,
				Start = startVertex.Point,
				End = endVertex.Point,
				NormalizedStart = Array.Empty<double>(),
				NormalizedEnd = Array.Empty<double>(),
				Owner = mergedEdge.Owner,
				Role = mergedEdge.Role,
				Length = length,
				Attributes = mergedEdge.Attributes
			};
			// This writes into the dictionary copied in MergeCoincidentEdges, so the input edge's
			// attributes are not modified.
			drawableEdge.Attributes["orientation"] = ClassifyOrientation(mergedEdge.Start, mergedEdge.End);
			sketch.Edges.Add(drawableEdge);
		}
		// Ids are ordered as strings, so "v10" sorts before "v2".
		sketch.Vertices = vertexIndex.Values.OrderBy(v => v.Id, StringComparer.OrdinalIgnoreCase).ToList();
		NormalizeSketchCoordinates(sketch);
		sketch.Loops = BuildProfileLoops(sketch);
		sketch.Paths = BuildSketchPaths(sketch);
		// A region is linked to every loop that shares at least one source edge id with it,
		// compared case-insensitively.
		foreach (Canonical2DRegion region in structureGraph.Regions)
		{
			sketch.Regions.Add(new SketchRegion
			{
				Id = region.Id,
				Owner = region.Owner,
				Role = region.Role,
				SourceEdgeRefs = region.EdgeRefs,
				LoopRefs = sketch.Loops.Where(loop => loop.SourceEdgeRefs.Any(id => region.EdgeRefs.Contains(id, StringComparer.OrdinalIgnoreCase))).Select(loop => loop.Id).Distinct(StringComparer.OrdinalIgnoreCase)
					.ToList()
			});
		}
		// Measured dimensions come first and the two global extent dimensions are appended after
		// them.
		sketch.Dimensions = BuildMeasuredDimensions(sketch, structureGraph.Relations);
		sketch.Dimensions.AddRange(BuildGlobalExtentDimensions(sketch));
		return sketch;
	}

	/// <summary>
	/// Points that snap to the same grid cell share one vertex, with ids v1, v2, ... in first-seen
	/// order. With tolerance 0.5, (1.2, 3.74) snaps to (1, 3.5) and gets the key "1,3.5".
	/// </summary>
	private static SketchVertex GetOrAddVertex(double[] point, double tolerance, Dictionary<string, SketchVertex> vertexIndex)
	{
		double[] snapped = SnapPoint(point, tolerance);
		string key = $"{snapped[0]:0.###},{snapped[1]:0.###}";
		if (vertexIndex.TryGetValue(key, out var existing))
		{
			return existing;
		}
		SketchVertex vertex = new SketchVertex
		{
			Id = $"v{vertexIndex.Count + 1}",
			Point = snapped,
			NormalizedPoint = Array.Empty<double>()
		};
		vertexIndex[key] = vertex;
		return vertex;
	}

	/// <summary>
	/// Emits simple axis-extent dimensions derived from section geometry:
	/// the width and height of the vertex bounding box, or none when there are no vertices.
	/// </summary>
	internal static List<SketchDimension> BuildGlobalExtentDimensions(Canonical2DSketchGraph sketch)
	{
		// The extents use the snapped Point values, not normalized ones, so they are in source
		// units. The ids are fixed, so one call yields exactly one width and one height.
		if (sketch.Vertices.Count == 0)
		{
			return new List<SketchDimension>();
		}
		double minX = sketch.Vertices.Min(v => v.Point[0]);
		double maxX = sketch.Vertices.Max(v => v.Point[0]);
		double minY = sketch.Vertices.Min(v => v.Point[1]);
		double maxY = sketch.Vertices.Max(v => v.Point[1]);
		return new List<SketchDimension>
		{
			new SketchDimension
			{
				Id = "dim_global_width",
				Kind = "global_width",
				Value = Math.Round(maxX - minX, 3),
				Units = sketch.Source.Units,
				Role = "scale"
			},
			new SketchDimension
			{
				Id = "dim_global_height",
				Kind = "global_height",
				Value = Math.Round(maxY - minY, 3),
				Units = sketch.Source.Units,
				Role = "scale"
			}
		};
	}

	/// <summary>
	/// De-duplicates coincident edges by key (owner-qualified snapped geometry),
	/// accumulating the source IDs of all duplicates and skipping degenerate edges.
	/// </summary>
	internal static List<MergedSketchEdge> MergeCoincidentEdges(List<Canonical2DEdge> edges, double tolerance)
	{
		// Lookup is a linear scan over the merged list, so the cost grows quadratically with edge
		// count.
		List<MergedSketchEdge> merged = new List<MergedSketchEdge>();
		foreach (Canonical2DEdge edge in edges.Where(e => e.Start.Length >= 2 && e.End.Length >= 2))
		{
			double[] start = SnapPoint(edge.Start, tolerance);
			double[] end = SnapPoint(edge.End, tolerance);
			// Edges that snap to within the tolerance of a point are skipped entirely, and their
			// ids are not recorded anywhere.
			if (Distance(start, end) <= tolerance)
			{
				continue;
			}
			string startKey = PointKey(start);
			string endKey = PointKey(end);
			// Endpoint keys are put in ordinal order, so (0,0)-(5,0) and (5,0)-(0,0) both get the
			// key "0,0|5,0".
			string key = ((string.CompareOrdinal(startKey, endKey) <= 0) ? (startKey + "|" + endKey) : (endKey + "|" + startKey));
			// A match needs both the same key and the same owner, so identical geometry under
			// different owners stays as separate edges. The first occurrence keeps its type, role
			// and direction.
			MergedSketchEdge? existing = merged.FirstOrDefault(item => item.Key == key && string.Equals(item.Owner, edge.Owner, StringComparison.OrdinalIgnoreCase));
			if (existing != null)
			{
				existing.SourceIds.Add(edge.Id);
				continue;
			}
			merged.Add(new MergedSketchEdge
			{
				Key = key,
				Type = edge.Type,
				Start = start,
				End = end,
				Owner = edge.Owner,
				Role = edge.Role,
				SourceIds = new List<string> { edge.Id },
				Attributes = new Dictionary<string, object?>(edge.Attributes)
			});
		}
		return merged;
	}

	/// <summary>
	/// Rounds each coordinate to the nearest multiple of the tolerance, then to three decimals.
	/// Math.Round uses banker's rounding here, so with tolerance 1.0, 2.5 snaps to 2 and 3.5 snaps
	/// to 4.
	/// </summary>
	internal static double[] SnapPoint(double[] point, double tolerance)
	{
		if (point.Length < 2)
		{
			return Array.Empty<double>();
		}
		return new[]
		{
			Math.Round(Math.Round(point[0] / tolerance) * tolerance, 3),
			Math.Round(Math.Round(point[1] / tolerance) * tolerance, 3)
		};
	}

	/// <summary>
	/// Uses the same three-decimal format as the vertex key in GetOrAddVertex, so merge keys and
	/// vertex keys agree for a given snapped point.
	/// </summary>
	internal static string PointKey(double[] point)
	{
		if (point.Length < 2)
		{
			return "";
		}
		return $"{point[0]:0.###},{point[1]:0.###}";
	}

	/// <summary>
	/// Uses a fixed 0.35 threshold that does not depend on the vertex tolerance. An edge short in
	/// both directions is reported as "oblique".
	/// </summary>
	internal static string ClassifyOrientation(double[] a, double[] b)
	{
		double dx = Math.Abs(a[0] - b[0]);
		double dy = Math.Abs(a[1] - b[1]);
		if (dx <= 0.35 && dy > 0.35)
		{
			return "vertical";
		}
		if (dy <= 0.35 && dx > 0.35)
		{
			return "horizontal";
		}
		return "oblique";
	}

	/// <summary>
	/// A single scale taken from the larger extent keeps the aspect ratio, with the larger side
	/// spanning 0..1. For x 10..30 and y 5..15 the scale is 20, so (20,15) maps to (0.5, 0.5). The
	/// 1E-06 floor keeps the division finite when all vertices coincide.
	/// </summary>
	internal static void NormalizeSketchCoordinates(Canonical2DSketchGraph sketch)
	{
		if (sketch.Vertices.Count == 0)
		{
			return;
		}
		double minX = sketch.Vertices.Min(v => v.Point[0]);
		double maxX = sketch.Vertices.Max(v => v.Point[0]);
		double minY = sketch.Vertices.Min(v => v.Point[1]);
		double maxY = sketch.Vertices.Max(v => v.Point[1]);
		double scale = Math.Max(Math.Max(maxX - minX, maxY - minY), 1E-06);
		foreach (SketchVertex vertex in sketch.Vertices)
		{
			vertex.NormalizedPoint = new[]
			{
				Math.Round((vertex.Point[0] - minX) / scale, 6),
				Math.Round((vertex.Point[1] - minY) / scale, 6)
			};
		}
		Dictionary<string, SketchVertex> vertexById = sketch.Vertices.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase);
		foreach (SketchDrawableEdge edge in sketch.Edges)
		{
			// Edges take the vertex's normalized array itself; an edge whose vertex id is not
			// found gets an empty array.
			edge.NormalizedStart = (vertexById.TryGetValue(edge.StartVertex, out SketchVertex? startVertex) ? startVertex.NormalizedPoint : Array.Empty<double>());
			edge.NormalizedEnd = (vertexById.TryGetValue(edge.EndVertex, out SketchVertex? endVertex) ? endVertex.NormalizedPoint : Array.Empty<double>());
		}
	}

	internal static List<SketchPath> BuildSketchPaths(Canonical2DSketchGraph sketch)
	{
		List<SketchPath> paths = new List<SketchPath>();
		Dictionary<string, SketchDrawableEdge> edgeById = sketch.Edges.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
		Dictionary<string, SketchVertex> vertexById = sketch.Vertices.ToDictionary(v => v.Id, StringComparer.OrdinalIgnoreCase);
		// Maps each vertex id to every edge touching it; this map is shared with the component and
		// chain helpers.
		Dictionary<string, List<SketchDrawableEdge>> adjacency = new Dictionary<string, List<SketchDrawableEdge>>(StringComparer.OrdinalIgnoreCase);
		foreach (SketchDrawableEdge edge in sketch.Edges)
		{
			AddAdjacency(edge.StartVertex, edge);
			AddAdjacency(edge.EndVertex, edge);
		}
		HashSet<string> remaining = new(sketch.Edges.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
		while (remaining.Count > 0)
		{
			// Each pass removes one whole connected component, so the loop ends after one path per
			// component. The seed is whichever id the set yields first.
			List<SketchDrawableEdge> component = CollectConnectedEdges(edgeById[remaining.First()], adjacency, remaining);
			foreach (SketchDrawableEdge item in component)
			{
				remaining.Remove(item.Id);
			}
			List<SketchDrawableEdge> ordered = OrderEdgesIntoChain(component, adjacency);
			List<string> vertexRefs = ChainVertexRefs(ordered);
			// At least three refs with matching first and last ids mean the chain returned to its
			// start. For a square, v1 v2 v3 v4 v1 becomes closed and the repeated v1 is removed.
			bool closed = vertexRefs.Count > 2 && string.Equals(vertexRefs[0], vertexRefs[^1], StringComparison.OrdinalIgnoreCase);
			if (closed)
			{
				vertexRefs.RemoveAt(vertexRefs.Count - 1);
			}
			paths.Add(new SketchPath
			{
				Id = $"path_{paths.Count + 1}",
				EdgeRefs = ordered.Select(e => e.Id).ToList(),
				SourceEdgeRefs = ordered.SelectMany(e => e.SourceEdgeIds).Distinct(StringComparer.OrdinalIgnoreCase)
					.ToList(),
				VertexRefs = vertexRefs,
				Polyline = vertexRefs.Where(vertexById.ContainsKey).Select(id => vertexById[id].Point).ToList(),
				Closed = closed,
				Role = (closed ? "closed_drawable_contour" : "open_drawable_contour")
			});
		}
		// Paths with more edges come first, with ties broken by id. Ids are assigned before
		// sorting, so path_3 can come before path_1.
		return paths.OrderByDescending(p => p.EdgeRefs.Count).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();

		void AddAdjacency(string vertexId, SketchDrawableEdge edge)
		{
			if (!adjacency.TryGetValue(vertexId, out List<SketchDrawableEdge>? list))
			{
				list = new List<SketchDrawableEdge>();
				adjacency[vertexId] = list;
			}
			list.Add(edge);
		}
	}

	/// <summary>
	/// Breadth-first search over shared vertices, limited to edges still in the available set; the
	/// visited set keeps each edge from being queued twice.
	/// </summary>
	internal static List<SketchDrawableEdge> CollectConnectedEdges(SketchDrawableEdge seed, Dictionary<string, List<SketchDrawableEdge>> adjacency, HashSet<string> available)
	{
		List<SketchDrawableEdge> component = new List<SketchDrawableEdge>();
		HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { seed.Id };
		Queue<SketchDrawableEdge> queue = new Queue<SketchDrawableEdge>();
		queue.Enqueue(seed);
		while (queue.Count > 0)
		{
			SketchDrawableEdge current = queue.Dequeue();
			component.Add(current);
			string[] endpoints = new[] { current.StartVertex, current.EndVertex };
			foreach (string key in endpoints)
			{
				if (!adjacency.TryGetValue(key, out var neighbours))
				{
					continue;
				}
				foreach (SketchDrawableEdge item in neighbours)
				{
					if (available.Contains(item.Id) && visited.Add(item.Id))
					{
						queue.Enqueue(item);
					}
				}
			}
		}
		return component;
	}

	internal static List<SketchDrawableEdge> OrderEdgesIntoChain(List<SketchDrawableEdge> component, Dictionary<string, List<SketchDrawableEdge>> adjacency)
	{
		HashSet<string> edgeSet = component.Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Starts at a vertex used by only one edge in the component, meaning an open end, choosing
		// the lowest id. A fully closed component has none and starts from the first edge's start
		// vertex.
		string startVertex = (from g in component.SelectMany(e => new[] { e.StartVertex, e.EndVertex }).GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
			where g.Count() == 1
			select g.Key).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? component[0].StartVertex;
		List<SketchDrawableEdge> ordered = new List<SketchDrawableEdge>();
		HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		string currentVertex = startVertex;
		while (used.Count < component.Count)
		{
			SketchDrawableEdge? next = (adjacency.TryGetValue(currentVertex, out List<SketchDrawableEdge>? candidates) ? candidates.FirstOrDefault(e => edgeSet.Contains(e.Id) && !used.Contains(e.Id)) : null);
			if (next == null)
			{
				// When no unused edge touches the current vertex, as at a branch, the walk jumps
				// to any unused edge so every edge is still emitted once.
				next = component.FirstOrDefault(e => !used.Contains(e.Id));
			}
			if (next == null)
			{
				break;
			}
			ordered.Add(next);
			used.Add(next.Id);
			// The walk moves to the edge's far end; for a jumped-to edge that does not touch the
			// current vertex, it continues from that edge's start vertex.
			currentVertex = ((next.StartVertex == currentVertex) ? next.EndVertex : next.StartVertex);
		}
		return ordered;
	}

	internal static List<string> ChainVertexRefs(List<SketchDrawableEdge> ordered)
	{
		if (ordered.Count == 0)
		{
			return new List<string>();
		}
		// The first edge is flipped when its end vertex does not touch the second edge, so the
		// list begins at the chain's outer end.
		bool firstReversed = ordered.Count > 1 && ordered[0].EndVertex != ordered[1].StartVertex && ordered[0].EndVertex != ordered[1].EndVertex;
		List<string> vertexRefs = new List<string>
		{
			firstReversed ? ordered[0].EndVertex : ordered[0].StartVertex,
			firstReversed ? ordered[0].StartVertex : ordered[0].EndVertex
		};
		string current = vertexRefs[1];
		for (int i = 1; i < ordered.Count; i++)
		{
			SketchDrawableEdge edge = ordered[i];
			if (edge.StartVertex == current)
			{
				current = edge.EndVertex;
			}
			else if (edge.EndVertex == current)
			{
				current = edge.StartVertex;
			}
			else
			{
				// A gap in the chain appends both ends of the detached edge, so the refs record
				// the jump; edges v1-v2, v2-v3 give v1 v2 v3.
				vertexRefs.Add(edge.StartVertex);
				current = edge.EndVertex;
			}
			vertexRefs.Add(current);
		}
		return vertexRefs;
	}
}
