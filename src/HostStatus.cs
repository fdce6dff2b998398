using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;

partial class Program
{
    // JSON readers: a missing property, a non-object or the wrong kind gives null / 0 / empty.
    internal static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Values that are not whole numbers or do not fit in an int read as 0, and every caller treats
    /// 0 as "no timeout".
    /// </summary>
    internal static int ReadInt(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var number)
            ? number
            : 0;

    /// <summary>
    /// A missing or unparsable startedAt gives null, so neither timeout check in this file can pass
    /// for it.
    /// </summary>
    internal static DateTimeOffset? ReadNullableDateTimeOffset(JsonElement element, string name) =>
        ReadString(element, name) is { } text &&
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : null;

    // A box in millimetres stored as [minX, minY, minZ, maxX, maxY, maxZ].
    internal static double[] ReadMmBbox(JsonElement element, string name)
    {
        // Fewer than six entries means no box; entries after the sixth are ignored.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() < 6)
        {
            return [];
        }

        var box = new double[6];
        for (var i = 0; i < 6; i++)
        {
            var item = value[i];
            // One non-numeric entry rejects the whole box, so callers never get a partly filled
            // array.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out box[i]))
            {
                return [];
            }
        }

        return box;
    }

    // camelCase because the watchdog reads the status it wrote back by those names
    // ("currentStage", "startedAt").
    internal static JsonSerializerOptions EvidenceJsonOptions() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    // Writes a temp file beside the target, then moves it over the target; false when it could not.
    internal static bool PublishJsonAtomically(string path, string json, Encoding encoding)
    {
        // The random suffix stops two writers from sharing a temp file. Keeping the temp file in
        // the target's folder lets the move replace the target in one step.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, json, encoding);
            // Readers see either the old file or the complete new one, never a half-written one.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch
        {
            // A failure to delete the temp file is swallowed, so this path still returns false.
            try { File.Delete(temp); } catch { }
            return false;
        }
    }

    internal static bool WriteUtf8JsonAtomically(string path, string json) =>
        PublishJsonAtomically(path, json, new UTF8Encoding(false));

    // Retries a write that another process holds open; gives up quietly.
    internal static void QuietWriteAllText(string path, string text, Encoding encoding, int retries)
    {
        // retries counts the attempts after the first, so retries 3 allows up to four writes about
        // 50 ms apart. Only IOException is retried; any other exception, or the last IOException,
        // returns without writing.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.WriteAllText(path, text, encoding);
                return;
            }
            catch (IOException) when (attempt < retries)
            {
                Thread.Sleep(50);
            }
            catch
            {
                return;
            }
        }
    }

    // Without text: the child exporter's own RUNNING status (it carries timeoutMs) is left
    // alone while it is still within that timeout since startedAt.
    // With text: the status is the host's own unchanged placeholder; true tells the caller to
    // refresh it, as long as its stage still says WAITING_EXPORT_COMPLETION.
    internal static bool ShouldLeaveRunningStatusToChildExporter(JsonElement root, DateTimeOffset? startedAt, string? text)
    {
        if (!string.Equals(ReadString(root, "status"), "RUNNING", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (text != null)
        {
            return string.Equals(
                ReadString(root, "stage"),
                "SECTION_B_REP.WAITING_EXPORT_COMPLETION",
                StringComparison.OrdinalIgnoreCase);
        }

        // A missing or zero timeoutMs means the child claimed no window, so the host takes the
        // file over. With timeoutMs 60000, a startedAt 40 s ago is left alone and one 70 s ago is
        // not.
        var timeoutMs = ReadInt(root, "timeoutMs");
        return timeoutMs > 0 &&
            startedAt is { } started &&
            DateTimeOffset.Now - started < TimeSpan.FromMilliseconds(timeoutMs);
    }

    // A section export still RUNNING/WAITING after its timeout (timeoutMs, or the host
    // placeholder's "timeout") since startedAt becomes a fresh BLOCKED status, written over
    // the status file it came from and to the BLOCKED manifest.
    internal static bool TryUpgradeStalledSectionExportToFreshBlocked(
        string runningPath,
        string exportingPath,
        string statusPath,
        string outputDir,
        string partPath)
    {
        try
        {
            // Files are tried in the order exporting, running, status. The first readable
            // non-badge object wins, even when a later file is the one that stalled.
            if (ReadFirstExportStatus(exportingPath, runningPath, statusPath) is not { } export ||
                !IsExportPastTimeout(export.Root))
            {
                return false;
            }

            var now = DateTimeOffset.Now;
            // The node is edited in place, so every other property of the child's status carries
            // over into the BLOCKED record.
            var blocked = export.Node;
            blocked["previousStatus"] = ReadString(export.Root, "status");
            blocked["status"] = "BLOCKED";
            blocked["currentStage"] = "EXPORTER.TIMEOUT_OR_BLOCKED";
            // "stage" is only rewritten when it is already present, so files that carry only
            // currentStage do not gain a stage field.
            if (blocked.ContainsKey("stage"))
            {
                blocked["stage"] = "EXPORTER.TIMEOUT_OR_BLOCKED";
            }

            blocked["part"] = partPath;
            blocked["outputDir"] = outputDir;
            blocked["updatedAt"] = now;
            blocked["blockedAt"] = now;
            blocked["reason"] = "Section export did not finish within its timeout; the host watchdog marked it BLOCKED.";
            var json = blocked.ToJsonString(EvidenceJsonOptions());
            // The result of the manifest write is ignored; only the write back over the source
            // status decides the return value.
            WriteUtf8JsonAtomically(Path.Combine(outputDir, "_blockSectionBrep_exporterTimeout.json"), json);
            return WriteUtf8JsonAtomically(export.Path, json);
        }
        catch
        {
            return false;
        }
    }

    // A child export that is BLOCKED, or RUNNING/WAITING past its timeout, while the section
    // it was making is already saved (the valid marker is on disk) is marked
    // SECTION_FILE_ALREADY_EXISTS / SECTION_BREP.EXPORT_READY in its status file.
    internal static bool TrySalvageStalledChildExport(
        string runningPath,
        string exportingPath,
        string statusPath,
        string outputDir)
    {
        try
        {
            // Without the valid marker nothing is salvaged, however stalled the export looks.
            if (!File.Exists(Path.Combine(outputDir, SectionCacheMarkerName)) ||
                ReadFirstExportStatus(exportingPath, runningPath, statusPath) is not { } export)
            {
                return false;
            }

            var status = ReadString(export.Root, "status");
            var stalled = string.Equals(status, "BLOCKED", StringComparison.OrdinalIgnoreCase) ||
                IsExportPastTimeout(export.Root);
            if (!stalled)
            {
                return false;
            }

            var now = DateTimeOffset.Now;
            var salvaged = export.Node;
            salvaged["previousStatus"] = status;
            salvaged["status"] = "SECTION_FILE_ALREADY_EXISTS";
            salvaged["currentStage"] = "SECTION_BREP.EXPORT_READY";
            if (salvaged.ContainsKey("stage"))
            {
                salvaged["stage"] = "SECTION_B_REP.EXPORT_READY";
            }

            salvaged["updatedAt"] = now;
            salvaged["salvagedAt"] = now;
            return WriteUtf8JsonAtomically(export.Path, salvaged.ToJsonString(EvidenceJsonOptions()));
        }
        catch
        {
            return false;
        }
    }

    // Timeline pre-flight: each status file is the newest file named like it
    // ("_runningV31.json", "_runningV31.<name>.json", ...) whose part/inputPath, when it
    // has one, is this model. True when any of the three paths changed.
    internal static bool TryBestEffortTimelineEffectiveNames(
        string partPath,
        string outputDir,
        ref string runningPath,
        ref string exportingPath,
        ref string statusPath)
    {
        var effectiveRunning = EffectiveStatusFile(runningPath);
        var effectiveExporting = EffectiveStatusFile(exportingPath);
        var effectiveStatus = EffectiveStatusFile(statusPath);
        // Compared before the assignments below, because those overwrite the ref parameters.
        var changed = effectiveRunning != runningPath ||
            effectiveExporting != exportingPath ||
            effectiveStatus != statusPath;
        runningPath = effectiveRunning;
        exportingPath = effectiveExporting;
        statusPath = effectiveStatus;
        return changed;

        string EffectiveStatusFile(string path)
        {
            try
            {
                if (!Directory.Exists(outputDir))
                {
                    return path;
                }

                // "_runningV31.json" gives the pattern "_runningV31*.json", which also matches the
                // bare name itself.
                var pattern = Path.GetFileNameWithoutExtension(path) + "*" + Path.GetExtension(path);
                // When no file matches or belongs to this model, the given path comes back
                // unchanged.
                return Directory.EnumerateFiles(outputDir, pattern)
                    .Where(BelongsToThisModel)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault() ?? path;
            }
            catch
            {
                return path;
            }
        }

        bool BelongsToThisModel(string file)
        {
            try
            {
                var root = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(file));
                var owner = ReadString(root, "part") ?? ReadString(root, "inputPath");
                // A file with neither part nor inputPath counts as this model's. A file that
                // cannot be read or parsed never does.
                return owner == null || string.Equals(
                    Path.GetFullPath(owner),
                    Path.GetFullPath(partPath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    // True when a section export status says RUNNING/WAITING and its timeout has run out since it started.
    static bool IsExportPastTimeout(JsonElement root)
    {
        // A missing status becomes empty, so the comparisons below cannot throw.
        var status = ReadString(root, "status") ?? "";
        var inProgress = status.Equals("RUNNING", StringComparison.OrdinalIgnoreCase) ||
            status.StartsWith("WAITING", StringComparison.OrdinalIgnoreCase);
        var timeoutMs = ReadInt(root, "timeoutMs");
        // A positive timeoutMs wins; "timeout" is only the fallback and is also read as
        // milliseconds.
        if (timeoutMs <= 0)
        {
            timeoutMs = ReadInt(root, "timeout");
        }

        return inProgress &&
            timeoutMs > 0 &&
            ReadNullableDateTimeOffset(root, "startedAt") is { } started &&
            DateTimeOffset.Now - started > TimeSpan.FromMilliseconds(timeoutMs);
    }

    // The first of the given status files that exists and holds a JSON object (quality badges
    // skipped, as the watchdog does); null when there is none.
    static (string Path, JsonElement Root, JsonObject Node)? ReadFirstExportStatus(params string[] paths)
    {
        foreach (var path in paths)
        {
            // Any failure on one file, such as a lock or bad JSON, moves on to the next path.
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                var text = File.ReadAllText(path);
                // A file holding an array, a scalar or malformed JSON is passed over and does not
                // end the search.
                if (JsonNode.Parse(text) is not JsonObject node)
                {
                    continue;
                }

                // The text is parsed twice: the JsonElement is for reading, the JsonObject for
                // editing and writing back.
                var root = JsonSerializer.Deserialize<JsonElement>(text);
                if (string.Equals(ReadString(root, "status"), "QUALITY_BADGE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return (path, root, node);
            }
            catch
            {
            }
        }

        return null;
    }
}
