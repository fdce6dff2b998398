/*
 * Defines a projected box record, chain match result records, and helpers for debug logging and
 * reflective ID lookup. DebugLogChainMatching writes one tagged line to three places:
 * ConsoleOutput's error line, the process error stream, and a log file chosen by
 * ResolveDebugLogPath. TryGetIdLikeProperty scans the public properties of any object and returns
 * the first readable int whose name matches an ID pattern.
 */
namespace SwxSectionScraper;

internal sealed record ProjectedBox(
    double MinU,
    double MaxU,
    double MinV,
    double MaxV,
    double MinDepth,
    double MaxDepth)
{
    /// <summary>
    /// Negative extents clamp to zero, so an inverted box such as MinU 5 and MaxU 3 gives an area
    /// of 0 rather than a negative value.
    /// </summary>
    public double Area => Math.Max(0.0, MaxU - MinU) * Math.Max(0.0, MaxV - MinV);
}

internal sealed record ChainMatchResult(
    bool Matched,
    InteropSketchChain? MatchedChain,
    double Score);

internal sealed record SectionSketchExtractionResult(
    IReadOnlyList<InteropSketchChain> SketchCandidates);

internal static class EdgeChainMatching
{
    internal static ChainMatchResult MatchChainForIntersection(
        IReadOnlyList<object?> intersectionEdges)
    {
        return new ChainMatchResult(
            Matched: false,
            MatchedChain: null,
            Score: 0.0);
    }

    internal static ProjectedBox? TryBuildBoundingBox(object? startPoint, object? endPoint)
    {
        _ = startPoint;
        _ = endPoint;
        return null;
    }

    internal static void DebugLogChainMatching(string tag, string payload)
    {
        var line = $"[v3-match] {tag}: {payload}";
        // Each output has its own try block, so a failure in one, such as an unwritable file,
        // still lets the others write, and no logging error reaches the caller.
        try { ConsoleOutput.ErrorLine(line); } catch { }
        try { Console.Error.WriteLine(line); } catch { }
        try
        {
            // The file copy adds a local timestamp with millisecond precision, and the path is
            // resolved again on every call.
            File.AppendAllText(
                ResolveDebugLogPath(),
                $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    internal static int? TryGetIdLikeProperty(object? target)
    {
        if (target is null)
        {
            return null;
        }

        foreach (var property in target.GetType().GetProperties())
        {
            // ID is matched case-sensitively and ComponentId case-insensitively, so a property
            // named PartId is skipped while PartID or componentid is read.
            if (!property.Name.Contains("ID", StringComparison.Ordinal) &&
                !property.Name.Contains("ComponentId", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Write-only properties and indexers are skipped, since GetValue cannot read them
            // without a getter or index arguments.
            if (!property.CanRead || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            object? value;
            try
            {
                value = property.GetValue(target, null);
            }
            catch
            {
                continue;
            }

            // Only a boxed int counts, so a long or string ID is passed over and the search
            // continues; the order GetProperties returns decides which match wins.
            if (value is int intValue)
            {
                return intValue;
            }
        }

        return null;
    }

    private static string ResolveDebugLogPath()
    {
        var envPath = Environment.GetEnvironmentVariable("STEELCAD_DEBUG_LOG");
        // A non-blank environment variable takes priority and its directory is created first; if
        // that throws, the temp-folder default is used instead.
        if (!string.IsNullOrWhiteSpace(envPath))
        {
            try
            {
                var dir = Path.GetDirectoryName(envPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return envPath;
            }
            catch
            {
            }
        }

        return Path.Combine(Path.GetTempPath(), "section_extractor_debug.log");
    }
}

internal sealed record InteropSketchChain;
