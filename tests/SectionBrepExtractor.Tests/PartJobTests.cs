/*
 * Runs the built extractor end to end on single-part files written as JSON and reads back the
 * saved report. A flanged part made of two coaxial tubes must yield face evidence, hole,
 * axis-cylinder and planar features, a direct B-rep image plan and a section request along x. A
 * plain box must yield faces but no section request and no surface bodies.
 */
using System.Text.Json;

public class PartJobTests
{
    [Fact]
    public void ExtractsTheEvidenceOfARotationalPartWithABore()
    {
        var folder = TestModels.NewFolder();
        // Lengths are in metres: a disc with a 20 mm bore radius, an 80 mm outer radius and a
        // length of 15 mm, and a hub that starts where the disc ends, with the same bore, a 35 mm
        // outer radius and a length of 30 mm.
        var model = TestModels.Write(folder, "flange.SLDPRT", new
        {
            bodies = new[]
            {
                TestModels.Tube("disc", [0, 0, 0], 0.02, 0.08, 0.015),
                TestModels.Tube("hub", [0.015, 0, 0], 0.02, 0.035, 0.03),
            },
            sketches = 1,
            dimensions = 3,
        });
        var output = TestModels.NewFolder();

        var run = TestModels.Run(model, output, "--skip-model-images");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"Done. Output: {output}", run.Out);
        var report = TestModels.Report(output);
        Assert.Equal("part", report.GetProperty("documentKind").GetString());
        var part = Assert.Single(report.GetProperty("assemblyComponents").EnumerateArray());
        Assert.Equal(8, part.GetProperty("faceCount").GetInt32());
        Assert.Equal(8, report.GetProperty("assemblyFaces").GetArrayLength());
        var featureTypes = report.GetProperty("featureGraph").GetProperty("features").EnumerateArray().Select(f => f.GetProperty("type").GetString()).ToList();
        Assert.Contains("hole_group", featureTypes);
        Assert.Contains("main_axis_cylindrical_surface_group", featureTypes);
        Assert.Contains("planar_pad_step_or_face_candidate", featureTypes);
        Assert.Equal("part_brep_direct", Assert.Single(report.GetProperty("partImagePlan").EnumerateArray()).GetProperty("brepSource").GetString());
        var request = Assert.Single(report.GetProperty("sectionImagePlan").GetProperty("requests").EnumerateArray());
        // Both tubes run along x, so the one section request is expected to keep the x axis in its
        // plane.
        Assert.Equal(new[] { 1.0, 0, 0 }, request.GetProperty("preferredContainedAxisMm").Deserialize<double[]>());
        var bodies = report.GetProperty("surfaceBodies").EnumerateArray().ToList();
        Assert.Equal(new[] { "disc", "hub" }, bodies.Select(b => b.GetProperty("bodyName").GetString()));
        // The three dimensions are declared once for the whole document, yet each body reports all
        // three.
        Assert.All(bodies, b => Assert.Equal(3, b.GetProperty("freeDimensionsInDoc").GetInt32()));
    }

    [Fact]
    public void APartWithoutInternalStructureGetsNoSectionRequest()
    {
        var model = TestModels.Write(TestModels.NewFolder(), "block.SLDPRT", new { bodies = new[] { TestModels.Box("block", [0, 0, 0], [0.1, 0.05, 0.02]) } });
        var output = TestModels.NewFolder();

        Assert.Equal(0, TestModels.Run(model, output, "--skip-model-images").ExitCode);

        var report = TestModels.Report(output);
        Assert.Equal(6, report.GetProperty("assemblyFaces").GetArrayLength());
        Assert.Empty(report.GetProperty("sectionImagePlan").GetProperty("requests").EnumerateArray());
        Assert.Empty(report.GetProperty("surfaceBodies").EnumerateArray());
    }
}
