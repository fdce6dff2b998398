using System.Globalization;
using SolidWorks.Interop.sldworks;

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
        // Images go into a "model_images" folder under the output folder, and the report records
        // that path.
        Assert.Equal(Path.Combine(output, "model_images"), export.GetProperty("outputDir").GetString());
        var views = export.GetProperty("views").EnumerateArray().ToList();
        foreach (var name in new[] { "front", "back", "top", "bottom", "left", "right", "isometric" })
        {
            var view = Assert.Single(views, v => v.GetProperty("viewName").GetString() == name);
            Assert.True(view.GetProperty("ok").GetBoolean());
            Assert.True(File.Exists(view.GetProperty("outputPath").GetString()));
        }
        // A highlight request yields a view whose name carries the component id, here shaft_1.
        Assert.Contains(views, v => v.GetProperty("viewName").GetString()!.Contains("shaft_1") && v.GetProperty("ok").GetBoolean());
        // A failed image still leaves exit code 0: one bad view fails only its own entry.
        Assert.Contains(views, v => !v.GetProperty("ok").GetBoolean() && v.GetProperty("message").GetString()!.Contains("not supported"));
        var markdown = File.ReadAllText(Path.Combine(output, "sectionBrepReport.md"));
        Assert.Contains("## Model Images", markdown);
        Assert.Contains("- isometric: ok=True", markdown);
    }

    [Fact]
    public void AnUnknownViewOrABadSectionRequestFailsOnlyItsOwnImageAndOffsetsReadTheSameInEveryCulture()
    {
        var folder = TestModels.NewFolder();
        var model = TestModels.Write(folder, "flange.SLDPRT", new { bodies = new[] { TestModels.Tube("flange", [0, 0, 0], 0.02, 0.05, 0.03) } });
        var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // With "," as the decimal mark and "." as the group mark, a culture-aware parse reads
        // "12.5" as 125. The expected 12.5 proves offsets are parsed culture-independently.
        commaCulture.NumberFormat.NumberDecimalSeparator = ",";
        commaCulture.NumberFormat.NumberGroupSeparator = ".";
        // The culture belongs to the thread, so it is put back in finally for tests that run after
        // this one.
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = commaCulture;
        try
        {
            var report = ModelImageExporter.Export(
                new SldWorks(), model, Path.Combine(folder, "images"), ["oblique", "front"], ["front@x", "front@12.5"], 0,
                [], [], [], [], (_, _) => { });

            Assert.Equal(4, report.Views.Count);
            Assert.Contains("Unsupported image view", report.Views[0].Message);
            Assert.True(report.Views[1].Ok);
            Assert.Contains("Invalid section offset", report.Views[2].Message);
            Assert.True(report.Views[3].Ok);
            Assert.Equal(12.5, report.Views[3].SectionOffsetMm);
            // The decimal point becomes "p" in the view name: 12.5 gives "12p5".
            Assert.Equal("section_front_12p5", report.Views[3].ViewName);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void AContextViewLooksAtItsTargetFromTheSideThatItsShownNeighbourDoesNotCover()
    {
        var folder = TestModels.NewFolder();
        var model = TestModels.Gearbox(folder);
        // The sleeve spans x 0..10 and the bearing x 10..30, so the bearing covers the sleeve's +x
        // side. The view direction must therefore have a negative x component.
        var sleeve = new ComponentImageRef { ComponentId = "sleeve_1", InstanceName = "sleeve-1", BBoxMm = [0, 0, 0, 10, 10, 10] };
        var bearing = new ComponentImageRef { ComponentId = "bearing_1", InstanceName = "bearing-1", BBoxMm = [10, 0, 0, 30, 10, 10] };
        var request = new ComponentContextImageRequest
        {
            GroupId = "group", TargetComponentId = "sleeve_1", TargetInstanceName = "sleeve-1",
            TargetComponentPath = Path.Combine(folder, "sleeve.SLDPRT"), ShowComponents = [sleeve], PreserveComponents = [bearing],
        };

        var report = ModelImageExporter.Export(new SldWorks(), model, Path.Combine(folder, "images"), [], [], 0, [], [], [], [request], (_, _) => { });

        var view = Assert.Single(report.Views);
        // The exporter's message is the assertion text, so a failed view shows its reason.
        Assert.True(view.HighlightViewDirectionMm[0] < 0, view.Message);
    }
}
