/*
 * Builds throwaway JSON model files and runs the built program on them end to end. A test takes a
 * fresh folder, writes models into it from the anonymous shapes that Box, Cylinder, Tube and
 * Component return, then calls Run with the model path, an output folder and flags. Run starts the
 * program's DLL through the dotnet host and returns the exit code with the captured output and
 * error text. Report and Stages then parse the JSON files that the run left in the output folder.
 */
using System.Diagnostics;
using System.Text.Json;

// Model files in the stand-in's format (lengths in metres), written by the tests into their own folders,
// and a runner that starts the built program as a user does.
internal static class TestModels
{
    public static string NewFolder()
    {
        // A GUID in "N" format gives 32 hex digits with no hyphens, so each call gets its own
        // folder under sbe-tests.
        var folder = Path.Combine(Path.GetTempPath(), "sbe-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static object Box(string name, double[] min, double[] max) => new { name, kind = "box", min, max };

    /// <summary>
    /// Cylinders and tubes always have their axis along +x, which is why tests expect x-aligned
    /// section requests.
    /// </summary>
    public static object Cylinder(string name, double[] origin, double radius, double length) =>
        new { name, kind = "cylinder", origin, axis = new[] { 1.0, 0, 0 }, radius, length };

    public static object Tube(string name, double[] origin, double inner, double outer, double length) =>
        new { name, kind = "tube", origin, axis = new[] { 1.0, 0, 0 }, inner, outer, length };

    public static object Component(string name, string file, double[] offset, bool suppressed = false, bool hidden = false) =>
        new { name, file, offset, suppressed, hidden };

    /// <summary>
    /// Overwrites any existing file of that name, which the cache test relies on when it changes
    /// the shaft.
    /// </summary>
    public static string Write(string folder, string fileName, object model)
    {
        var path = Path.Combine(folder, fileName);
        File.WriteAllText(path, JsonSerializer.Serialize(model));
        return path;
    }

    // A shaft in a bearing in the bore of an upper and a lower housing that meet on a split face,
    // a sleeve inside beside the bearing, and one concentric mate.
    public static string Gearbox(string folder)
    {
        // The radii fit together: the 20 mm shaft matches the bore of the bearing and the sleeve,
        // the bearing's 35 mm outer radius matches the seat's bore, and the two housings meet at y
        // = 0.
        Write(folder, "shaft.SLDPRT", new { bodies = new[] { Cylinder("shaft", [0, 0, 0], 0.02, 0.3) } });
        Write(folder, "bearing.SLDPRT", new { bodies = new[] { Tube("bearing", [0, 0, 0], 0.02, 0.035, 0.024) } });
        Write(folder, "sleeve.SLDPRT", new { bodies = new[] { Tube("sleeve", [0, 0, 0], 0.02, 0.028, 0.04) } });
        Write(folder, "上箱体.SLDPRT", new
        {
            bodies = new[]
            {
                Box("top wall", [0, 0.05, -0.09], [0.12, 0.09, 0.09]),
                Box("left flange", [0, 0, -0.09], [0.12, 0.05, -0.05]),
                Box("right flange", [0, 0, 0.05], [0.12, 0.05, 0.09]),
            },
        });
        Write(folder, "下箱体.SLDPRT", new
        {
            bodies = new[]
            {
                Box("bottom wall", [0, -0.09, -0.09], [0.12, -0.05, 0.09]),
                Box("left flange", [0, -0.05, -0.09], [0.12, 0, -0.05]),
                Box("right flange", [0, -0.05, 0.05], [0.12, 0, 0.09]),
                Tube("bearing seat", [0, 0, 0], 0.035, 0.05, 0.12),
            },
        });
        // Housings are placed at x -60 mm, so their 120 mm length is centred on the origin, as the
        // 300 mm shaft placed at -150 mm is.
        return Write(folder, "gearbox.SLDASM", new
        {
            components = new[]
            {
                Component("shaft-1", "shaft.SLDPRT", [-0.15, 0, 0]),
                Component("bearing-1", "bearing.SLDPRT", [-0.06, 0, 0]),
                Component("sleeve-1", "sleeve.SLDPRT", [-0.036, 0, 0]),
                Component("上箱体-1", "上箱体.SLDPRT", [-0.06, 0, 0]),
                Component("下箱体-1", "下箱体.SLDPRT", [-0.06, 0, 0]),
            },
            mates = new[] { new { name = "Concentric1", type = "concentric", alignment = "aligned", a = "shaft-1", b = "bearing-1" } },
        });
    }

    public static (int ExitCode, string Out, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The program's DLL is expected to sit beside the test assembly in its output folder.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SectionBrepExtractor.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill up and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public static JsonElement Report(string outputDir) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(outputDir, "sectionBrepReport.json"))).RootElement;

    /// <summary>
    /// Lists the stage names in the order they appear in the stages array of _boundaryStatus.json.
    /// </summary>
    public static List<string> Stages(string outputDir) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(outputDir, "_boundaryStatus.json"))).RootElement
            .GetProperty("stages").EnumerateArray().Select(s => s.GetProperty("stage").GetString()!).ToList();
}
