using System.Text.Json;

public class AssemblyJobTests
{
    [Fact]
    public void ExtractsTheEvidenceOfAnAssembly()
    {
        var model = TestModels.Gearbox(TestModels.NewFolder());
        var output = TestModels.NewFolder();

        var run = TestModels.Run(model, output, "--skip-model-images");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"Done. Output: {output}", run.Out);
        var report = TestModels.Report(output);
        Assert.Equal("assembly", report.GetProperty("documentKind").GetString());
        var components = report.GetProperty("assemblyComponents").EnumerateArray().ToDictionary(c => c.GetProperty("instanceName").GetString()!);
        Assert.Equal(5, components.Count);
        Assert.Equal("bearing", components["bearing-1"].GetProperty("category").GetString());
        Assert.Equal("assembly_context_only", components["bearing-1"].GetProperty("reviewScope").GetString());
        Assert.Equal("part_design_required", components["shaft-1"].GetProperty("reviewScope").GetString());

        var contacts = report.GetProperty("assemblyFaceContacts").EnumerateArray()
            .Select(c => (Kind: c.GetProperty("contactKind").GetString(), Pair: string.Join("|", new[] { c.GetProperty("componentA").GetString(), c.GetProperty("componentB").GetString() }.Order())))
            .ToList();
        Assert.Contains(("planar_face_contact_candidate", "上箱体-1|下箱体-1"), contacts);
        Assert.Contains(("cylindrical_coaxial_fit_candidate", "bearing-1|shaft-1"), contacts);
        Assert.Contains(("cylindrical_coaxial_fit_candidate", "bearing-1|下箱体-1"), contacts);
        Assert.DoesNotContain(contacts, c => c.Pair == "shaft-1|上箱体-1");

        var mate = Assert.Single(report.GetProperty("assemblyMates").EnumerateArray());
        Assert.Equal("swMateCONCENTRIC", mate.GetProperty("mateTypeName").GetString());
        Assert.Equal("shaft-1", mate.GetProperty("componentA").GetString());
        Assert.Equal("bearing-1", mate.GetProperty("componentB").GetString());

        var faceRefs = report.GetProperty("assemblyFaces").EnumerateArray()
            .Select(f => f.GetProperty("componentName").GetString() + ":" + f.GetProperty("faceIndex").GetInt32()).ToList();
        Assert.NotEmpty(faceRefs);
        Assert.Equal(faceRefs.Count, faceRefs.Distinct().Count());
        Assert.NotEmpty(report.GetProperty("featureGraph").GetProperty("features").EnumerateArray());
        Assert.NotEqual("", report.GetProperty("semanticFusionContract").GetProperty("schema").GetString());
        Assert.Equal(5, report.GetProperty("componentEvidencePackages").GetArrayLength());
        Assert.Equal(4, report.GetProperty("partImagePlan").GetArrayLength());
        Assert.Contains(report.GetProperty("componentContextImagePlan").EnumerateArray(), p => p.GetProperty("targetInstanceName").GetString() == "sleeve-1");
        Assert.Equal("axis_1", report.GetProperty("axisGroupId").GetString());
        Assert.Equal(new[] { 0.0, 1, 0 }, report.GetProperty("assemblyFrame").GetProperty("verticalAxisMm").Deserialize<double[]>());

        var plane = report.GetProperty("sectionPlane");
        Assert.Equal(new[] { 1.0, 0, 0 }, plane.GetProperty("axisMm").Deserialize<double[]>());
        Assert.Equal(0, Math.Abs(plane.GetProperty("planeNormalMm")[0].GetDouble()));
        var sectionBodies = report.GetProperty("components").EnumerateArray().Select(b => b.GetProperty("componentName").GetString()).ToList();
        Assert.Equal(5, sectionBodies.Count);
        Assert.NotEmpty(report.GetProperty("canonicalSection").GetProperty("edges").EnumerateArray());
        Assert.NotEmpty(report.GetProperty("canonical2D").GetProperty("edges").EnumerateArray());
        Assert.NotEmpty(report.GetProperty("sketchGraph").GetProperty("edges").EnumerateArray());
        Assert.Equal(JsonValueKind.Null, report.GetProperty("imageExport").ValueKind);
        Assert.False(Directory.Exists(Path.Combine(output, "model_images")));

        Assert.Contains("# Section B-rep Report", File.ReadAllText(Path.Combine(output, "sectionBrepReport.md")));
        var stages = TestModels.Stages(output);
        Assert.Equal("EXTRACTION.PREFLIGHT_STARTED", stages[0]);
        Assert.Equal("EXTRACTION.COMPLETED", stages[^1]);
    }
}
