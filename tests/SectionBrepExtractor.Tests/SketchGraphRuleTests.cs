// Chains of the sketch graph, on the program's own sketch types.
public class SketchGraphRuleTests
{
    static SketchVertex Vertex(string id, double x) => new() { Id = id, Point = [x, 0] };

    static SketchDrawableEdge Edge(string id, string start, string end) => new() { Id = id, StartVertex = start, EndVertex = end };

    [Fact]
    public void AnOpenChainWhoseFirstEdgeRunsBackwardsListsItsVerticesInOrder()
    {
        // e1 points from v2 back to v1 and e2 from v2 on to v3, so e1 has to be read reversed to
        // give v1, v2, v3, and the chain stays open because v1 and v3 each touch only one edge.
        var sketch = new Canonical2DSketchGraph
        {
            Vertices = [Vertex("v1", 0), Vertex("v2", 1), Vertex("v3", 2)],
            Edges = [Edge("e1", "v2", "v1"), Edge("e2", "v2", "v3")],
        };

        var path = Assert.Single(Program.BuildSketchPaths(sketch));

        Assert.Equal(["v1", "v2", "v3"], path.VertexRefs);
        Assert.False(path.Closed);
    }

    [Fact]
    public void AnEdgeIdIsReadFromAnIdPropertyAndNotFromWordsThatHoldTheLettersId()
    {
        // Width and Hidden contain the letters id without being id properties, so the upper-case
        // ID wins; in the same way Valid loses to ComponentId.
        Assert.Equal(7, SwxSectionScraper.EdgeChainMatching.TryGetIdLikeProperty(new { Width = 5, Hidden = 1, ID = 7 }));
        Assert.Equal(3, SwxSectionScraper.EdgeChainMatching.TryGetIdLikeProperty(new { Valid = 1, ComponentId = 3 }));
    }
}
