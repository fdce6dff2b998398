public class ImageExportTests
{
    [Fact]
    public void AnAssemblyRunExportsStandardViewsAndHighlightRequestsIntoModelImages()
    {
        var model = TestModels.Gearbox(TestModels.NewFolder());
        var output = TestModels.NewFolder();

        var run = TestModels.Run(model, output);

        Assert.Equal(0, run.ExitCode);
        var export = TestModels.Report(output).GetProperty("imageExport");
        Assert.Equal(Path.Combine(output, "model_images"), export.GetProperty("outputDir").GetString());
        var views = export.GetProperty("views").EnumerateArray().ToList();
        foreach (var name in new[] { "front", "back", "top", "bottom", "left", "right", "isometric" })
        {
            var view = Assert.Single(views, v => v.GetProperty("viewName").GetString() == name);
            Assert.True(view.GetProperty("ok").GetBoolean());
            Assert.True(File.Exists(view.GetProperty("outputPath").GetString()));
        }
        Assert.Contains(views, v => v.GetProperty("viewName").GetString()!.Contains("shaft_1") && v.GetProperty("ok").GetBoolean());
        Assert.Contains(views, v => !v.GetProperty("ok").GetBoolean() && v.GetProperty("message").GetString()!.Contains("not supported"));
        var markdown = File.ReadAllText(Path.Combine(output, "sectionBrepReport.md"));
        Assert.Contains("## Model Images", markdown);
        Assert.Contains("- isometric: ok=True", markdown);
    }
}
