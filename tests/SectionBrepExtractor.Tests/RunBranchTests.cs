// The run's other branches: a reused output folder, and the special cases of an assembly.
public class RunBranchTests
{
    [Fact]
    public void ASecondRunReusesTheSavedSectionUnlessForcedOrTheModelChanged()
    {
        var folder = TestModels.NewFolder();
        var model = TestModels.Gearbox(folder);
        var output = TestModels.NewFolder();
        Assert.Equal(0, TestModels.Run(model, output, "--skip-model-images").ExitCode);
        // Edge count of the section saved by the first run, the baseline for the reuse check.
        var firstEdges = TestModels.Report(output).GetProperty("canonicalSection").GetProperty("edges").GetArrayLength();

        Assert.Equal(0, TestModels.Run(model, output, "--skip-model-images").ExitCode);
        // Same model, same output folder and no flags: the stage log must record a cache hit, and
        // the section must keep its edge count.
        Assert.Contains("SECTION.BREP.CACHE_HIT", TestModels.Stages(output));
        Assert.Equal(firstEdges, TestModels.Report(output).GetProperty("canonicalSection").GetProperty("edges").GetArrayLength());

        // --force-refresh must bypass the saved section and rebuild it even though nothing
        // changed.
        Assert.Equal(0, TestModels.Run(model, output, "--skip-model-images", "--force-refresh").ExitCode);
        Assert.DoesNotContain("SECTION.BREP.CACHE_HIT", TestModels.Stages(output));
        Assert.Contains("SECTION.BREP.REGENERATE", TestModels.Stages(output));

        // Only a referenced part file is rewritten, with the shaft shortened from 300 to 250 mm,
        // while the assembly file stays as it was, so the change check has to look beyond the
        // assembly file itself.
        TestModels.Write(folder, "shaft.SLDPRT", new { bodies = new[] { TestModels.Cylinder("shaft", [0, 0, 0], 0.02, 0.25) } });
        Assert.Equal(0, TestModels.Run(model, output, "--skip-model-images").ExitCode);
        Assert.DoesNotContain("SECTION.BREP.CACHE_HIT", TestModels.Stages(output));
    }

    [Fact]
    public void SpecialAssembliesEndAsRunMainSetsOut()
    {
        var folder = TestModels.NewFolder();
        TestModels.Write(folder, "block.SLDPRT", new { bodies = new[] { TestModels.Box("block", [0, 0, 0], [0.1, 0.05, 0.02]) } });

        // An assembly with a single component still exits with 0, but the run skips the section
        // and saves the uncut page; the components list stays empty while assemblyComponents still
        // names the instance.
        var single = TestModels.Write(folder, "single.SLDASM", new { components = new[] { TestModels.Component("block-1", "block.SLDPRT", [0, 0, 0]) } });
        var output = TestModels.NewFolder();
        var run = TestModels.Run(single, output, "--skip-model-images");
        Assert.Equal(0, run.ExitCode);
        Assert.Contains($"Done. Output: {output}; section skipped, uncut page saved.", run.Out);
        Assert.Equal("block-1", Assert.Single(TestModels.Report(output).GetProperty("assemblyComponents").EnumerateArray()).GetProperty("instanceName").GetString());
        Assert.Empty(TestModels.Report(output).GetProperty("components").EnumerateArray());

        // Both components are excluded, one suppressed and one hidden, so no real component
        // remains.
        var empty = TestModels.Write(folder, "empty.SLDASM", new
        {
            components = new[]
            {
                TestModels.Component("block-1", "block.SLDPRT", [0, 0, 0], suppressed: true),
                TestModels.Component("block-2", "block.SLDPRT", [0.2, 0, 0], hidden: true),
            },
        });
        output = TestModels.NewFolder();
        run = TestModels.Run(empty, output, "--skip-model-images");
        // Exit code 5 marks an assembly without real components, and the report is still written
        // with an empty component list.
        Assert.Equal(5, run.ExitCode);
        Assert.Contains("No real assembly components were found.", run.Out);
        Assert.Empty(TestModels.Report(output).GetProperty("assemblyComponents").EnumerateArray());

        var broken = Path.Combine(folder, "broken.SLDASM");
        // Plain text under an assembly extension makes opening fail with exit code 3, and
        // _boundaryError.txt names the OpenDoc6 call.
        File.WriteAllText(broken, "not a model");
        output = TestModels.NewFolder();
        Assert.Equal(3, TestModels.Run(broken, output, "--skip-model-images").ExitCode);
        Assert.Contains("OpenDoc6", File.ReadAllText(Path.Combine(output, "_boundaryError.txt")));
    }

    [Fact]
    public void AnExperimentalComponentIsSuppressedBeforeTheSectionAndSketchBackedBodiesAreKept()
    {
        var folder = TestModels.NewFolder();
        // Writes the part files that trial.SLDASM references.
        TestModels.Gearbox(folder);
        // A small box whose file name carries a version-like suffix; its component is expected to
        // be suppressed before the cut.
        TestModels.Write(folder, "probe V22.3.4.SLDPRT", new { bodies = new[] { TestModels.Box("probe", [0, 0.1, 0], [0.02, 0.12, 0.02]) } });
        // The assembly carries its own box body and two sketches, and that body is the only one
        // the report may keep, typed as sketch-backed.
        var model = TestModels.Write(folder, "trial.SLDASM", new
        {
            components = new[]
            {
                TestModels.Component("shaft-1", "shaft.SLDPRT", [-0.15, 0, 0]),
                TestModels.Component("bearing-1", "bearing.SLDPRT", [-0.06, 0, 0]),
                TestModels.Component("上箱体-1", "上箱体.SLDPRT", [-0.06, 0, 0]),
                TestModels.Component("下箱体-1", "下箱体.SLDPRT", [-0.06, 0, 0]),
                TestModels.Component("probe-1", "probe V22.3.4.SLDPRT", [0, 0, 0]),
            },
            bodies = new[] { TestModels.Box("cut sketch body", [0, 0, 0], [0.01, 0.01, 0.01]) },
            sketches = 2,
        });
        var output = TestModels.NewFolder();

        Assert.Equal(0, TestModels.Run(model, output, "--skip-model-images").ExitCode);

        Assert.Contains("ASSEMBLY.SUPPRESS_EXPERIMENTAL_FOR_CUT.READY", TestModels.Stages(output));
        var report = TestModels.Report(output);
        var body = Assert.Single(report.GetProperty("surfaceBodies").EnumerateArray());
        Assert.Equal("cut sketch body", body.GetProperty("bodyName").GetString());
        Assert.Equal("assembly_surface_body_sketchbacked", body.GetProperty("bodyType").GetString());
        // probe-1 must be missing from the cut's component list while shaft-1 stays in it.
        Assert.DoesNotContain(report.GetProperty("components").EnumerateArray(), b => b.GetProperty("componentName").GetString() == "probe-1");
        Assert.Contains(report.GetProperty("components").EnumerateArray(), b => b.GetProperty("componentName").GetString() == "shaft-1");
    }
}
