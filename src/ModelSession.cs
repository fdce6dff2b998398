/*
 * Opens or reuses a SolidWorks model through one application object and reads facts about it for
 * the evidence report. OpenModel yields the ModelDoc2 that the other helpers query: its box, its
 * visible components and their summaries, its own bodies, and counts of sketches and display
 * dimensions from the feature tree. A SHA-256 fingerprint of the model file and its component
 * files is recorded per document path in a shared dictionary. A Win32 helper posts a close message
 * to a leftover save dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

partial class Program
{
    const int V35CurrentSchemaVersion = 35;
    const string V35AlgorithmVersion = "v35-sketch-backed-canonical-section";

    /// <summary>
    /// Null until the first GetSolidWorks call creates it; every later call reuses that same
    /// object.
    /// </summary>
    static SldWorks? solidWorks;
    /// <summary>
    /// Keyed by the document's full path, ignoring case, so two spellings of one path share an
    /// entry; a later fingerprint replaces the earlier one.
    /// </summary>
    static readonly Dictionary<string, string> V31FingerprintsByPath = new(StringComparer.OrdinalIgnoreCase);

    // One SolidWorks application object for the whole run.
    static SldWorks GetSolidWorks() => solidWorks ??= new SldWorks();

    // Activates the document when SolidWorks already has it open; otherwise opens it.
    // Returns true when this call opened the document.
    static bool OpenModel(SldWorks sw, string path, out ModelDoc2 doc)
    {
        var fullPath = Path.GetFullPath(path);
        var activateErrors = 0;
        // Activation goes by file name only, so the active document's full path is compared
        // afterwards, and a same-named document from another folder is not taken as this one.
        if (Safe(() => sw.ActivateDoc3(Path.GetFileName(fullPath), false, (int)swRebuildOnActivation_e.swUserDecision, ref activateErrors)) is ModelDoc2 active
            && string.Equals(Safe(() => active.GetPathName(), ""), fullPath, StringComparison.OrdinalIgnoreCase))
        {
            doc = active;
            return false;
        }

        var errors = 0;
        var warnings = 0;
        // Only .SLDASM opens as an assembly; any other extension is opened as a part.
        var type = Path.GetExtension(fullPath).Equals(".SLDASM", StringComparison.OrdinalIgnoreCase)
            ? swDocumentTypes_e.swDocASSEMBLY
            : swDocumentTypes_e.swDocPART;
        // Opened silently; a null result becomes an exception carrying the error and warning codes
        // OpenDoc6 filled in.
        doc = sw.OpenDoc6(fullPath, (int)type, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings)
            ?? throw new InvalidOperationException($"OpenDoc6 failed for {fullPath}: errors={errors}, warnings={warnings}");
        return true;
    }

    static string GetDocumentFullName(ModelDoc2 doc) => Safe(() => doc.GetPathName(), "") ?? "";

    // Model box in mm: the visible components of an assembly, the bodies of a part.
    static Box GetModelBox(ModelDoc2 doc)
    {
        // When the union of the visible components' boxes is null, an all-zero box is returned
        // instead.
        return doc is AssemblyDoc assembly
            ? UnionComponentBoundingBoxes(VisibleComponents(assembly).ToList()) ?? new Box(0, 0, 0, 0, 0, 0)
            : Union(ComponentEvidenceFor(doc));
    }

    static string FormatBox(Box box) => $"[{string.Join(", ", box.ToArrayRounded())}] mm";

    static IEnumerable<Component2> VisibleComponents(AssemblyDoc assembly)
    {
        // GetComponents(false) lists components at every level, not only top-level ones; the
        // fallbacks passed in treat a component whose suppression or visibility can't be read as
        // suppressed and hidden, so it is dropped.
        return AsObjectArray(Safe(() => assembly.GetComponents(false)))
            .OfType<Component2>()
            .Where(c => !Safe(() => c.IsSuppressed(), true)
                && Safe(() => c.Visible, (int)swComponentVisibilityState_e.swComponentHidden) == (int)swComponentVisibilityState_e.swComponentVisible);
    }

    // SHA-256 of the model file and, for an assembly, of its component files.
    static string CreateV31FingerprintForOpenedDocument(SldWorks sw, ModelDoc2 doc, string path)
    {
        // The model file comes first, then component paths deduplicated and sorted ignoring case,
        // so the hash does not depend on the order SolidWorks lists components.
        var files = new List<string> { path };
        if (doc is AssemblyDoc assembly)
        {
            files.AddRange(AsObjectArray(Safe(() => assembly.GetComponents(false)))
                .OfType<Component2>()
                .Select(c => Safe(() => c.GetPathName(), "") ?? "")
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Files that do not exist are skipped without error, and each one is read whole into
        // memory.
        foreach (var file in files.Where(File.Exists))
        {
            hash.AppendData(File.ReadAllBytes(file));
        }
        // Upper-case hex of the 32-byte digest, 64 characters long.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    // Records the fingerprint of the opened document: a section cache made from another one is not reused.
    static void EnsureV31Versions(ModelDoc2 doc, string fingerprint)
    {
        V31FingerprintsByPath[GetDocumentFullName(doc)] = fingerprint;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string? className, string windowName);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    // A section export that was interrupted can leave SolidWorks' file-name dialog open; close it.
    static void SafeCloseSectionFilenameDialog(SldWorks sw)
    {
        try
        {
            const uint WmClose = 0x0010;
            // Both a localised title and the English one are tried; "#32770" is the Win32 class of
            // standard dialog boxes.
            foreach (var title in new[] { "另存为", "Save As" })
            {
                var window = FindWindow("#32770", title);
                // PostMessage only queues WM_CLOSE and does not wait for the dialog to close.
                if (window != IntPtr.Zero) PostMessage(window, WmClose, IntPtr.Zero, IntPtr.Zero);
            }
        }
        catch
        {
            // No Win32 windows on this host.
        }
    }

    static AssemblyComponentSummary BuildComponentSummary(string name, string path, Box? box, int bodyCount, int faceCount, int cylinderFaceCount)
    {
        var category = ClassifyComponent(name, path);
        // A null box gives an empty BBoxMm; ShouldReviewAssemblyComponent true gives
        // "assembly_context_only", false gives "part_design_required".
        return new AssemblyComponentSummary
        {
            Id = Slug(name),
            InstanceName = name,
            DisplayName = BuildDisplayName(name, path),
            Path = path,
            FileName = Path.GetFileName(path),
            Category = category,
            ReviewScope = ShouldReviewAssemblyComponent(category, name, path) ? "assembly_context_only" : "part_design_required",
            BBoxMm = box?.ToArrayRounded() ?? Array.Empty<double>(),
            BodyCount = bodyCount,
            FaceCount = faceCount,
            CylinderFaceCount = cylinderFaceCount,
        };
    }

    static List<AssemblyComponentSummary> EnumerateRealAssemblyComponents(ModelDoc2 doc, Box assemblyBox)
    {
        // A part yields an empty list; only visible, unsuppressed assembly components are
        // summarised.
        if (doc is not AssemblyDoc assembly) return new List<AssemblyComponentSummary>();
        return VisibleComponents(assembly)
            .Select(component =>
            {
                // Faces are gathered per component, and a face counts as cylindrical when its
                // surface reports IsCylinder.
                var faces = GetBodyFaces(new[] { component });
                return BuildComponentSummary(
                    Safe(() => component.Name2, "") ?? "",
                    Safe(() => component.GetPathName(), "") ?? "",
                    ComponentBoxMmFromSolidWorks(component),
                    GetComponentBodies(component).Count,
                    faces.Count,
                    faces.Count(f => Safe(() => ((Surface)f.Face.GetSurface()).IsCylinder(), false)));
            })
            .ToList();
    }

    static bool IsLocatedInAssembly(AssemblyComponentSummary component, Box assemblyBox)
    {
        // A component without a readable box is never counted as located in the assembly.
        return TryGetComponentBox(component, out var box) && HasOverlappingAabb(box, assemblyBox, 1.0);
    }

    // The document's own bodies: a part's bodies, or the bodies an assembly holds itself.
    static object[] GetSurfaceBodies(ModelDoc2 doc)
    {
        // swAllBodies with false for the visible-only flag, so hidden bodies count too; any other
        // document type gives none.
        const int allBodies = (int)swBodyType_e.swAllBodies;
        return doc switch
        {
            PartDoc part => AsObjectArray(Safe(() => part.GetBodies2(allBodies, false))),
            AssemblyDoc assembly => AsObjectArray(Safe(() => assembly.GetBodies2(allBodies, false))),
            _ => Array.Empty<object>(),
        };
    }

    static IEnumerable<Feature> DocumentFeatures(ModelDoc2 doc)
    {
        // An empty sequence when the document has no first feature.
        return Safe(() => doc.FirstFeature() as Feature) is Feature first ? EnumerateFeatureTree(first) : Enumerable.Empty<Feature>();
    }

    static int CountSketchesInDoc(ModelDoc2 doc)
    {
        // ProfileFeature is the type name SolidWorks gives sketch features.
        return DocumentFeatures(doc).Count(f => Safe(() => f.GetTypeName2(), "") == "ProfileFeature");
    }

    static int CountUserFreeDimensions(ModelDoc2 doc)
    {
        var count = 0;
        foreach (var feature in DocumentFeatures(doc))
        {
            // Walks each feature's display dimensions until a null ends the chain, counting every
            // one without any filter.
            for (var dimension = Safe(() => feature.GetFirstDisplayDimension());
                 dimension != null;
                 dimension = Safe(() => feature.GetNextDisplayDimension(dimension)))
            {
                count++;
            }
        }
        return count;
    }

    // Experimental local-feature parts: the V22.3.x sketch/boss/cut trial parts.
    static bool IsExperimentalLocalFeaturePartPath(string path)
    {
        // Matched on the file name without extension, ignoring case, so folder names play no part.
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Contains("V22.3", StringComparison.OrdinalIgnoreCase)
            || name.Contains("experimental", StringComparison.OrdinalIgnoreCase)
            || name.Contains("实验", StringComparison.OrdinalIgnoreCase);
    }

    static string BuildSkippedSectionAttempt(ModelDoc2 doc, string path, AssemblyComponentSummary component, int attemptIndex, string reason)
    {
        // attemptIndex is zero-based: index 0 is written as attempt=1.
        return $"attempt={attemptIndex + 1}; status=SKIPPED; document={Safe(() => doc.GetTitle(), "")}; path={path}; component={component.InstanceName}; reason={reason}";
    }
}
