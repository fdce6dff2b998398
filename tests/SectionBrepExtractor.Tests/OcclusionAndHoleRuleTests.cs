// Internal occlusion analysis and hole grouping, on the program's own report types.
public class OcclusionAndHoleRuleTests
{
    /// <summary>
    /// Builds a component whose id, instance and display names all equal the given name; the box
    /// holds min x, y, z and then max x, y, z in millimetres.
    /// </summary>
    static AssemblyComponentSummary Part(string name, double[] box) =>
        new() { Id = name, InstanceName = name, DisplayName = name, Path = name + ".SLDPRT", BBoxMm = box };

    [Fact]
    public void AComponentIsInternalOnlyWhenMostDirectionsAreBlocked()
    {
        var core = Part("core", [-10, -10, -10, 10, 10, 10]);
        // Six slabs enclose the core with a 10 mm gap, one on each side: left spans x -30 to -20,
        // right x 20 to 30, and the other pairs do the same along y and z, so every axis direction
        // from the core meets a part.
        var shell = new List<AssemblyComponentSummary>
        {
            core,
            Part("left", [-30, -30, -30, -20, 30, 30]), Part("right", [20, -30, -30, 30, 30, 30]),
            Part("bottom", [-30, -30, -30, 30, -20, 30]), Part("top", [-30, 20, -30, 30, 30, 30]),
            Part("back", [-30, -30, -30, 30, 30, -20]), Part("front", [-30, -30, 20, 30, 30, 30]),
        };
        var inside = Program.AnalyzeInternalOcclusion(core, shell);
        Assert.True(inside.IsInternal);
        Assert.True(inside.OccludedDirectionCount >= 4);

        // With only the left and bottom slabs kept, just the minus-x and minus-y sides are
        // covered, which leaves the plus sides and both z sides open.
        var open = Program.AnalyzeInternalOcclusion(core, shell.Where(c => c.InstanceName is "core" or "left" or "bottom").ToList());
        Assert.False(open.IsInternal);
        Assert.True(open.OpenDirectionCount >= 3);

        // A box with zero extent along z is expected to be reported as insufficient_bbox rather
        // than as internal or open.
        Assert.Equal("insufficient_bbox", Program.AnalyzeInternalOcclusion(Part("flat", [0, 0, 0, 10, 10, 0]), shell).Decision);
    }

    static AssemblyFaceEvidence Hole(int index, double radius, double y, double z) => new()
    {
        FaceIndex = index, ComponentName = "flange-1", FaceKind = "cylinder", RadiusMm = radius,
        Axis = [1, 0, 0], AxisPointMm = [0, y, z], CenterMm = [5, y, z],
    };

    [Fact]
    public void HolesOfOneDiameterOnACircleAroundTheAxisFormOneCircularPattern()
    {
        // Four radius 5 holes sit 40 mm from the x axis at quarter turns, which gives a
        // pattern_radius_mm of 40; the radius 8 hole on the axis differs in both size and
        // position, so it must stay a lone hole_feature.
        var holes = new List<AssemblyFaceEvidence>
        {
            Hole(1, 5, 40, 0), Hole(2, 5, 0, 40), Hole(3, 5, -40, 0), Hole(4, 5, 0, -40), Hole(5, 8, 0, 0),
        };
        var frame = new AssemblyFrameEvidence { ShaftAxisMm = [1, 0, 0], VerticalAxisMm = [0, 1, 0] };

        var holeFeatures = Program.BuildMechanicalFeatureGraph(holes, [], frame).Features.Where(f => f.Id.StartsWith("hole_group_")).ToList();

        var pattern = Assert.Single(holeFeatures, f => f.Type == "hole_group");
        Assert.Equal(4, pattern.FaceRefs.Count);
        Assert.Equal(40.0, pattern.Geometry["pattern_radius_mm"]);
        Assert.Equal(5.0, pattern.Geometry["radius_mm"]);
        Assert.Equal("hole_feature", Assert.Single(holeFeatures, f => f.FaceRefs.Count == 1).Type);
    }
}
