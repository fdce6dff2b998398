/*
 * Drives a running SolidWorks session to turn one part or assembly into a set of JPG images,
 * recording every attempt in a report. Export opens or activates the model and switches a
 * shaded-face highlight preference on for the whole run. It then works in a fixed order: plain
 * named views, component highlights, interface highlights, feature face highlights, grouped
 * component-context images, and finally section views. Every routine shares the same open
 * document, its selection set, the active view's camera and, for assemblies, component visibility.
 * The highlight, context and section routines clear what they selected, created or hid before
 * returning, so each image starts from the same visible model. Failures are caught per image or
 * per context group, and the preference is restored in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// Holds no per-run state of its own. The open document, its selection and its component visibility
/// are the shared state that every method below reads and changes.
/// </summary>
internal static class ModelImageExporter
{
    private const int PartDocType = (int)swDocumentTypes_e.swDocPART;
    private const int AssemblyDocType = (int)swDocumentTypes_e.swDocASSEMBLY;
    /// <summary>
    /// Combined as Silent | ReadOnly for both OpenDoc6 calls, so the model opens without dialogs
    /// and in read-only mode.
    /// </summary>
    private const int Silent = (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
    private const int ReadOnly = (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly;
    /// <summary>
    /// Sleep used by FlushGraphics around highlight saves. Component and context images call it
    /// twice (before drawing the highlight and after saving), so each of those images spends at
    /// least 2 × 650 = 1300 ms asleep. Interface images call it once.
    /// </summary>
    private const int HighlightSettleDelayMs = 650;
    /// <summary>
    /// Stored in the original-visibility map when reading Component2.Visible throws.
    /// RestoreComponentVisibility skips entries holding this value instead of writing an invalid
    /// state back.
    /// </summary>
    private const int UnknownVisibilityState = -1;
    /// <summary>
    /// Raw preference ids passed to the user-preference API. The toggle id below is switched on for
    /// the run and restored at the end. The two integer ids are only read, for the diagnostics log
    /// line.
    /// </summary>
    private const int UseShadedFaceHighlightToggle = 20;
    private const int SelectedFaceShadedHighlightColorPreference = 107;
    private const int HighlightColorPreference = 103;

    /// <summary>
    /// Requested view names are trimmed and looked up case-insensitively, so " Isometric" finds the
    /// isometric spec. Each spec supplies the short name used in file names, plus the named-view
    /// string and view id handed to ShowNamedView2. Several routines fall back to
    /// ViewSpecs["isometric"] by direct indexing, so that key must stay present or they throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, ModelImageViewSpec> ViewSpecs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["front"] = new ModelImageViewSpec("front", "*Front", (int)swStandardViews_e.swFrontView),
        ["back"] = new ModelImageViewSpec("back", "*Back", (int)swStandardViews_e.swBackView),
        ["left"] = new ModelImageViewSpec("left", "*Left", (int)swStandardViews_e.swLeftView),
        ["right"] = new ModelImageViewSpec("right", "*Right", (int)swStandardViews_e.swRightView),
        ["top"] = new ModelImageViewSpec("top", "*Top", (int)swStandardViews_e.swTopView),
        ["bottom"] = new ModelImageViewSpec("bottom", "*Bottom", (int)swStandardViews_e.swBottomView),
        ["isometric"] = new ModelImageViewSpec("isometric", "*Isometric", (int)swStandardViews_e.swIsometricView),
        ["trimetric"] = new ModelImageViewSpec("trimetric", "*Trimetric", (int)swStandardViews_e.swTrimetricView),
        ["dimetric"] = new ModelImageViewSpec("dimetric", "*Dimetric", (int)swStandardViews_e.swDimetricView)
    };

    /// <summary>
    /// Only these three keys exist, so FindReferencePlane rejects any other section plane key with
    /// an ArgumentException. For each key, the listed feature names are tried in order before
    /// falling back to the plane's position in the feature tree.
    /// </summary>
    private static readonly Dictionary<string, string[]> RefPlaneNameCandidates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["front"] = ["前视基准面", "Front Plane"],
        ["top"] = ["上视基准面", "Top Plane"],
        ["right"] = ["右视基准面", "Right Plane"]
    };

    /// <summary>
    /// Public defaults for callers that build requests. Export does not substitute them: an empty
    /// requestedViews list simply produces no plain view images.
    /// </summary>
    public static List<string> DefaultViewNames { get; } =
    [
        "front", "back", "top", "bottom", "left", "right", "isometric"
    ];

    public static List<string> DefaultSectionViewNames { get; } =
    [
        "front", "top", "right"
    ];

    /// <summary>
    /// Used by Export when a component highlight request carries no views, giving one isometric
    /// highlight image per component.
    /// </summary>
    public static List<string> DefaultHighlightViewNames { get; } =
    [
        "isometric"
    ];

    /// <summary>
    /// Used by the context group export when a request has no views, both for saving images and for
    /// naming failed results.
    /// </summary>
    public static List<string> DefaultContextViewNames { get; } =
    [
        "isometric"
    ];

    /// <summary>
    /// Always returns a report rather than throwing for image problems. An open failure returns
    /// early with Message set. Any exception outside the per-image routines is caught into Message
    /// and Error. requestedViews and requestedSectionViews must be non-null, because ToList runs on
    /// them before the try block. The four highlight and context collections may be null and are
    /// treated as empty. Results are appended to report.Views in request order, one per attempted
    /// image; a context group can add one result per request when it fails.
    /// </summary>
    public static ModelImageExportReport Export(
        SldWorks sw,
        string modelPath,
        string outputDir,
        IReadOnlyCollection<string> requestedViews,
        IReadOnlyCollection<string> requestedSectionViews,
        double sectionOffsetMm,
        IReadOnlyCollection<ComponentHighlightImageRequest> componentHighlightRequests,
        IReadOnlyCollection<InterfaceHighlightImageRequest> interfaceHighlightRequests,
        IReadOnlyCollection<FeatureHighlightImageRequest> featureHighlightRequests,
        IReadOnlyCollection<ComponentContextImageRequest> componentContextRequests,
        Action<string, string> log)
    {
        // Only the four generated family subfolders are deleted, so stale highlight, interface,
        // feature and context images from a previous run cannot mix with this run's. Plain view
        // and section JPGs at the top level of outputDir are left in place. So are images written
        // under a feature request's custom OutputRelativeDirectory.
        Directory.CreateDirectory(outputDir);
        ClearGeneratedImageFamilyDirectory(outputDir, "component_highlights", log);
        ClearGeneratedImageFamilyDirectory(outputDir, "physical_interfaces", log);
        ClearGeneratedImageFamilyDirectory(outputDir, "feature_highlights", log);
        ClearGeneratedImageFamilyDirectory(outputDir, "component_contexts", log);

        // StartedAt and the requested lists are filled before opening the model, so even an early
        // open failure returns a report that states what was asked for.
        var report = new ModelImageExportReport
        {
            Schema = "solidworks_model_image_export_v1",
            ModelPath = modelPath,
            OutputDir = outputDir,
            StartedAt = DateTimeOffset.Now,
            RequestedViews = requestedViews.ToList(),
            RequestedSectionViews = requestedSectionViews.ToList(),
            SectionOffsetMm = sectionOffsetMm
        };

        ModelDoc2? doc = null;
        // Declared outside the try block so the finally block can hand it to
        // RestoreTemporaryUserPreferenceToggle. That method decides from the value itself whether
        // anything needs restoring.
        var shadedFaceHighlightPref = default(TemporaryUserPreferenceToggle);
        try
        {
            // Enabled before the model opens and before any selection is made, so every
            // highlighted image in the run renders with the same preference state. The finally
            // block puts the user's original value back.
            shadedFaceHighlightPref = EnableTemporaryUserPreferenceToggle(sw, UseShadedFaceHighlightToggle, "swUseShadedFaceHighlight", log);
            // For parts, this closes any copy already open at the same path and reopens the file.
            // For assemblies, it reuses an already open document when one can be activated. The
            // errors and warnings come only from OpenDoc6 and stay 0 on the activation path.
            doc = OpenOrActivateModel(sw, modelPath, log, out var errors, out var warnings);
            report.OpenErrors = errors;
            report.OpenWarnings = warnings;
            if (doc is null)
            {
                report.Message = $"OpenDoc6 failed. errors={errors}, warnings={warnings}";
                report.CompletedAt = DateTimeOffset.Now;
                return report;
            }

            // One math utility is shared by every custom camera built in ApplyPreferredObliqueView
            // during this run.
            var mathUtility = sw.GetMathUtility();
            // Built once per run so that every feature request resolves its face#N references
            // against the same numbering. Assemblies get an empty map; feature highlights on them
            // fail their part-document check before the map is read.
            var partFaceRuntimeMap = doc is PartDoc runtimePart ? BuildPartFaceRuntimeMap(runtimePart, log) : new Dictionary<int, Face2>();
            // Removes a section left over from an earlier run so it does not cut the plain
            // overview images. This is skipped when no plain views were requested.
            ClearSectionViewBeforeStandardViews(doc, requestedViews, log);
            foreach (var requestedView in requestedViews)
            {
                report.Views.Add(ExportView(doc, requestedView, outputDir, log));
            }

            // Each component request produces one image per view, defaulting to a single isometric
            // image. Assembly visibility is left untouched for these images.
            foreach (var request in componentHighlightRequests ?? Array.Empty<ComponentHighlightImageRequest>())
            {
                var views = request.Views.Count > 0 ? request.Views : DefaultHighlightViewNames;
                foreach (var requestedView in views)
                {
                    report.Views.Add(ExportHighlightedComponentView(doc, mathUtility, request, requestedView, outputDir, log));
                }
            }

            // Interface views default to "best_oblique". That name is not in ViewSpecs, so the
            // camera direction comes from PreferredDirectionMm. At most three views are taken: a
            // request listing five views exports only its first three. The selection is cleared
            // before each image so faces from the previous image are not still highlighted.
            foreach (var request in interfaceHighlightRequests ?? Array.Empty<InterfaceHighlightImageRequest>())
            {
                var views = request.Views.Count > 0 ? request.Views : new List<string> { "best_oblique" };
                foreach (var requestedView in views.Take(3))
                {
                    ClearNativeSelectionHighlight(doc, log, "before_interface:" + request.InterfaceId);
                    report.Views.Add(ExportHighlightedInterfaceView(sw, doc, mathUtility, request, requestedView, outputDir, log));
                }
            }

            // Feature requests are capped at two views each. A feature listing "front", "top" and
            // "isometric" yields only front and top images.
            foreach (var request in featureHighlightRequests ?? Array.Empty<FeatureHighlightImageRequest>())
            {
                var views = request.Views.Count > 0 ? request.Views : new List<string> { "isometric" };
                foreach (var requestedView in views.Take(2))
                {
                    ClearNativeSelectionHighlight(doc, log, "before_feature:" + request.FeatureId);
                    report.Views.Add(ExportHighlightedFeatureView(sw, doc, mathUtility, partFaceRuntimeMap, request, requestedView, outputDir, log));
                }
            }

            // Requests are grouped case-insensitively by GroupId, or by their sorted
            // show-component signature, or by PlanId. Each group then sets up component visibility
            // once, saves all its images, and restores visibility once.
            foreach (var contextGroup in (componentContextRequests ?? Array.Empty<ComponentContextImageRequest>())
                         .GroupBy(ContextVisibilityGroupKey, StringComparer.OrdinalIgnoreCase))
            {
                report.Views.AddRange(ExportComponentContextGroupViews(doc, mathUtility, contextGroup.ToList(), outputDir, log));
            }

            // Section views run last. Each one creates its own section and removes it again, so
            // the section never leaks into the earlier images.
            foreach (var requestedSectionView in requestedSectionViews)
            {
                ClearNativeSelectionHighlight(doc, log, "before_section:" + requestedSectionView);
                report.Views.Add(ExportSectionView(doc, requestedSectionView, sectionOffsetMm, outputDir, log));
            }

            // Reports the report's SuccessCount over the number of attempted images, for example
            // "Exported 5/7 model images."
            report.Message = $"Exported {report.SuccessCount}/{report.Views.Count} model images.";
        }
        catch (Exception ex)
        {
            // Reached only for failures outside the per-image routines, such as preference or open
            // calls throwing, because each image routine catches its own exceptions into its own
            // result.
            report.Message = "Image export failed: " + ex.Message;
            report.Error = ex.ToString();
        }
        finally
        {
            RestoreTemporaryUserPreferenceToggle(sw, shadedFaceHighlightPref, log);
            report.CompletedAt = DateTimeOffset.Now;
        }

        return report;
    }

    /// <summary>
    /// Deletes a whole generated image family folder, such as outputDir/component_highlights,
    /// together with every file under it. A missing folder is a no-op. A delete failure, for
    /// example a file held open elsewhere, is logged and does not stop the export; any leftover
    /// files then stay next to the new ones.
    /// </summary>
    private static void ClearGeneratedImageFamilyDirectory(
        string outputDir,
        string familyDirectoryName,
        Action<string, string> log)
    {
        var familyDir = Path.Combine(outputDir, familyDirectoryName);
        if (!Directory.Exists(familyDir))
        {
            return;
        }

        try
        {
            Directory.Delete(familyDir, recursive: true);
            log("image_clear_generated_family_dir", familyDir);
        }
        catch (Exception ex)
        {
            log("image_clear_generated_family_dir_failed", familyDir + "; " + ex.Message);
        }
    }

    /// <summary>
    /// Picks the document type from the extension alone: only ".SLDASM" (any case) is treated as an
    /// assembly, and every other extension is opened with the part type. Parts are always
    /// force-reopened. Assemblies first try ActivateDoc3 with the bare file name as the title and
    /// fall back to OpenDoc6 when activation returns nothing usable or throws. A null return means
    /// the open failed, and Export turns that into an early report.
    /// </summary>
    private static ModelDoc2? OpenOrActivateModel(SldWorks sw, string modelPath, Action<string, string> log, out int errors, out int warnings)
    {
        errors = 0;
        warnings = 0;
        var title = Path.GetFileName(modelPath);
        var isAssembly = Path.GetExtension(modelPath).Equals(".SLDASM", StringComparison.OrdinalIgnoreCase);
        var docType = isAssembly ? AssemblyDocType : PartDocType;
        if (!isAssembly)
        {
            // Closes an existing session copy of the same part before OpenDoc6, so the part is
            // loaded from the file rather than handed back from the session.
            TryCloseOpenPartDocument(sw, modelPath, title, log);
            log("image_open_doc", modelPath + "; force_reopen_part=true");
            return sw.OpenDoc6(modelPath, docType, Silent | ReadOnly, "", ref errors, ref warnings);
        }

        try
        {
            log("image_activate_doc", title);
            var activateErrors = 0;
            // Activation by title matches on the file name only. When the result is not a
            // ModelDoc2, control falls through to OpenDoc6 with the full path.
            if (sw.ActivateDoc3(title, true, (int)swRebuildOnActivation_e.swUserDecision, ref activateErrors) is ModelDoc2 active)
            {
                return active;
            }
        }
        catch (Exception ex)
        {
            log("image_activate_doc_failed", ex.Message);
        }

        log("image_open_doc", modelPath);
        return sw.OpenDoc6(modelPath, docType, Silent | ReadOnly, "", ref errors, ref warnings);
    }

    /// <summary>
    /// Closes the part only when the document activated by its file name really has the same full
    /// path, compared case-insensitively. Two files named bracket.sldprt in different folders share
    /// a title, but the path check leaves the other one open. When GetPathName fails, Safe returns
    /// "" and Path.GetFullPath("") throws. The outer catch then logs it and nothing is closed.
    /// Activation itself still makes that document active.
    /// </summary>
    private static void TryCloseOpenPartDocument(SldWorks sw, string modelPath, string title, Action<string, string> log)
    {
        try
        {
            log("image_force_reopen_part_activate_existing", title);
            var activateErrors = 0;
            if (sw.ActivateDoc3(title, true, (int)swRebuildOnActivation_e.swUserDecision, ref activateErrors) is not IModelDoc2 active)
            {
                log("image_force_reopen_part_no_existing_doc", $"title={title}; activate_errors={activateErrors}");
                return;
            }

            var activePath = Safe(() => active.GetPathName(), "");
            if (!string.Equals(Path.GetFullPath(activePath), Path.GetFullPath(modelPath), StringComparison.OrdinalIgnoreCase))
            {
                log("image_force_reopen_part_skip_close_path_mismatch", $"title={title}; active_path={activePath}");
                return;
            }

            // Closes by the document's own title and falls back to the file name only if GetTitle
            // throws.
            var activeTitle = Safe(() => active.GetTitle(), title);
            sw.CloseDoc(activeTitle);
            log("image_force_reopen_part_closed_existing_doc", $"title={activeTitle}; path={activePath}");
        }
        catch (Exception ex)
        {
            log("image_force_reopen_part_close_existing_failed", $"{title}; {ex.Message}");
        }
    }

    /// <summary>
    /// The result is prefilled from the spec, or from the sanitized raw name when the name is
    /// unknown, so a failed image still carries a readable name. The camera is set with
    /// ShowNamedView2, fitted and redrawn before SaveAs4, and the .jpg extension makes SaveAs4
    /// write an image. For example, "Top " trims to "top" and saves outputDir/top.jpg.
    /// </summary>
    private static ModelImageViewExport ExportView(ModelDoc2 doc, string requestedView, string outputDir, Action<string, string> log)
    {
        var spec = TryNormalizeViewSpec(requestedView);
        var result = new ModelImageViewExport
        {
            ImageKind = "standard_model_view",
            EvidenceFamily = "model_overview",
            EvidencePurpose = "global_shape_overview",
            RequestedView = requestedView,
            ViewName = spec?.Name ?? SanitizeFileName(requestedView),
            SolidWorksNamedView = spec?.NamedView ?? "",
            SolidWorksViewId = spec?.ViewId ?? 0,
            StartedAt = DateTimeOffset.Now
        };

        try
        {
            spec ??= NormalizeViewSpec(requestedView); // an unknown view throws here and fails this image only
            log("image_show_named_view", spec.Name);
            doc.ShowNamedView2(spec.NamedView, spec.ViewId);
            doc.ViewZoomtofit2();
            doc.GraphicsRedraw2();

            // Named after the spec's short name, not the requested text, so "ISOMETRIC" and
            // "isometric" both write isometric.jpg.
            var imageName = SanitizeFileName(spec.Name) + ".jpg";
            var imagePath = Path.Combine(outputDir, imageName);
            int saveErrors = 0, saveWarnings = 0;
            log("image_save_as_jpg", imagePath);
            var saved = doc.SaveAs4(imagePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings);

            // A true return alone is not trusted. The image also has to exist on disk for Ok to be
            // set.
            result.Ok = saved && File.Exists(imagePath);
            result.OutputPath = imagePath;
            result.SaveErrors = saveErrors;
            result.SaveWarnings = saveWarnings;
            result.Message = result.Ok ? "saved" : $"SaveAs4 returned {saved}, file_exists={File.Exists(imagePath)}";
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Message = ex.Message;
            result.Error = ex.ToString();
        }
        finally
        {
            result.CompletedAt = DateTimeOffset.Now;
        }

        return result;
    }

    private static ModelImageViewExport ExportSectionView(
        ModelDoc2 doc,
        string requestedSectionView,
        double offsetMm,
        string outputDir,
        Action<string, string> log)
    {
        // Declared outside the try block so the finally block can log which plane's section it is
        // removing, even when parsing failed and the key is still empty.
        var planeKey = "";
        var result = new ModelImageViewExport
        {
            ImageKind = "section_model_view",
            EvidenceFamily = "model_section",
            EvidencePurpose = "internal_structure_overview",
            RequestedView = requestedSectionView,
            StartedAt = DateTimeOffset.Now
        };

        ModelViewManager? viewManager = null;
        try
        {
            var request = ParseSectionViewRequest(requestedSectionView, offsetMm);
            planeKey = request.PlaneKey;
            // The label from ParseSectionViewRequest is never blank, so the file name takes the
            // form "section_" + label, with the bare plane key only as a guard.
            result.ViewName = string.IsNullOrWhiteSpace(request.Label) ? "section_" + planeKey : "section_" + request.Label;
            result.SectionPlaneKey = planeKey;
            result.SectionOffsetMm = request.OffsetMm;
            result.SectionTarget = request.Target;
            result.SectionReason = request.Reason;
            ClearNativeSelectionHighlight(doc, log, "section_start:" + planeKey);
            viewManager = doc.ModelViewManager
                ?? throw new InvalidOperationException("ModelViewManager is null.");

            log("image_remove_existing_section_view", planeKey);
            // Clears a section that may still be active, so the new section does not combine with
            // or fail against an old one.
            SafeRemoveSectionView(viewManager);
            ClearNativeSelectionHighlight(doc, log, "section_after_remove_existing:" + planeKey);

            // Throws ArgumentException for keys other than front, top or right, which the catch
            // block turns into a failed result.
            var refPlane = FindReferencePlane(doc, planeKey, out var planeName, out var planeSource);
            result.SectionPlaneName = planeName;
            // Holds how the plane was matched only until the final message or an exception message
            // replaces it.
            result.Message = planeSource;
            if (refPlane is null)
            {
                throw new InvalidOperationException("Reference plane not found for section view `" + planeKey + "`.");
            }

            log("image_create_section_view_data", $"{planeKey}; plane={planeName}; offset_mm={request.OffsetMm}; target={request.Target}");
            var data = viewManager.CreateSectionViewData()
                ?? throw new InvalidOperationException("CreateSectionViewData returned null.");
            data.FirstPlane = refPlane;
            // The request offset is in millimetres, while the section data takes metres: 12.5 mm
            // becomes 0.0125.
            data.FirstOffset = request.OffsetMm / 1000.0;
            // Display-only section without a cap, so the part's geometry and feature tree are not
            // changed by the cut.
            data.ShowSectionCap = false;
            data.GraphicsOnlySection = true;
            data.Redraw = true;

            var created = viewManager.CreateSectionView(data);
            if (!created)
            {
                throw new InvalidOperationException("CreateSectionView returned false.");
            }

            // Every section image uses the isometric camera whatever the plane, so the cut face is
            // seen at an angle instead of edge-on.
            var spec = ViewSpecs["isometric"];
            doc.ShowNamedView2(spec.NamedView, spec.ViewId);
            doc.ViewZoomtofit2();
            ClearNativeSelectionHighlight(doc, log, "section_before_save:" + planeKey);

            var imagePath = Path.Combine(outputDir, SanitizeFileName(result.ViewName) + ".jpg");
            int saveErrors = 0, saveWarnings = 0;
            log("image_save_section_jpg", imagePath);
            var saved = doc.SaveAs4(imagePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings);

            result.SolidWorksNamedView = spec.NamedView;
            result.SolidWorksViewId = spec.ViewId;
            result.OutputPath = imagePath;
            result.SaveErrors = saveErrors;
            result.SaveWarnings = saveWarnings;
            result.Ok = saved && File.Exists(imagePath);
            result.Message = result.Ok ? "saved with section plane " + planeName : $"SaveAs4 returned {saved}, file_exists={File.Exists(imagePath)}";
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Message = ex.Message;
            result.Error = ex.ToString();
        }
        finally
        {
            // Removal happens only when the manager was fetched. A parse failure before that point
            // never created a section.
            if (viewManager is not null)
            {
                log("image_remove_section_view", planeKey);
                SafeRemoveSectionView(viewManager);
            }

            try
            {
                doc.GraphicsRedraw2();
            }
            catch
            {
                // ignore optional graphics refresh failures
            }

            result.CompletedAt = DateTimeOffset.Now;
        }

        return result;
    }

    /// <summary>
    /// Leaves assembly visibility untouched and only counts visible components for the report. It
    /// sets a custom camera from PreferredDirectionMm, or the named view, or isometric. It then
    /// selects the whole component with Select4, waits for graphics to settle, draws the native
    /// selection highlight and saves into component_highlights/&lt;id&gt;/&lt;view&gt;.jpg. The
    /// finally block clears the selection, so the next image starts with nothing highlighted. An
    /// unknown view name still names the file, from the sanitized requested text.
    /// </summary>
    private static ModelImageViewExport ExportHighlightedComponentView(
        ModelDoc2 doc,
        object mathUtility,
        ComponentHighlightImageRequest request,
        string requestedView,
        string outputDir,
        Action<string, string> log)
    {
        var spec = TryNormalizeViewSpec(requestedView);
        var viewName = spec?.Name ?? SanitizeFileName(requestedView);
        var result = new ModelImageViewExport
        {
            ImageKind = "assembly_component_highlight_view",
            EvidenceFamily = "assembly_component_position",
            EvidencePurpose = "component_position_and_whole_component_function",
            PositionVisibility = "unobstructed",
            RequestedView = requestedView,
            ViewName = "highlight_" + request.ComponentId + "_" + viewName,
            SolidWorksNamedView = spec?.NamedView ?? "custom_oblique",
            SolidWorksViewId = spec?.ViewId ?? 0,
            HighlightPlanId = request.PlanId,
            HighlightComponentId = request.ComponentId,
            HighlightComponentInstanceName = request.InstanceName,
            HighlightComponentDisplayName = request.DisplayName,
            HighlightViewDirectionMm = request.PreferredDirectionMm.ToList(),
            ContextShownComponentCount = 0,
            StartedAt = DateTimeOffset.Now
        };

        try
        {
            // FindComponent returns null for part documents, so component highlights on a part
            // fail here.
            var component = FindComponent(doc, request)
                ?? throw new InvalidOperationException("Component instance not found: " + request.InstanceName);

            if (doc is AssemblyDoc assemblyForVisibilityCount)
            {
                result.ContextShownComponentCount = CountVisibleAssemblyComponents(assemblyForVisibilityCount);
                log("image_component_highlight_visibility_preserved", $"{request.ComponentId}; mode=whole_assembly_preserved; visible_components={result.ContextShownComponentCount}; hidden_by_exporter=0");
            }

            // Returns false when fewer than three direction values are given, and in that case the
            // named or isometric view is used instead.
            var customObliqueApplied = ApplyPreferredObliqueView(doc, mathUtility, request.PreferredDirectionMm, log, request.ComponentId);
            if (!customObliqueApplied)
            {
                var selectedSpec = spec ?? ViewSpecs["isometric"];
                doc.ShowNamedView2(selectedSpec.NamedView, selectedSpec.ViewId);
            }

            doc.ViewZoomtofit2();
            doc.GraphicsRedraw2();

            // Clears any earlier selection first. Select4 with append false then leaves only this
            // component selected.
            doc.ClearSelection2(true);
            var selectionMgr = doc.SelectionManager as SelectionMgr
                ?? throw new InvalidOperationException("SelectionManager is null.");
            var selectData = selectionMgr.CreateSelectData()
                ?? throw new InvalidOperationException("CreateSelectData returned null.");

            log("image_select_component_for_highlight", $"{request.InstanceName}; view={viewName}; custom_oblique_view_applied={customObliqueApplied}");
            var selected = component.Select4(false, selectData, false);
            if (!selected)
            {
                throw new InvalidOperationException("Select4 returned false for component `" + request.InstanceName + "`.");
            }

            LogComponentSelectionDiagnostics(doc, component, request.InstanceName, request.ComponentPath, log, "highlight:" + request.ComponentId + ":after_select4");
            // Redraws, sleeps 650 ms and redraws again, so the selection highlight is fully drawn
            // before DrawHighlightedItems and SaveAs4 run.
            FlushGraphics(doc, log, "highlight:" + request.ComponentId + ":before_final_highlight", HighlightSettleDelayMs);
            var nativeDrawn = DrawNativeSelectionHighlight(doc, log, "highlight:" + request.ComponentId);
            LogComponentSelectionDiagnostics(doc, component, request.InstanceName, request.ComponentPath, log, "highlight:" + request.ComponentId + ":before_save");

            var componentOutputDir = Path.Combine(outputDir, "component_highlights", SanitizeFileName(request.ComponentId));
            Directory.CreateDirectory(componentOutputDir);
            var imagePath = Path.Combine(componentOutputDir, SanitizeFileName(viewName) + ".jpg");
            int saveErrors = 0, saveWarnings = 0;
            log("image_save_component_highlight_jpg", imagePath);
            var saved = doc.SaveAs4(imagePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings);

            // Sleeps another 650 ms after the save, before the finally block clears the selection.
            FlushGraphics(doc, log, "highlight:" + request.ComponentId + ":after_save_settle", HighlightSettleDelayMs);

            result.Ok = saved && File.Exists(imagePath);
            result.OutputPath = imagePath;
            result.SaveErrors = saveErrors;
            result.SaveWarnings = saveWarnings;
            result.Message = result.Ok
                ? $"saved in the unchanged assembly visibility state with whole component selected using SolidWorks native selection highlight immediately before JPG export; custom_oblique_view_applied={customObliqueApplied}; native_highlight_drawn={nativeDrawn}; hidden_by_exporter=0; model not saved"
                : $"SaveAs4 returned {saved}, file_exists={File.Exists(imagePath)}";
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Message = ex.Message;
            result.Error = ex.ToString();
        }
        finally
        {
            ClearNativeSelectionHighlight(doc, log, "after_component:" + request.ComponentId);
            try
            {
                doc.GraphicsRedraw2();
            }
            catch
            {
                // ignore optional graphics refresh failures
            }

            result.CompletedAt = DateTimeOffset.Now;
        }

        return result;
    }

    /// <summary>
    /// Unwraps the request into the instance name and path used by the general lookup.
    /// </summary>
    private static Component2? FindComponent(ModelDoc2 doc, ComponentHighlightImageRequest request)
    {
        return FindComponent(doc, request.InstanceName, request.ComponentPath);
    }

    /// <summary>
    /// Counts every component that GetComponents(false) returns, not only top-level ones, whose
    /// Visible value is anything but hidden. Components whose visibility read throws are not
    /// counted.
    /// </summary>
    private static int CountVisibleAssemblyComponents(AssemblyDoc assembly)
    {
        var count = 0;
        foreach (var component in (assembly.GetComponents(false) as object[] ?? Array.Empty<object>())
                     .OfType<Component2>())
        {
            try
            {
                if (component.Visible != (int)swComponentVisibilityState_e.swComponentHidden)
                {
                    count++;
                }
            }
            catch
            {
                // ignore components that refuse visibility reads
            }
        }

        return count;
    }

    /// <summary>
    /// Hides everything except the target set. Each component's prior state is recorded in
    /// originalVisibility before it is changed, so RestoreComponentVisibility can undo it. A show
    /// ref matches the component itself, its descendants and its ancestors by name. For example,
    /// showing "Sub-1/Bolt-1" keeps both "Sub-1/Bolt-1" and its parent "Sub-1" visible, while
    /// "Sub-1/Nut-1" is hidden unless a preserve ref matches it. Show wins over preserve, and
    /// preserved components keep whatever state they had. Returns shown, preserved and hidden
    /// counts.
    /// </summary>
    private static ComponentVisibilityIsolationStats ApplyComponentVisibilityIsolation(
        ModelDoc2 doc,
        AssemblyDoc assembly,
        IReadOnlyCollection<ComponentImageRef> showComponents,
        IReadOnlyCollection<ComponentImageRef> preserveComponents,
        IDictionary<Component2, int> originalVisibility)
    {
        var components = (assembly.GetComponents(false) as object[] ?? Array.Empty<object>())
            .OfType<Component2>()
            .ToList();
        var shownKeys = showComponents
            .Select(component => (component.InstanceName, component.ComponentPath))
            .ToList();
        var preserveKeys = preserveComponents
            .Select(component => (component.InstanceName, component.ComponentPath))
            .DistinctBy(key => key.InstanceName + "::" + key.ComponentPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var shown = 0;
        var preserved = 0;
        var hidden = 0;

        foreach (var component in components)
        {
            var originalState = UnknownVisibilityState;
            try
            {
                originalState = component.Visible;
            }
            catch
            {
                // If SolidWorks refuses a visibility read, still apply the same deterministic isolation state.
            }
            // Recorded even when the read failed, as -1, which the restore step skips.
            originalVisibility[component] = originalState;

            // Checked against every show ref for every component, so the cost grows with
            // components × refs.
            var keep = shownKeys.Any(key => SameComponentHierarchyRef(component, key.InstanceName, key.ComponentPath));
            if (keep)
            {
                // Keep the actual component and its hierarchy visible.
                component.Visible = (int)swComponentVisibilityState_e.swComponentVisible;
                shown++;
                continue;
            }

            var connectedContext = preserveKeys.Any(key => SameComponentHierarchyRef(component, key.InstanceName, key.ComponentPath));
            if (connectedContext)
            {
                preserved++;
            }
            else
            {
                component.Visible = (int)swComponentVisibilityState_e.swComponentHidden;
                hidden++;
            }
        }

        return new ComponentVisibilityIsolationStats(shown, preserved, hidden);
    }

    /// <summary>
    /// Changes far less than the isolation variant: only show-matched components are made visible
    /// and only hide-matched ones are hidden. Everything else keeps its current state. Precedence
    /// is show, then preserve, then hide, so a component listed both as preserved and as a blocker
    /// stays as it was. Every component's prior state is still recorded, so restoring writes back
    /// even the ones that were not touched.
    /// </summary>
    private static ComponentVisibilityIsolationStats ApplySelectiveComponentVisibility(
        AssemblyDoc assembly,
        IReadOnlyCollection<ComponentImageRef> showComponents,
        IReadOnlyCollection<ComponentImageRef> preserveComponents,
        IReadOnlyCollection<ComponentImageRef> hideComponents,
        IDictionary<Component2, int> originalVisibility)
    {
        var components = (assembly.GetComponents(false) as object[] ?? Array.Empty<object>())
            .OfType<Component2>()
            .ToList();
        var shownKeys = showComponents
            .Select(component => (component.InstanceName, component.ComponentPath))
            .ToList();
        var preserveKeys = preserveComponents
            .Select(component => (component.InstanceName, component.ComponentPath))
            .DistinctBy(key => key.InstanceName + "::" + key.ComponentPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var requestedHideKeys = hideComponents
            .Select(component => (component.InstanceName, component.ComponentPath))
            .DistinctBy(key => key.InstanceName + "::" + key.ComponentPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var shown = 0;
        var preservedConnected = 0;
        var hiddenBlockers = 0;

        foreach (var component in components)
        {
            var originalState = UnknownVisibilityState;
            try
            {
                originalState = component.Visible;
            }
            catch
            {
                // A failed visibility read must not stop the isolation.
            }
            // Recorded before any decision, including for components that end up untouched.
            originalVisibility[component] = originalState;

            var keepTarget = shownKeys.Any(key => SameComponentHierarchyRef(component, key.InstanceName, key.ComponentPath));
            if (keepTarget)
            {
                shown++;
                component.Visible = (int)swComponentVisibilityState_e.swComponentVisible;
                continue;
            }

            var preserveConnected = preserveKeys.Any(key => SameComponentHierarchyRef(component, key.InstanceName, key.ComponentPath));
            if (preserveConnected)
            {
                preservedConnected++;
                continue;
            }

            var explicitBlocker = requestedHideKeys.Any(key => SameComponentHierarchyRef(component, key.InstanceName, key.ComponentPath));
            if (!explicitBlocker)
            {
                continue;
            }

            component.Visible = (int)swComponentVisibilityState_e.swComponentHidden;
            hiddenBlockers++;
        }

        return new ComponentVisibilityIsolationStats(shown, preservedConnected, hiddenBlockers);
    }

    /// <summary>
    /// Writes every recorded state back, including unchanged ones, and skips entries holding -1
    /// from failed reads. Each write has its own catch, so one component refusing does not stop the
    /// others from being restored.
    /// </summary>
    private static void RestoreComponentVisibility(IDictionary<Component2, int> originalVisibility)
    {
        foreach (var item in originalVisibility)
        {
            try
            {
                if (item.Value != UnknownVisibilityState)
                {
                    item.Key.Visible = item.Value;
                }
            }
            catch
            {
                // Restore failures are noncritical for read-only image export runs.
            }
        }
    }

    /// <summary>
    /// Works only on part documents. Face refs are parsed to face#N indices and looked up in the
    /// run-wide part face map. The faces are selected through SelectFeatureFaces, and the native
    /// highlight is drawn immediately before SaveAs4. The output goes to OutputRelativeDirectory
    /// when given, otherwise to feature_highlights/&lt;featureId&gt;, with the file stem taken from
    /// OutputFileStem or the view name. Blank ImageKind, EvidenceFamily or EvidencePurpose on the
    /// request fall back to the part-feature defaults. The finally block clears the selection so
    /// the next feature starts clean.
    /// </summary>
    private static ModelImageViewExport ExportHighlightedFeatureView(
        SldWorks sw,
        ModelDoc2 doc,
        object mathUtility,
        IReadOnlyDictionary<int, Face2> partFaceRuntimeMap,
        FeatureHighlightImageRequest request,
        string requestedView,
        string outputDir,
        Action<string, string> log)
    {
        var spec = TryNormalizeViewSpec(requestedView);
        var viewName = spec?.Name ?? SanitizeFileName(requestedView);
        var result = new ModelImageViewExport
        {
            ImageKind = string.IsNullOrWhiteSpace(request.ImageKind) ? "part_feature_highlight_view" : request.ImageKind,
            EvidenceFamily = string.IsNullOrWhiteSpace(request.EvidenceFamily) ? "part_feature_surface" : request.EvidenceFamily,
            EvidencePurpose = string.IsNullOrWhiteSpace(request.EvidencePurpose) ? "part_feature_and_surface_analysis" : request.EvidencePurpose,
            RequestedView = requestedView,
            ViewName = "feature_highlight_" + request.FeatureId + "_" + viewName,
            SolidWorksNamedView = spec?.NamedView ?? "custom_oblique",
            SolidWorksViewId = spec?.ViewId ?? 0,
            HighlightPlanId = request.PlanId,
            HighlightComponentId = request.ComponentId,
            HighlightComponentInstanceName = request.InstanceName,
            HighlightComponentDisplayName = request.DisplayName,
            HighlightFeatureId = request.FeatureId,
            HighlightFeatureType = request.FeatureType,
            HighlightFaceRefs = request.FaceRefs.ToList(),
            HighlightViewDirectionMm = request.PreferredDirectionMm.ToList(),
            HighlightBlockingFaceRefs = request.BlockingFaceRefs.ToList(),
            StartedAt = DateTimeOffset.Now
        };

        var selectedFaces = new List<Face2>();
        try
        {
            if (doc is not PartDoc)
            {
                throw new InvalidOperationException("Feature highlight images currently require a direct part document.");
            }

            var customObliqueApplied = ApplyPreferredObliqueView(doc, mathUtility, request.PreferredDirectionMm, log, request.FeatureId);
            if (!customObliqueApplied)
            {
                var selectedSpec = spec ?? ViewSpecs["isometric"];
                doc.ShowNamedView2(selectedSpec.NamedView, selectedSpec.ViewId);
            }
            doc.ViewZoomtofit2();
            doc.GraphicsRedraw2();

            doc.ClearSelection2(true);
            // For example, refs "Body1/face#12", "face#3" and "edge#4" resolve to indices 12 and
            // 3. The edge ref parses to 0 and is dropped, and indices missing from the map are
            // logged as partial.
            selectedFaces = ResolvePartFacesByRefs(partFaceRuntimeMap, request.FaceRefs, log, request.FeatureId);
            if (selectedFaces.Count == 0)
            {
                throw new InvalidOperationException("No faces found for feature `" + request.FeatureId + "`.");
            }

            // Returns how many faces actually ended up selected, which may be fewer than resolved.
            // Only zero fails the image.
            var selected = SelectFeatureFaces(doc, selectedFaces, log, request.FeatureId);
            if (selected == 0)
            {
                throw new InvalidOperationException("No faces selected for feature `" + request.FeatureId + "`.");
            }
            LogFeatureHighlightDiagnostics(sw, doc, selected, log, request.FeatureId + "; after_select");

            var nativeDrawn = DrawNativeSelectionHighlight(doc, log, "feature:" + request.FeatureId);
            LogFeatureHighlightDiagnostics(sw, doc, selected, log, request.FeatureId + "; after_draw_highlight");

            // A relative directory such as "parts/p1/faces" has its forward slashes turned into
            // the platform separator and is combined under outputDir. Images written there sit
            // outside the four family folders that Export clears at the start.
            var featureOutputDir = string.IsNullOrWhiteSpace(request.OutputRelativeDirectory)
                ? Path.Combine(outputDir, "feature_highlights", SanitizeFileName(request.FeatureId))
                : Path.Combine(outputDir, request.OutputRelativeDirectory.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(featureOutputDir);
            var outputFileStem = string.IsNullOrWhiteSpace(request.OutputFileStem)
                ? SanitizeFileName(viewName)
                : SanitizeFileName(request.OutputFileStem);
            var imagePath = Path.Combine(featureOutputDir, outputFileStem + ".jpg");
            int saveErrors = 0, saveWarnings = 0;
            log("image_save_feature_highlight_jpg", $"{request.FeatureId}; faces={selected}; path={imagePath}");
            var saved = doc.SaveAs4(imagePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings);
            LogFeatureHighlightDiagnostics(sw, doc, selected, log, request.FeatureId + "; after_save");

            result.Ok = saved && File.Exists(imagePath);
            result.OutputPath = imagePath;
            result.SaveErrors = saveErrors;
            result.SaveWarnings = saveWarnings;
            result.Message = result.Ok
                ? $"saved with runtime B-rep Face2 objects selected immediately before SaveAs4; selected_faces={selected}; custom_oblique_view_applied={customObliqueApplied}; native_highlight_drawn={nativeDrawn}"
                : $"SaveAs4 returned {saved}, file_exists={File.Exists(imagePath)}";
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Message = ex.Message;
            result.Error = ex.ToString();
        }
        finally
        {
            ClearNativeSelectionHighlight(doc, log, "after_feature:" + request.FeatureId);
            result.CompletedAt = DateTimeOffset.Now;
        }

        return result;
    }

    /// <summary>
    /// Works only on assemblies. Both components are found first, so a missing one fails the image
    /// before any visibility is changed. When ShowComponents is non-empty, all other components are
    /// hidden except preserved context, and the prior states are recorded for the finally block to
    /// restore. The camera comes from ResolveInterfaceViewDirection. The contact faces of both
    /// sides are selected, the view zooms to the selection, graphics settle for 650 ms, and the
    /// highlight is drawn before saving to
    /// physical_interfaces/&lt;interfaceId&gt;/&lt;view&gt;.jpg.
    /// </summary>
    private static ModelImageViewExport ExportHighlightedInterfaceView(
        SldWorks sw,
        ModelDoc2 doc,
        object mathUtility,
        InterfaceHighlightImageRequest request,
        string requestedView,
        string outputDir,
        Action<string, string> log)
    {
        var spec = TryNormalizeViewSpec(requestedView);
        var viewName = spec?.Name ?? SanitizeFileName(requestedView);
        var result = new ModelImageViewExport
        {
            ImageKind = "assembly_physical_interface_view",
            EvidenceFamily = "assembly_physical_interface",
            EvidencePurpose = "contact_and_fit_function_analysis",
            PositionVisibility = "interface_isolated",
            RequestedView = requestedView,
            ViewName = "interface_highlight_" + request.InterfaceId + "_" + viewName,
            SolidWorksNamedView = spec?.NamedView ?? "custom_oblique",
            SolidWorksViewId = spec?.ViewId ?? 0,
            HighlightPlanId = request.PlanId,
            HighlightInterfaceId = request.InterfaceId,
            HighlightInterfaceContactKind = request.ContactKind,
            HighlightInterfaceMateRole = request.MateRole,
            HighlightComponentId = request.ComponentA.ComponentId,
            HighlightComponentInstanceName = request.ComponentA.InstanceName,
            HighlightComponentDisplayName = request.ComponentA.DisplayName,
            HighlightInterfaceComponentAId = request.ComponentA.ComponentId,
            HighlightInterfaceComponentAInstanceName = request.ComponentA.InstanceName,
            HighlightInterfaceComponentADisplayName = request.ComponentA.DisplayName,
            HighlightInterfaceComponentBId = request.ComponentB.ComponentId,
            HighlightInterfaceComponentBInstanceName = request.ComponentB.InstanceName,
            HighlightInterfaceComponentBDisplayName = request.ComponentB.DisplayName,
            HighlightFaceRefs = request.FaceARefs.Concat(request.FaceBRefs).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            HighlightViewDirectionMm = request.PreferredDirectionMm.ToList(),
            HighlightInterfaceSourceContactIds = request.SourceContactIds.ToList(),
            HighlightInterfaceAxisMm = request.InterfaceAxisMm.ToList(),
            HighlightInterfaceCenterMm = request.InterfaceCenterMm.ToList(),
            HighlightInterfaceBBoxMm = request.InterfaceBBoxMm.ToList(),
            InterfaceAnalysisPriority = request.AnalysisPriority,
            InterfaceConfidenceTier = request.ConfidenceTier,
            InterfaceEvidencePurpose = request.EvidencePurpose,
            InterfaceTrimmedPatchVerified = request.TrimmedPatchVerified,
            InterfaceVerificationStatus = request.VerificationStatus,
            InterfaceVerificationMethods = request.VerificationMethods.ToList(),
            InterfaceVerificationSampleHits = request.VerificationSampleHits,
            InterfaceVerificationMinDistanceMm = request.VerificationMinDistanceMm,
            InterfaceDisplayMode = request.DisplayMode,
            InterfaceActualAssemblyPosition = request.ActualAssemblyPosition,
            InterfaceNotActualClearance = request.NotActualClearance,
            ContextShownComponentCount = request.ShowComponents.Count,
            StartedAt = DateTimeOffset.Now
        };

        // Filled only when isolation runs. An empty map makes the restore in the finally block a
        // no-op.
        var previousVisibility = new Dictionary<Component2, int>();
        var visibilityApplied = false;
        var visibilityPreserved = 0;
        var visibilityHidden = 0;
        try
        {
            if (doc is not AssemblyDoc assembly)
            {
                throw new InvalidOperationException("Interface highlight images require an assembly document.");
            }

            var componentA = FindComponent(doc, request.ComponentA.InstanceName, request.ComponentA.ComponentPath)
                ?? throw new InvalidOperationException("Component A not found: " + request.ComponentA.InstanceName);
            var componentB = FindComponent(doc, request.ComponentB.InstanceName, request.ComponentB.ComponentPath)
                ?? throw new InvalidOperationException("Component B not found: " + request.ComponentB.InstanceName);
            if (request.ShowComponents.Count > 0)
            {
                var visibility = ApplyComponentVisibilityIsolation(doc, assembly, request.ShowComponents, request.PreserveComponents, previousVisibility);
                visibilityApplied = true;
                visibilityPreserved = visibility.Preserved;
                visibilityHidden = visibility.Hidden;
                log("image_interface_highlight_visibility_applied", $"{request.InterfaceId}; shown={visibility.Shown}; preserved_context={visibility.Preserved}; hidden={visibility.Hidden}");
                // Isolation can leave earlier picks selected, so the selection is cleared before
                // the camera and face selection steps.
                doc.ClearSelection2(true);
                doc.GraphicsRedraw2();
            }

            var customObliqueDirection = ResolveInterfaceViewDirection(request, requestedView);
            // The report records the direction actually used, which replaces the preferred
            // direction copied in the initializer.
            result.HighlightViewDirectionMm = customObliqueDirection.ToList();
            var customObliqueApplied = ApplyPreferredObliqueView(doc, mathUtility, customObliqueDirection, log, request.InterfaceId);
            if (!customObliqueApplied)
            {
                var selectedSpec = spec ?? ViewSpecs["isometric"];
                doc.ShowNamedView2(selectedSpec.NamedView, selectedSpec.ViewId);
            }
            doc.GraphicsRedraw2();

            // Supplied runtime faces take priority. Null entries are dropped and repeated
            // references removed before selection.
            var selectedFaces = request.RuntimeFaces.Count > 0
                ? request.RuntimeFaces.Where(face => face is not null).Distinct().ToList()
                : new List<Face2>();
            if (selectedFaces.Count == 0)
            {
                // Used only when no runtime faces were supplied. Indices are 1-based positions in
                // each component's face enumeration order.
                selectedFaces.AddRange(ResolveAssemblyComponentFaces(componentA, request.FaceAIndices, log, request.InterfaceId + ":A"));
                selectedFaces.AddRange(ResolveAssemblyComponentFaces(componentB, request.FaceBIndices, log, request.InterfaceId + ":B"));
            }
            else
            {
                log("image_resolve_interface_runtime_faces", $"{request.InterfaceId}; faces={selectedFaces.Count}");
            }
            if (selectedFaces.Count == 0)
            {
                throw new InvalidOperationException("No runtime faces resolved for interface `" + request.InterfaceId + "`.");
            }

            var selected = SelectFeatureFaces(doc, selectedFaces, log, "interface:" + request.InterfaceId);
            if (selected == 0)
            {
                throw new InvalidOperationException("No faces selected for interface `" + request.InterfaceId + "`.");
            }

            // Zoom to selection runs after the faces are selected because it frames whatever is
            // currently selected. When it fails, fitting the whole model is the fallback.
            var localZoomed = TryZoomToSelectedInterface(doc, log, request.InterfaceId);
            if (!localZoomed)
            {
                doc.ViewZoomtofit2();
            }
            doc.GraphicsRedraw2();

            LogFeatureHighlightDiagnostics(sw, doc, selected, log, "interface:" + request.InterfaceId + "; after_select");
            FlushGraphics(doc, log, "interface:" + request.InterfaceId + ":before_final_highlight", HighlightSettleDelayMs);
            var nativeDrawn = DrawNativeSelectionHighlight(doc, log, "interface:" + request.InterfaceId);
            LogFeatureHighlightDiagnostics(sw, doc, selected, log, "interface:" + request.InterfaceId + "; after_draw_highlight");

            var interfaceOutputDir = Path.Combine(outputDir, "physical_interfaces", SanitizeFileName(request.InterfaceId));
            Directory.CreateDirectory(interfaceOutputDir);
            var outputFileStem = SanitizeFileName(viewName);
            var imagePath = Path.Combine(interfaceOutputDir, outputFileStem + ".jpg");
            int saveErrors = 0, saveWarnings = 0;
            log("image_save_interface_highlight_jpg", $"{request.InterfaceId}; faces={selected}; path={imagePath}");
            var saved = doc.SaveAs4(imagePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings);

            result.Ok = saved && File.Exists(imagePath);
            result.OutputPath = imagePath;
            result.SaveErrors = saveErrors;
            result.SaveWarnings = saveWarnings;
            result.Message = result.Ok
                ? $"saved physical interface evidence; selected_faces={selected}; source_contacts={request.SourceContactIds.Count}; view_purpose={requestedView}; custom_view={customObliqueApplied}; local_zoom={localZoomed}; native_highlight={nativeDrawn}; actual_assembly_position={request.ActualAssemblyPosition}; not_actual_clearance={request.NotActualClearance}; visibility_context_applied={visibilityApplied}; hidden={visibilityHidden}; preserved_context={visibilityPreserved}; model not saved"
                : $"SaveAs4 returned {saved}, file_exists={File.Exists(imagePath)}";
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Message = ex.Message;
            result.Error = ex.ToString();
        }
        finally
        {
            ClearNativeSelectionHighlight(doc, log, "after_interface:" + request.InterfaceId);
            RestoreComponentVisibility(previousVisibility);
            try
            {
                doc.GraphicsRedraw2();
            }
            catch
            {
                // ignore optional graphics refresh failures
            }
            result.CompletedAt = DateTimeOffset.Now;
        }

        return result;
    }

    /// <summary>
    /// Filters out non-positive and repeated indices, then builds the component's full face map and
    /// picks the wanted faces in request order. For example, indices [3, 3, 0, 7] on a component
    /// with five faces become [3, 7]; only face 3 resolves, and "requested=2; found=1" is logged.
    /// The map is rebuilt on every call, walking all faces of the component each time.
    /// </summary>
    private static List<Face2> ResolveAssemblyComponentFaces(Component2 component, IReadOnlyCollection<int> faceIndices, Action<string, string> log, string scope)
    {
        var wanted = faceIndices.Where(index => index > 0).Distinct().ToList();
        if (wanted.Count == 0)
        {
            return new List<Face2>();
        }

        var map = BuildComponentFaceRuntimeMap(component, log, scope);
        var resolved = wanted.Where(map.ContainsKey).Select(index => map[index]).ToList();
        if (resolved.Count != wanted.Count)
        {
            log("image_resolve_interface_faces_partial", $"{scope}; requested={wanted.Count}; found={resolved.Count}");
        }

        return resolved;
    }

    /// <summary>
    /// Chooses a camera direction by view purpose. "axis_end" looks along the interface axis,
    /// "axis_side" looks perpendicular to it, and "normal_view" looks along the contact normal.
    /// Anything else, including "best_oblique", uses PreferredDirectionMm, or the unnormalized (1,
    /// 1, 1) when fewer than three values exist. A zero-length axis normalizes to [0, 0, 0], which
    /// ApplyPreferredObliqueView rejects, so the caller falls back to a named view.
    /// </summary>
    private static double[] ResolveInterfaceViewDirection(InterfaceHighlightImageRequest request, string requestedView)
    {
        var axis = request.InterfaceAxisMm.Length >= 3 ? NormalizeVector(request.InterfaceAxisMm) : Array.Empty<double>();
        var normal = request.InterfaceNormalMm.Length >= 3 ? NormalizeVector(request.InterfaceNormalMm) : Array.Empty<double>();
        if (requestedView.Equals("axis_end", StringComparison.OrdinalIgnoreCase) && axis.Length >= 3)
        {
            return axis;
        }
        if (requestedView.Equals("axis_side", StringComparison.OrdinalIgnoreCase) && axis.Length >= 3)
        {
            // Avoids crossing the axis with a nearly parallel reference. For axis (0, 1, 0), the
            // dot product 1 exceeds 0.88, so Z is used, and Cross((0, 1, 0), (0, 0, 1)) gives the
            // side direction (1, 0, 0).
            var reference = Math.Abs(Dot(axis, new[] { 0.0, 1.0, 0.0 })) > 0.88
                ? new[] { 0.0, 0.0, 1.0 }
                : new[] { 0.0, 1.0, 0.0 };
            return NormalizeVector(Cross(axis, reference));
        }
        if (requestedView.Equals("normal_view", StringComparison.OrdinalIgnoreCase) && normal.Length >= 3)
        {
            return normal;
        }

        return request.PreferredDirectionMm.Length >= 3 ? NormalizeVector(request.PreferredDirectionMm) : [1.0, 1.0, 1.0];
    }

    /// <summary>
    /// Calls ViewZoomToSelection through late binding on the document extension. It returns true as
    /// soon as the call does not throw, and any exception returns false so the caller fits the
    /// whole model instead.
    /// </summary>
    private static bool TryZoomToSelectedInterface(ModelDoc2 doc, Action<string, string> log, string interfaceId)
    {
        try
        {
            dynamic extension = doc.Extension;
            extension.ViewZoomToSelection();
            log("image_interface_zoom_to_selection", interfaceId);
            return true;
        }
        catch (Exception ex)
        {
            log("image_interface_zoom_to_selection_failed", interfaceId + "; " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Resolves a single 1-based face index on a component by building the full face map.
    /// Non-positive indices and indices beyond the component's face count return null, and a
    /// missing index is logged together with the number of faces available.
    /// </summary>
    private static Face2? ResolveAssemblyComponentFace(Component2 component, int faceIndex, Action<string, string> log, string scope)
    {
        if (faceIndex <= 0)
        {
            return null;
        }

        var map = BuildComponentFaceRuntimeMap(component, log, scope);
        if (!map.TryGetValue(faceIndex, out var face))
        {
            log("image_resolve_interface_face_missing", $"{scope}; face_index={faceIndex}; available={map.Count}");
            return null;
        }

        return face;
    }

    /// <summary>
    /// Numbers faces from 1 continuously across the component's solid bodies, in body order and
    /// then in GetFirstFace/GetNextFace order. For example, a first body with four faces takes 1–4
    /// and the second body starts at 5. Bodies that are not Body2 are skipped without using a
    /// number. A face object that is not Face2 uses a number and stops that body's walk. Requested
    /// indices only line up when they were counted in this same order.
    /// </summary>
    private static Dictionary<int, Face2> BuildComponentFaceRuntimeMap(Component2 component, Action<string, string> log, string scope)
    {
        var map = new Dictionary<int, Face2>();
        var faceIndex = 0;
        foreach (var bodyObject in EnumerateComponentBodies(component))
        {
            if (bodyObject is not Body2 body)
            {
                continue;
            }

            var faceObject = Safe<object?>(() => ((IBody2)body).GetFirstFace(), null);
            while (faceObject is not null)
            {
                faceIndex++;
                if (faceObject is not Face2 face)
                {
                    // The index was already incremented, so numbering for later bodies stays
                    // shifted by this face.
                    break;
                }

                map[faceIndex] = face;
                faceObject = Safe<object?>(() => face.GetNextFace(), null);
            }
        }

        log("image_component_face_runtime_map_built", $"{scope}; faces={map.Count}");
        return map;
    }

    /// <summary>
    /// Calls GetBodies3 through late binding, asking for solid bodies only. Any exception,
    /// including a suppressed or unloaded component, yields an empty array, and then no faces
    /// resolve for that component.
    /// </summary>
    private static object[] EnumerateComponentBodies(Component2 component)
    {
        try
        {
            dynamic dynamicComponent = component;
            object? bodyInfo = null;
            return ToObjectArray(dynamicComponent.GetBodies3((int)swBodyType_e.swSolidBody, out bodyInfo));
        }
        catch
        {
            return Array.Empty<object>();
        }
    }

    /// <summary>
    /// Uses the same 1-based numbering as the component map, across solid bodies from GetBodies2.
    /// The second argument, true, restricts the walk to visible bodies, so hiding a body shifts the
    /// numbers of faces on later bodies.
    /// </summary>
    private static Dictionary<int, Face2> BuildPartFaceRuntimeMap(PartDoc part, Action<string, string> log)
    {
        var map = new Dictionary<int, Face2>();
        var faceIndex = 0;
        foreach (var bodyObject in ToObjectArray(part.GetBodies2((int)swBodyType_e.swSolidBody, true)))
        {
            if (bodyObject is not Body2 body)
            {
                continue;
            }

            var faceObject = Safe<object?>(() => ((IBody2)body).GetFirstFace(), null);
            while (faceObject is not null)
            {
                faceIndex++;
                if (faceObject is not Face2 face)
                {
                    break;
                }

                map[faceIndex] = face;
                faceObject = Safe<object?>(() => face.GetNextFace(), null);
            }
        }

        log("image_part_face_runtime_map_built", $"faces={map.Count}");
        return map;
    }

    /// <summary>
    /// Parses each ref to an index, drops non-positive and repeated ones, and keeps the order of
    /// first appearance. Indices absent from the map are skipped and their count is logged.
    /// </summary>
    private static List<Face2> ResolvePartFacesByRefs(
        IReadOnlyDictionary<int, Face2> partFaceRuntimeMap,
        IReadOnlyCollection<string> faceRefs,
        Action<string, string> log,
        string featureId)
    {
        var wanted = faceRefs
            .Select(ParseFaceIndex)
            .Where(index => index > 0)
            .Distinct()
            .ToList();
        if (wanted.Count == 0)
        {
            return new List<Face2>();
        }

        var selected = new List<Face2>();
        foreach (var index in wanted)
        {
            if (partFaceRuntimeMap.TryGetValue(index, out var face))
            {
                selected.Add(face);
            }
        }

        var missing = wanted.Count - selected.Count;
        if (missing > 0)
        {
            log("image_resolve_runtime_feature_faces_partial", $"{featureId}; found={selected.Count}; missing={missing}");
        }

        return selected;
    }

    /// <summary>
    /// Tries three ways to select the faces, each used only when the previous one selected nothing.
    /// First MultiSelect2 with IDispatch wrappers. Then adding the wrappers to a suspended
    /// selection list. Then Select4 on each face in turn, appending after the first success.
    /// Returns the number of faces selected, for example 0 from the first way and 3 from the
    /// second, giving 3. The window and graphics are redrawn before returning, so the highlight
    /// shows in the next capture.
    /// </summary>
    private static int SelectFeatureFaces(ModelDoc2 doc, IReadOnlyList<Face2> faces, Action<string, string> log, string featureId)
    {
        if (faces.Count == 0)
        {
            return 0;
        }

        // Starts from an empty selection, so the count returned refers only to these faces.
        doc.ClearSelection2(true);
        // May be null when the selection manager is not available, and is passed on unchanged to
        // every selection call.
        var selectData = (doc.SelectionManager as SelectionMgr)?.CreateSelectData();
        // DispatchWrapper makes each array element marshal as an IDispatch pointer, which is the
        // form the multi-select calls expect in their object array.
        var dispatchFaces = BuildFaceDispatchWrappers(faces);
        log("image_feature_face_dispatch_wrappers", $"{featureId}; faces={faces.Count}; wrappers={dispatchFaces.Length}");
        var selected = 0;
        try
        {
            selected = doc.Extension.MultiSelect2(dispatchFaces, false, selectData);
            log("image_multiselect_feature_faces", $"{featureId}; requested={faces.Count}; selected={selected}");
        }
        catch (Exception ex)
        {
            log("image_multiselect_feature_faces_failed", featureId + "; " + ex.Message);
        }

        if (selected <= 0 && doc.SelectionManager is SelectionMgr selectionManager)
        {
            try
            {
                // Suspends the list, adds the faces in one batch and resumes with true. If any
                // step throws, the catch resumes with false, so the list is not left suspended for
                // later calls.
                selectionManager.SuspendSelectionList();
                selected = selectionManager.AddSelectionListObjects(dispatchFaces, selectData);
                selectionManager.ResumeSelectionList2(true);
                log("image_selection_list_feature_faces", $"{featureId}; requested={faces.Count}; selected={selected}");
            }
            catch (Exception ex)
            {
                try
                {
                    selectionManager.ResumeSelectionList2(false);
                }
                catch
                {
                    // ignore resume failures
                }

                log("image_selection_list_feature_faces_failed", featureId + "; " + ex.Message);
            }
        }

        if (selected <= 0)
        {
            foreach (var face in faces)
            {
                // The first successful face starts a new selection, and later faces are appended
                // to it.
                var append = selected > 0;
                var ok = false;
                try
                {
                    if (face is Entity entity)
                    {
                        ok = entity.Select4(append, selectData);
                    }
                }
                catch
                {
                    // Some faces can fail to select directly while still being useful for native highlight.
                }
                if (ok)
                {
                    selected++;
                }
            }
            log("image_select4_feature_faces_fallback", $"{featureId}; requested={faces.Count}; selected={selected}");
        }

        doc.WindowRedraw();
        doc.GraphicsRedraw2();
        return selected;
    }

    /// <summary>
    /// Writes one log line with the active view's display mode, the selection count, the types of
    /// up to the first 12 selected items, and the three preference values. Each part has its own
    /// catch, so a failure in one is recorded inline and the rest are still reported. Nothing in
    /// the document is changed.
    /// </summary>
    private static void LogFeatureHighlightDiagnostics(SldWorks sw, ModelDoc2 doc, int selected, Action<string, string> log, string scope)
    {
        var parts = new List<string> { scope, $"selected={selected}" };

        try
        {
            if ((doc.IActiveView ?? doc.ActiveView as ModelView) is ModelView activeView)
            {
                parts.Add($"display_mode={activeView.DisplayMode}");
            }
            else
            {
                parts.Add("display_mode=<no_active_view>");
            }
        }
        catch (Exception ex)
        {
            parts.Add("display_mode_error=" + ex.Message);
        }

        try
        {
            if (doc.SelectionManager is SelectionMgr selectionManager)
            {
                // Mark -1 counts items selected under any mark. If the read throws, the caller's
                // own count is reported instead.
                var count = Safe(() => selectionManager.GetSelectedObjectCount2(-1), selected);
                parts.Add($"selection_count={count}");
                var types = new List<string>();
                for (var i = 1; i <= Math.Min(count, 12); i++)
                {
                    var type = Safe(() => selectionManager.GetSelectedObjectType3(i, -1), 0);
                    // Shows the enum member name when one exists, otherwise the raw number, for
                    // example "1:<name>(<n>)".
                    var name = Enum.GetName(typeof(swSelectType_e), type) ?? type.ToString();
                    types.Add($"{i}:{name}({type})");
                }
                parts.Add("selection_types=[" + string.Join(",", types) + "]");
            }
            else
            {
                parts.Add("selection_manager=<null>");
            }
        }
        catch (Exception ex)
        {
            parts.Add("selection_diagnostics_error=" + ex.Message);
        }

        try
        {
            parts.Add($"swUseShadedFaceHighlight={sw.GetUserPreferenceToggle(UseShadedFaceHighlightToggle)}");
            parts.Add($"selected_face_shaded_color={sw.GetUserPreferenceIntegerValue(SelectedFaceShadedHighlightColorPreference)}");
            parts.Add($"highlight_color={sw.GetUserPreferenceIntegerValue(HighlightColorPreference)}");
        }
        catch (Exception ex)
        {
            parts.Add("preference_diagnostics_error=" + ex.Message);
        }

        log("image_feature_highlight_diagnostics", string.Join("; ", parts));
    }

    /// <summary>
    /// Wraps the Entity view of each face when the cast works, otherwise the face object itself.
    /// Order and count match the input list.
    /// </summary>
    private static DispatchWrapper[] BuildFaceDispatchWrappers(IReadOnlyList<Face2> faces)
    {
        return faces.Select(static face => face is Entity entity ? new DispatchWrapper(entity) : new DispatchWrapper(face))
            .ToArray();
    }

    /// <summary>
    /// Takes the text after the last "face#", ignoring case, and parses it as an integer.
    /// "Body1/Face#17" gives 17, "face#1/face#9" gives 9, and "face#a" or a ref without the marker
    /// gives 0, which callers drop.
    /// </summary>
    private static int ParseFaceIndex(string faceRef)
    {
        var marker = faceRef.LastIndexOf("face#", StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
        {
            return 0;
        }

        var raw = faceRef[(marker + "face#".Length)..].Trim();
        return int.TryParse(raw, out var value) ? value : 0;
    }

    /// <summary>
    /// Requests that share a key share one visibility setup. An explicit GroupId wins. Otherwise
    /// the key is the show list sorted case-insensitively: show refs [B-1::b.sldprt, A-1::a.sldprt]
    /// give "A-1::a.sldprt|B-1::b.sldprt", so the same set in any order groups together. An empty
    /// show list falls back to the PlanId.
    /// </summary>
    private static string ContextVisibilityGroupKey(ComponentContextImageRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.GroupId))
        {
            return request.GroupId;
        }

        var signature = string.Join("|", request.ShowComponents
            .Select(static c => c.InstanceName + "::" + c.ComponentPath)
            .OrderBy(static v => v, StringComparer.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(signature) ? request.PlanId : signature;
    }

    /// <summary>
    /// Applies visibility once for the whole group. The show set is taken from the first request
    /// only, while preserve and hide sets are the unions over all requests. Each request's target
    /// is then found and saved in each of its views, and the finally block restores visibility and
    /// clears the selection. On a part document, every request gets one failed result. If an
    /// exception escapes mid-group, results already collected stay, and one failed result per
    /// request is appended for every request in the group.
    /// </summary>
    private static List<ModelImageViewExport> ExportComponentContextGroupViews(
        ModelDoc2 doc,
        object mathUtility,
        List<ComponentContextImageRequest> requests,
        string outputDir,
        Action<string, string> log)
    {
        var results = new List<ModelImageViewExport>();
        var representative = requests.FirstOrDefault();
        if (representative is null)
        {
            return results;
        }

        var started = DateTimeOffset.Now;
        if (doc is not AssemblyDoc assembly)
        {
            foreach (var request in requests)
            {
                results.Add(BuildFailedContextResult(request, "isometric", started, "Context isolate images require an assembly document."));
            }

            return results;
        }

        var originalVisibility = new Dictionary<Component2, int>();
        try
        {
            var preserveUnion = requests.SelectMany(request => request.PreserveComponents)
                .DistinctBy(component => component.InstanceName + "::" + component.ComponentPath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var hideUnion = requests.SelectMany(request => request.HideComponents)
                .DistinctBy(component => component.InstanceName + "::" + component.ComponentPath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Visibility is changed only for show and hide matches; everything else stays as the
            // user left it. The group was keyed by show signature unless GroupId was set, and with
            // a GroupId only the first request's show list takes effect.
            var visibility = ApplySelectiveComponentVisibility(assembly, representative.ShowComponents, preserveUnion, hideUnion, originalVisibility);
            log("image_component_context_visibility_applied", $"{representative.GroupId}; mode=hide_blockers_only; targets={requests.Count}; shown={visibility.Shown}; preserved_connected={visibility.Preserved}; requested_blockers={hideUnion.Count}; hidden={visibility.Hidden}");
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();

            foreach (var request in requests)
            {
                var views = request.Views.Count > 0 ? request.Views : DefaultContextViewNames;
                var targetComponent = FindComponent(doc, request.TargetInstanceName, request.TargetComponentPath);
                // A missing target fails only this request, under its first view name. The group's
                // other requests still export.
                if (targetComponent is null)
                {
                    results.Add(BuildFailedContextResult(request, views.FirstOrDefault() ?? "isometric", started, "Target component instance not found: " + request.TargetInstanceName));
                    continue;
                }

                foreach (var requestedView in views)
                {
                    results.Add(SaveComponentContextView(doc, mathUtility, targetComponent, request, requestedView, outputDir, log));
                }
            }
        }
        catch (Exception ex)
        {
            foreach (var request in requests)
            {
                var views = request.Views.Count > 0 ? request.Views : DefaultContextViewNames;
                results.Add(BuildFailedContextResult(request, views.FirstOrDefault() ?? "isometric", started, ex.Message, ex.ToString()));
            }
        }
        finally
        {
            RestoreComponentVisibility(originalVisibility);
            try
            {
                doc.ClearSelection2(true);
                doc.GraphicsRedraw2();
            }
            catch
            {
                // Optional refresh only.
            }
        }

        return results;
    }

    /// <summary>
    /// Saves one context image for a target whose blockers are already hidden by the group. The
    /// view direction is always three values, from the bbox score, a ray test or a fallback, so the
    /// named view applies only when setting the camera fails. Steps: set the camera, fit, select
    /// the target, settle for 650 ms, draw the highlight, save to
    /// component_contexts/&lt;targetId&gt;/&lt;view&gt;.jpg, settle again. The finally block then
    /// clears the selection.
    /// </summary>
    private static ModelImageViewExport SaveComponentContextView(
        ModelDoc2 doc,
        object mathUtility,
        Component2 target,
        ComponentContextImageRequest request,
        string requestedView,
        string outputDir,
        Action<string, string> log)
    {
        var spec = TryNormalizeViewSpec(requestedView);
        var viewName = spec?.Name ?? SanitizeFileName(requestedView);
        var result = new ModelImageViewExport
        {
            ImageKind = "assembly_component_context_isolate_view",
            EvidenceFamily = "assembly_component_position",
            EvidencePurpose = "component_position_and_whole_component_function",
            PositionVisibility = "occluded_context",
            RequestedView = requestedView,
            ViewName = "context_" + request.TargetComponentId + "_" + viewName,
            SolidWorksNamedView = spec?.NamedView ?? "custom_oblique",
            SolidWorksViewId = spec?.ViewId ?? 0,
            HighlightPlanId = request.PlanId,
            HighlightComponentId = request.TargetComponentId,
            HighlightComponentInstanceName = request.TargetInstanceName,
            HighlightComponentDisplayName = request.TargetDisplayName,
            HighlightViewDirectionMm = request.PreferredDirectionMm.ToList(),
            ContextShownComponentCount = doc is AssemblyDoc ctxAssembly ? CountVisibleAssemblyComponents(ctxAssembly) : request.ShowComponents.Count,
            StartedAt = DateTimeOffset.Now
        };

        try
        {
            // May fire ray selections that change the selection set, which is why the selection is
            // cleared again after the camera is set.
            var chosenDirection = ResolveComponentContextViewDirection(doc, target, request, log);
            result.HighlightViewDirectionMm = chosenDirection.ToList();
            var customObliqueApplied = ApplyPreferredObliqueView(doc, mathUtility, chosenDirection, log, request.TargetComponentId);
            if (!customObliqueApplied)
            {
                var selectedSpec = spec ?? ViewSpecs["isometric"];
                doc.ShowNamedView2(selectedSpec.NamedView, selectedSpec.ViewId);
            }

            doc.ViewZoomtofit2();
            doc.GraphicsRedraw2();
            doc.ClearSelection2(true);

            var selectionMgr = doc.SelectionManager as SelectionMgr
                ?? throw new InvalidOperationException("SelectionManager is null.");
            var selectData = selectionMgr.CreateSelectData()
                ?? throw new InvalidOperationException("CreateSelectData returned null.");
            var selected = target.Select4(false, selectData, false);
            if (!selected)
            {
                throw new InvalidOperationException("Select4 returned false for target component `" + request.TargetInstanceName + "`.");
            }

            LogComponentSelectionDiagnostics(doc, target, request.TargetInstanceName, request.TargetComponentPath, log, "context:" + request.TargetComponentId + ":after_select4");
            FlushGraphics(doc, log, "context:" + request.TargetComponentId + ":before_final_highlight", HighlightSettleDelayMs);
            var nativeDrawn = DrawNativeSelectionHighlight(doc, log, "context:" + request.TargetComponentId);
            LogComponentSelectionDiagnostics(doc, target, request.TargetInstanceName, request.TargetComponentPath, log, "context:" + request.TargetComponentId + ":before_save");

            var contextOutputDir = Path.Combine(outputDir, "component_contexts", SanitizeFileName(request.TargetComponentId));
            Directory.CreateDirectory(contextOutputDir);
            var imagePath = Path.Combine(contextOutputDir, SanitizeFileName(viewName) + ".jpg");
            int saveErrors = 0, saveWarnings = 0;
            log("image_save_component_context_jpg", imagePath);
            var saved = doc.SaveAs4(imagePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings);
            FlushGraphics(doc, log, "context:" + request.TargetComponentId + ":after_save_settle", HighlightSettleDelayMs);

            result.Ok = saved && File.Exists(imagePath);
            result.OutputPath = imagePath;
            result.SaveErrors = saveErrors;
            result.SaveWarnings = saveWarnings;
            result.Message = result.Ok
                ? $"saved after selectively hiding detected blockers while preserving connected context using SolidWorks native selection highlight; custom_oblique_view_applied={customObliqueApplied}; native_highlight_drawn={nativeDrawn}; effective_direction=[{FormatVector(chosenDirection)}]; model not saved"
                : $"SaveAs4 returned {saved}, file_exists={File.Exists(imagePath)}";
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Message = ex.Message;
            result.Error = ex.ToString();
        }
        finally
        {
            ClearNativeSelectionHighlight(doc, log, "after_context:" + request.TargetComponentId);
            result.CompletedAt = DateTimeOffset.Now;
        }

        return result;
    }

    /// <summary>
    /// Scores the eight diagonal directions by how much of the target's projected bounding box
    /// stays unhidden by other show or preserve boxes. The clear winner is used when it beats the
    /// worst by more than 8% of max(1, |best|) and not every direction is at least 65% occluded.
    /// For example, best 400 and worst 100 give a spread of 300, over the limit of 32, so the best
    /// is taken. Best 400 and worst 380 are ambiguous, and ray tests decide. When rays hit nothing,
    /// the best bbox direction is used anyway. PreferredDirectionMm matters only when the target
    /// box is missing.
    /// </summary>
    private static double[] ResolveComponentContextViewDirection(
        ModelDoc2 doc,
        Component2 target,
        ComponentContextImageRequest request,
        Action<string, string> log)
    {
        var fallback = request.PreferredDirectionMm.Length >= 3
            ? NormalizeVector(new[] { request.PreferredDirectionMm[0], request.PreferredDirectionMm[1], request.PreferredDirectionMm[2] })
            : NormalizeVector([1.0, 1.0, 1.0]);
        // The target's box comes from the show list, matched first by component id and then by
        // instance name. Without a box of six values, the fallback direction is returned.
        var targetRef = request.ShowComponents.FirstOrDefault(component => component.ComponentId.Equals(request.TargetComponentId, StringComparison.OrdinalIgnoreCase))
            ?? request.ShowComponents.FirstOrDefault(component => component.InstanceName.Equals(request.TargetInstanceName, StringComparison.OrdinalIgnoreCase));
        if (targetRef is null || targetRef.BBoxMm.Length < 6)
        {
            return fallback;
        }

        var targetBox = NormalizeBox(targetRef.BBoxMm);
        if (targetBox.Length < 6)
        {
            return fallback;
        }

        // Hide-listed components are already hidden, so only show and preserve refs count as
        // possible blockers.
        var visibleBlockers = request.ShowComponents
            .Concat(request.PreserveComponents)
            .Where(component => !component.ComponentId.Equals(targetRef.ComponentId, StringComparison.OrdinalIgnoreCase))
            .Where(component => component.BBoxMm.Length >= 6)
            .ToList();

        var candidates = BuildContextObliqueCandidateDirections();
        var bboxScores = candidates
            .Select(direction => ScoreContextDirectionByBBox(targetBox, visibleBlockers, direction))
            .OrderByDescending(score => score.Score)
            .ToList();
        if (bboxScores.Count == 0)
        {
            return fallback;
        }

        var best = bboxScores[0];
        var worst = bboxScores[^1];
        var spread = best.Score - worst.Score;
        var scale = Math.Max(1.0, Math.Abs(best.Score));
        // With scores such as best 10 and worst 10.5 or less, the scale is max(1, 10) = 10 and the
        // limit is 0.8, so a spread of 0.5 counts as ambiguous.
        var hasAmbiguousBBoxChoice = spread <= scale * 0.08 || bboxScores.All(score => score.OcclusionRatio >= 0.65);
        if (!hasAmbiguousBBoxChoice)
        {
            log("image_component_context_bbox_view_selected", $"{request.TargetComponentId}; direction=[{FormatVector(best.Direction)}]; score={Math.Round(best.Score, 3)}; occlusion={Math.Round(best.OcclusionRatio, 3)}");
            return best.Direction;
        }

        var rayDirection = TryChooseComponentContextDirectionByRay(doc, target, request, targetBox, bboxScores, log);
        if (rayDirection.Length >= 3)
        {
            return rayDirection;
        }

        log("image_component_context_bbox_ambiguous_ray_fallback", $"{request.TargetComponentId}; using_bbox_best=[{FormatVector(best.Direction)}]; spread={Math.Round(spread, 3)}");
        return best.Direction;
    }

    /// <summary>
    /// Tests each candidate direction with real ray selections. It fires five rays per direction at
    /// points spread over the target's box and counts how many first hit the target. That is 8 × 5
    /// = 40 rays for the usual candidates. Candidates are ranked by hits and then by bbox score. No
    /// hits at all returns an empty array, and the caller then keeps the bbox choice. Returns empty
    /// when the extension or the selection manager is unavailable.
    /// </summary>
    private static double[] TryChooseComponentContextDirectionByRay(
        ModelDoc2 doc,
        Component2 target,
        ComponentContextImageRequest request,
        double[] targetBoxMm,
        IReadOnlyList<ContextBboxDirectionScore> bboxScores,
        Action<string, string> log)
    {
        if (doc.Extension is null || doc.SelectionManager is not SelectionMgr selectionManager)
        {
            return Array.Empty<double>();
        }

        var unionBox = NormalizeBox(request.ShowComponents
            .Concat(request.PreserveComponents)
            .Where(component => component.BBoxMm.Length >= 6)
            .Select(component => component.BBoxMm)
            .Aggregate(targetBoxMm, UnionTwoBoxes));
        var diagonal = BoxDiagonalMm(unionBox.Length >= 6 ? unionBox : targetBoxMm);
        // The ray radius is in metres and scales with the scene size, clamped to 0.2–3 mm. A 500
        // mm diagonal gives 500 / 1000 × 0.002 = 0.001 m.
        var rayRadius = Math.Max(0.0002, Math.Min(0.003, diagonal / 1000.0 * 0.002));
        // Sources start well outside the scene: at least 1000 mm out, or four diagonals. A 500 mm
        // diagonal gives max(1000, 2000) = 2000 mm.
        var originOffset = Math.Max(1000.0, diagonal * 4.0);
        var rayScores = new List<(double[] Direction, int Hits, int Samples, double BBoxScore)>();

        foreach (var candidate in bboxScores.Select(score => score.Direction))
        {
            var samples = BuildRaySamplePointsOnTargetBox(targetBoxMm, candidate);
            var hits = 0;
            foreach (var sample in samples)
            {
                if (RayFirstHitMatchesTarget(doc, selectionManager, target, request, sample, candidate, originOffset, rayRadius))
                {
                    hits++;
                }
            }

            // The bbox score is looked up by direction; candidates come from the same list, so an
            // exact match always exists.
            rayScores.Add((candidate, hits, samples.Count, bboxScores.First(score => SameDirection(score.Direction, candidate)).Score));
        }

        // Each ray test clears after itself, and this leaves no ray picks behind for the image
        // step.
        try { doc.ClearSelection2(true); } catch { }

        if (rayScores.Count == 0)
        {
            return Array.Empty<double>();
        }

        // Ties on hits are broken by the bbox score. For example, 4/5 hits beat 3/5 hits whatever
        // their bbox scores.
        var ranked = rayScores
            .OrderByDescending(item => item.Hits)
            .ThenByDescending(item => item.BBoxScore)
            .First();
        if (ranked.Hits <= 0)
        {
            log("image_component_context_ray_view_no_target_hits", $"{request.TargetComponentId}; candidates={rayScores.Count}; samples_per_candidate={ranked.Samples}");
            return Array.Empty<double>();
        }

        log("image_component_context_ray_view_selected", $"{request.TargetComponentId}; direction=[{FormatVector(ranked.Direction)}]; target_hits={ranked.Hits}/{ranked.Samples}; bbox_score={Math.Round(ranked.BBoxScore, 3)}");
        return ranked.Direction;
    }

    /// <summary>
    /// Places the ray source originOffsetMm along the camera direction from the sample point and
    /// fires back toward the model, converting mm to the metres SelectByRay takes. The ray selects
    /// faces only. The first selected item's component is compared with the target, and a nested
    /// child or another instance of the same file also counts. Any exception counts as a miss, and
    /// the selection is cleared in the finally block whatever the outcome.
    /// </summary>
    private static bool RayFirstHitMatchesTarget(
        ModelDoc2 doc,
        SelectionMgr selectionManager,
        Component2 target,
        ComponentContextImageRequest request,
        double[] sampleMm,
        double[] cameraDirection,
        double originOffsetMm,
        double rayRadiusM)
    {
        try
        {
            var viewDirection = NormalizeVector(cameraDirection);
            var sourceMm = Add(sampleMm, Mul(viewDirection, originOffsetMm));
            doc.ClearSelection2(true);
            var selectedByRay = doc.Extension.SelectByRay(
                sourceMm[0] / 1000.0,
                sourceMm[1] / 1000.0,
                sourceMm[2] / 1000.0,
                -viewDirection[0],
                -viewDirection[1],
                -viewDirection[2],
                rayRadiusM,
                (int)swSelectType_e.swSelFACES,
                false,
                0,
                0);

            // A false return or an empty selection means the ray reached nothing pickable within
            // the radius.
            if (!selectedByRay || selectionManager.GetSelectedObjectCount2(-1) <= 0)
            {
                return false;
            }

            var selected = selectionManager.GetSelectedObjectsComponent4(1, -1);
            if (selected is Component2 selectedComponent)
            {
                return SameOrChildComponentRef(selectedComponent, target, request.TargetInstanceName, request.TargetComponentPath);
            }

            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { doc.ClearSelection2(true); } catch { }
        }
    }

    /// <summary>
    /// Builds the same right/up/view frame the camera uses and projects the box into it. It returns
    /// five points at the box centre's depth: the middle of the projected rectangle and four points
    /// offset by 30% of each extent. For a projected width of 100 starting at 0, the middle is 50
    /// and the offsets land at 20 and 80. Points are in world millimetres, because u, v and d form
    /// an orthonormal frame.
    /// </summary>
    private static List<double[]> BuildRaySamplePointsOnTargetBox(double[] box, double[] viewDirection)
    {
        var d = NormalizeVector(viewDirection);
        // Switching to Z when the view is within about 23° of Y keeps the cross product from
        // collapsing toward zero. The diagonal candidates have |dot| ≈ 0.577, so they use Y.
        var reference = Math.Abs(Dot(d, new[] { 0.0, 1.0, 0.0 })) > 0.92 ? new[] { 0.0, 0.0, 1.0 } : new[] { 0.0, 1.0, 0.0 };
        var u = NormalizeVector(Cross(reference, d));
        var v = NormalizeVector(Cross(d, u));
        var center = BoxCenter(box);
        var projected = ProjectBoxForContext(box, d);
        var centerDepth = Dot(center, d);
        var uMid = (projected.MinU + projected.MaxU) / 2.0;
        var vMid = (projected.MinV + projected.MaxV) / 2.0;
        var uHalf = (projected.MaxU - projected.MinU) * 0.30;
        var vHalf = (projected.MaxV - projected.MinV) * 0.30;

        double[] Point(double pu, double pv) => Add(Add(Mul(u, pu), Mul(v, pv)), Mul(d, centerDepth));

        return
        [
            Point(uMid, vMid),
            Point(uMid - uHalf, vMid - vHalf),
            Point(uMid - uHalf, vMid + vHalf),
            Point(uMid + uHalf, vMid - vHalf),
            Point(uMid + uHalf, vMid + vHalf)
        ];
    }

    /// <summary>
    /// Projects the target and each blocker onto the plane facing the direction. A blocker counts
    /// only when its depth centre along the direction exceeds the target's, meaning it sits on the
    /// camera side. Each blocker's share of the target area is capped at 1, and so is their sum.
    /// The score is area × (1 − 1.8 × occlusion). Area 200 with occlusion 0.5 scores 20, and full
    /// occlusion scores −160. Occlusion above about 0.56 goes negative, so heavily covered views
    /// rank below any open one.
    /// </summary>
    private static ContextBboxDirectionScore ScoreContextDirectionByBBox(
        double[] targetBox,
        IReadOnlyList<ComponentImageRef> blockers,
        double[] direction)
    {
        var targetProjected = ProjectBoxForContext(targetBox, direction);
        // Floored so that a flat or degenerate target box does not divide by zero.
        var targetArea = Math.Max(1e-9, targetProjected.Area);
        var blockerOcclusion = 0.0;
        foreach (var blocker in blockers)
        {
            var blockerBox = NormalizeBox(blocker.BBoxMm);
            if (blockerBox.Length < 6)
            {
                continue;
            }

            var blockerProjected = ProjectBoxForContext(blockerBox, direction);
            var blockerDepthCenter = (blockerProjected.MinDepth + blockerProjected.MaxDepth) / 2.0;
            var targetDepthCenter = (targetProjected.MinDepth + targetProjected.MaxDepth) / 2.0;
            if (blockerDepthCenter <= targetDepthCenter)
            {
                continue;
            }

            var overlap = OverlapAreaForContext(targetProjected, blockerProjected) / targetArea;
            blockerOcclusion += Math.Min(1.0, overlap);
        }

        blockerOcclusion = Math.Min(1.0, blockerOcclusion);
        var score = targetArea * (1.0 - blockerOcclusion * 1.80);
        return new ContextBboxDirectionScore(direction, score, blockerOcclusion);
    }

    /// <summary>
    /// Returns the eight unit diagonals (±1, ±1, ±1) / √3, each component about ±0.577, in x-outer,
    /// z-inner sign order. Sorting by score is stable, so tied scores keep this order and (−, −, −)
    /// wins over later ties.
    /// </summary>
    private static List<double[]> BuildContextObliqueCandidateDirections()
    {
        var signs = new[] { -1.0, 1.0 };
        var list = new List<double[]>();
        foreach (var x in signs)
        foreach (var y in signs)
        foreach (var z in signs)
        {
            list.Add(NormalizeVector(new[] { x, y, z }));
        }

        return list;
    }

    /// <summary>
    /// Uses the same frame construction as the camera and the ray samples. It projects all eight
    /// corners onto u, v and d and keeps each axis's minimum and maximum, giving a screen rectangle
    /// plus a depth range.
    /// </summary>
    private static ContextProjectedBox ProjectBoxForContext(double[] box, double[] viewDirection)
    {
        var d = NormalizeVector(viewDirection);
        var reference = Math.Abs(Dot(d, new[] { 0.0, 1.0, 0.0 })) > 0.92 ? new[] { 0.0, 0.0, 1.0 } : new[] { 0.0, 1.0, 0.0 };
        var u = NormalizeVector(Cross(reference, d));
        var v = NormalizeVector(Cross(d, u));
        var corners = BoxCornersForContext(box);
        var us = corners.Select(p => Dot(p, u)).ToList();
        var vs = corners.Select(p => Dot(p, v)).ToList();
        var ds = corners.Select(p => Dot(p, d)).ToList();
        return new ContextProjectedBox(us.Min(), us.Max(), vs.Min(), vs.Max(), ds.Min(), ds.Max());
    }

    /// <summary>
    /// Expects the normalized layout [minX, minY, minZ, maxX, maxY, maxZ] and returns all eight
    /// min/max combinations.
    /// </summary>
    private static List<double[]> BoxCornersForContext(double[] box) =>
    [
        [box[0], box[1], box[2]],
        [box[0], box[1], box[5]],
        [box[0], box[4], box[2]],
        [box[0], box[4], box[5]],
        [box[3], box[1], box[2]],
        [box[3], box[1], box[5]],
        [box[3], box[4], box[2]],
        [box[3], box[4], box[5]]
    ];

    /// <summary>
    /// The intersection area of two projected rectangles, zero when they do not overlap. For
    /// example, u[0,10]×v[0,10] and u[5,20]×v[−5,5] overlap in 5 × 5 = 25.
    /// </summary>
    private static double OverlapAreaForContext(ContextProjectedBox a, ContextProjectedBox b)
    {
        var du = Math.Max(0.0, Math.Min(a.MaxU, b.MaxU) - Math.Max(a.MinU, b.MinU));
        var dv = Math.Max(0.0, Math.Min(a.MaxV, b.MaxV) - Math.Max(a.MinV, b.MinV));
        return du * dv;
    }

    /// <summary>
    /// Accepts two opposite corners in any order and reorders them to minima then maxima, ignoring
    /// values past the sixth. [10, 0, 5, 0, 8, 1] becomes [0, 0, 1, 10, 8, 5]. Fewer than six
    /// values give an empty array, which callers treat as "no box".
    /// </summary>
    private static double[] NormalizeBox(double[] box)
        => box.Length < 6
            ? Array.Empty<double>()
            : new[]
            {
                Math.Min(box[0], box[3]), Math.Min(box[1], box[4]), Math.Min(box[2], box[5]),
                Math.Max(box[0], box[3]), Math.Max(box[1], box[4]), Math.Max(box[2], box[5])
            };

    /// <summary>
    /// Used as the Aggregate step seeded with the target box. An invalid side returns the other box
    /// unchanged, so a component with a broken box does not shrink or clear the union.
    /// </summary>
    private static double[] UnionTwoBoxes(double[] a, double[] b)
    {
        var left = NormalizeBox(a);
        var right = NormalizeBox(b);
        if (left.Length < 6)
        {
            return right;
        }

        if (right.Length < 6)
        {
            return left;
        }

        return
        [
            Math.Min(left[0], right[0]), Math.Min(left[1], right[1]), Math.Min(left[2], right[2]),
            Math.Max(left[3], right[3]), Math.Max(left[4], right[4]), Math.Max(left[5], right[5])
        ];
    }

    /// <summary>
    /// Midpoint of a normalized box; an empty array when the box is missing.
    /// </summary>
    private static double[] BoxCenter(double[] box)
        => box.Length >= 6 ? [(box[0] + box[3]) / 2.0, (box[1] + box[4]) / 2.0, (box[2] + box[5]) / 2.0] : Array.Empty<double>();

    /// <summary>
    /// Falls back to 1000 mm when no valid box exists, so ray radius and origin distance still get
    /// usable values.
    /// </summary>
    private static double BoxDiagonalMm(double[] box)
    {
        if (box.Length < 6)
        {
            return 1000.0;
        }

        var dx = box[3] - box[0];
        var dy = box[4] - box[1];
        var dz = box[5] - box[2];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Compares two directions component by component within 1e-6. Callers compare vectors taken
    /// from the same candidate list, so equal directions match exactly.
    /// </summary>
    private static bool SameDirection(double[] a, double[] b)
        => a.Length >= 3 && b.Length >= 3
           && Math.Abs(a[0] - b[0]) < 0.000001
           && Math.Abs(a[1] - b[1]) < 0.000001
           && Math.Abs(a[2] - b[2]) < 0.000001;

    /// <summary>
    /// Decides whether a ray hit belongs to the target. A hit counts when it is the same object, or
    /// matches the requested name and path, or carries the target's own name or a name nested under
    /// it such as "Sub-1/Bolt-1" under "Sub-1". A hit also counts when it comes from the same file
    /// path, so a separate instance of the same part file is treated as a target hit.
    /// </summary>
    private static bool SameOrChildComponentRef(Component2 selectedComponent, Component2 target, string targetInstanceName, string targetComponentPath)
    {
        if (ReferenceEquals(selectedComponent, target))
        {
            return true;
        }

        var selectedName = "";
        var selectedPath = "";
        var targetName = "";
        var targetPath = "";
        try { selectedName = selectedComponent.Name2 ?? ""; } catch { }
        try { selectedPath = selectedComponent.GetPathName() ?? ""; } catch { }
        try { targetName = target.Name2 ?? ""; } catch { }
        try { targetPath = target.GetPathName() ?? ""; } catch { }

        if (SameComponentRef(selectedComponent, targetInstanceName, targetComponentPath))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(targetName)
            && (selectedName.Equals(targetName, StringComparison.OrdinalIgnoreCase)
                || selectedName.StartsWith(targetName + "/", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(targetPath)
               && !string.IsNullOrWhiteSpace(selectedPath)
               && selectedPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a failed result without touching the document. ViewName uses the raw view text
    /// unsanitized, no named view is recorded, and the shown count comes from the request rather
    /// than from a visibility count.
    /// </summary>
    private static ModelImageViewExport BuildFailedContextResult(
        ComponentContextImageRequest request,
        string requestedView,
        DateTimeOffset startedAt,
        string message,
        string error = "")
    {
        return new ModelImageViewExport
        {
            ImageKind = "assembly_component_context_isolate_view",
            EvidenceFamily = "assembly_component_position",
            EvidencePurpose = "component_position_and_whole_component_function",
            PositionVisibility = "occluded_context",
            RequestedView = requestedView,
            ViewName = "context_" + request.TargetComponentId + "_" + requestedView,
            HighlightPlanId = request.PlanId,
            HighlightComponentId = request.TargetComponentId,
            HighlightComponentInstanceName = request.TargetInstanceName,
            HighlightComponentDisplayName = request.TargetDisplayName,
            ContextShownComponentCount = request.ShowComponents.Count,
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.Now,
            Ok = false,
            Message = message,
            Error = error
        };
    }

    /// <summary>
    /// Scans every assembly component, not only top-level ones. It returns the first whose name
    /// matches instanceName (any case) and whose path matches or is blank on either side. Meanwhile
    /// it remembers the first component whose file path alone matches. For example, when no
    /// "Bolt-3" exists but "Bolt-1" comes from the requested file, "Bolt-1" is returned. An empty
    /// instance name therefore finds the first instance of the path. Parts, or a components call
    /// that returns no array, give null.
    /// </summary>
    private static Component2? FindComponent(ModelDoc2 doc, string instanceName, string componentPath)
    {
        if (doc is not AssemblyDoc assembly)
        {
            return null;
        }

        if (assembly.GetComponents(false) is not object[] components)
        {
            return null;
        }

        Component2? fallback = null;
        foreach (var item in components)
        {
            if (item is not Component2 component)
            {
                continue;
            }

            var componentName = "";
            var componentPathText = "";
            try { componentName = component.Name2 ?? ""; } catch { }
            try { componentPathText = component.GetPathName() ?? ""; } catch { }
            if (!string.IsNullOrWhiteSpace(instanceName)
                && componentName.Equals(instanceName, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(componentPath)
                    || string.IsNullOrWhiteSpace(componentPathText)
                    || componentPathText.Equals(componentPath, StringComparison.OrdinalIgnoreCase)))
            {
                return component;
            }

            if (fallback is null
                && !string.IsNullOrWhiteSpace(componentPath)
                && !string.IsNullOrWhiteSpace(componentPathText)
                && componentPathText.Equals(componentPath, StringComparison.OrdinalIgnoreCase))
            {
                fallback = component;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Writes one log line describing up to five selected items. For each it records the selection
    /// type, the owning component found directly or through the selected entity, whether that
    /// component matches the expected name and path, and whether it is the very same object. It
    /// only reads the selection, and a failure is logged instead of thrown.
    /// </summary>
    private static void LogComponentSelectionDiagnostics(
        ModelDoc2 doc,
        Component2 expectedComponent,
        string expectedInstanceName,
        string expectedComponentPath,
        Action<string, string> log,
        string scope)
    {
        try
        {
            if (doc.SelectionManager is not SelectionMgr selectionManager)
            {
                log("image_component_selection_diagnostics", scope + "; selection_manager=null");
                return;
            }

            var count = selectionManager.GetSelectedObjectCount2(-1);
            var diagnostics = new List<string> { $"{scope}; selected_count={count}" };
            for (var i = 1; i <= Math.Min(count, 5); i++)
            {
                var type = 0;
                try { type = selectionManager.GetSelectedObjectType3(i, -1); } catch { }
                Component2? selectedComponent = null;
                try { selectedComponent = selectionManager.GetSelectedObjectsComponent4(i, -1) as Component2; } catch { }

                if (selectedComponent is null)
                {
                    try
                    {
                        var selectedObject = selectionManager.GetSelectedObject6(i, -1);
                        if (selectedObject is Component2 directComponent)
                        {
                            selectedComponent = directComponent;
                        }
                        else if (selectedObject is Entity entity)
                        {
                            selectedComponent = ((IEntity)entity).GetComponent() as Component2;
                        }
                    }
                    catch { }
                }

                var selectedName = "";
                var selectedPath = "";
                try { selectedName = selectedComponent?.Name2 ?? ""; } catch { }
                try { selectedPath = selectedComponent?.GetPathName() ?? ""; } catch { }
                var sameRef = selectedComponent != null && SameComponentRef(selectedComponent, expectedInstanceName, expectedComponentPath);
                var sameObject = false;
                try { sameObject = selectedComponent != null && ReferenceEquals(selectedComponent, expectedComponent); } catch { }
                diagnostics.Add($"item{i}=type:{SelectionTypeName(type)}, component:{selectedName}, same_ref:{sameRef}, same_object:{sameObject}, path:{selectedPath}");
            }

            log("image_component_selection_diagnostics", string.Join("; ", diagnostics));
        }
        catch (Exception ex)
        {
            log("image_component_selection_diagnostics_failed", scope + "; " + ex.Message);
        }
    }

    /// <summary>
    /// Formats a selection type as "&lt;enum name&gt;(&lt;number&gt;)". A number with no enum
    /// member, such as 9999, shows as "9999(9999)".
    /// </summary>
    private static string SelectionTypeName(int selectionType)
    {
        try
        {
            var name = Enum.GetName(typeof(swSelectType_e), selectionType);
            return $"{name ?? selectionType.ToString()}({selectionType})";
        }
        catch
        {
            return selectionType.ToString();
        }
    }

    /// <summary>
    /// A non-blank instance name must match the component name in any case, and the paths must
    /// agree unless either is blank. With a blank instance name, only a non-blank path match
    /// counts. When both are blank, nothing matches.
    /// </summary>
    private static bool SameComponentRef(Component2 component, string instanceName, string componentPath)
    {
        var componentName = "";
        var componentPathText = "";
        try { componentName = component.Name2 ?? ""; } catch { }
        try { componentPathText = component.GetPathName() ?? ""; } catch { }

        if (!string.IsNullOrWhiteSpace(instanceName))
        {
            return componentName.Equals(instanceName, StringComparison.OrdinalIgnoreCase)
                   && (string.IsNullOrWhiteSpace(componentPath)
                       || string.IsNullOrWhiteSpace(componentPathText)
                       || componentPathText.Equals(componentPath, StringComparison.OrdinalIgnoreCase));
        }

        return !string.IsNullOrWhiteSpace(componentPath)
               && !string.IsNullOrWhiteSpace(componentPathText)
               && componentPathText.Equals(componentPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds descendants by name. Instance "Sub-1" also matches "Sub-1/Bolt-1", and the descendant's
    /// path is not checked.
    /// </summary>
    private static bool SameOrChildComponentNameRef(Component2 component, string instanceName, string componentPath)
    {
        if (SameComponentRef(component, instanceName, componentPath))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return false;
        }

        var componentName = "";
        try { componentName = component.Name2 ?? ""; } catch { }
        return componentName.StartsWith(instanceName + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds ancestors too. Instance "Sub-1/Bolt-1" matches the component named "Sub-1", which keeps
    /// the parent subassembly visible when a nested part is shown.
    /// </summary>
    private static bool SameComponentHierarchyRef(Component2 component, string instanceName, string componentPath)
    {
        if (SameOrChildComponentNameRef(component, instanceName, componentPath))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return false;
        }

        var componentName = "";
        try { componentName = component.Name2 ?? ""; } catch { }
        return !string.IsNullOrWhiteSpace(componentName)
               && instanceName.StartsWith(componentName + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects named RefPlane features in feature-tree order. It returns the first plane whose
    /// name matches a candidate, in candidate order. Failing that, it picks by position: the first,
    /// second or third reference plane for front, top or right. With planes renamed "Datum A",
    /// "Datum B" and "Datum C", "top" picks "Datum B". Otherwise it returns null, with source
    /// listing the planes found. The tree walk stops early if moving to the next feature throws.
    /// </summary>
    private static object? FindReferencePlane(ModelDoc2 doc, string planeKey, out string planeName, out string source)
    {
        planeName = "";
        source = "";
        if (!RefPlaneNameCandidates.TryGetValue(planeKey, out var candidates))
        {
            throw new ArgumentException("Unsupported section view `" + planeKey + "`. Supported: " + string.Join(", ", RefPlaneNameCandidates.Keys));
        }

        var refPlanes = new List<(Feature Feature, string Name)>();
        Feature? feature = null;
        try
        {
            feature = doc.FirstFeature() as Feature;
        }
        catch
        {
            feature = null;
        }

        while (feature is not null)
        {
            var typeName = "";
            var name = "";
            try { typeName = feature.GetTypeName2(); } catch { }
            try { name = feature.Name; } catch { }
            if (typeName.Equals("RefPlane", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(name))
            {
                refPlanes.Add((feature, name));
            }

            try
            {
                feature = feature.GetNextFeature() as Feature;
            }
            catch
            {
                break;
            }
        }

        foreach (var candidate in candidates)
        {
            var candidateMatch = refPlanes.FirstOrDefault(p => p.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase));
            if (candidateMatch.Feature is not null)
            {
                return BuildPlaneReturn(candidateMatch.Feature, candidateMatch.Name, "matched_by_name", out planeName, out source);
            }
        }

        // The key already passed the case-insensitive dictionary lookup, so lowering it makes
        // "Front" and "front" choose the same position.
        var index = planeKey.ToLowerInvariant() switch
        {
            "front" => 0,
            "top" => 1,
            "right" => 2,
            _ => -1
        };
        if (index >= 0 && refPlanes.Count > index)
        {
            var planeByOrder = refPlanes[index];
            return BuildPlaneReturn(planeByOrder.Feature, planeByOrder.Name, "matched_by_refplane_order", out planeName, out source);
        }

        source = "available_ref_planes=" + string.Join(", ", refPlanes.Select(p => p.Name));
        return null;
    }

    /// <summary>
    /// Sets the name and source before trying, then returns the specific plane object when
    /// available and the feature itself otherwise. Either way, it is assigned as the section's
    /// first plane.
    /// </summary>
    private static object? BuildPlaneReturn(Feature feature, string name, string source, out string planeName, out string planeSource)
    {
        planeName = name;
        planeSource = source;
        try
        {
            var specific = feature.GetSpecificFeature2();
            if (specific is not null)
            {
                return specific;
            }
        }
        catch
        {
            // fallback to feature
        }

        return feature;
    }

    /// <summary>
    /// Redraws the document and the active view, then asks the view to draw highlighted items, so
    /// the current selection's highlight is in the frame SaveAs4 captures. Returns true only when
    /// all three calls succeed. With no active view, or on an exception, it still redraws and
    /// returns false, which the caller reports as native_highlight_drawn=false.
    /// </summary>
    private static bool DrawNativeSelectionHighlight(ModelDoc2 doc, Action<string, string> log, string scope)
    {
        try
        {
            // The `as` cast binds tighter than `??`, so the ActiveView property is tried only when
            // IActiveView is null.
            if ((doc.IActiveView ?? doc.ActiveView as ModelView) is not ModelView activeView)
            {
                log("image_native_selection_highlight_unavailable", scope + "; active view is null");
                doc.GraphicsRedraw2();
                return false;
            }

            doc.GraphicsRedraw2();
            activeView.GraphicsRedraw(null);
            activeView.DrawHighlightedItems();
            log("image_native_selection_highlight_drawn", scope);
            return true;
        }
        catch (Exception ex)
        {
            log("image_native_selection_highlight_failed", scope + "; " + ex.Message);
            try { doc.GraphicsRedraw2(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Redraws, sleeps the calling thread for delayMs, then redraws again, so each call costs at
    /// least delayMs; 650 ms with the highlight constant. Even when a redraw throws, it still
    /// sleeps, so timing between steps stays the same.
    /// </summary>
    private static void FlushGraphics(ModelDoc2 doc, Action<string, string> log, string scope, int delayMs)
    {
        try
        {
            doc.GraphicsRedraw2();
            if ((doc.IActiveView ?? doc.ActiveView as ModelView) is ModelView activeView)
            {
                activeView.GraphicsRedraw(null);
            }

            if (delayMs > 0)
            {
                Thread.Sleep(delayMs);
            }

            doc.GraphicsRedraw2();
            log("image_graphics_settled", $"{scope}; delay_ms={delayMs}");
        }
        catch (Exception ex)
        {
            log("image_graphics_settle_failed", scope + "; " + ex.Message);
            try
            {
                if (delayMs > 0)
                {
                    Thread.Sleep(delayMs);
                }
            }
            catch
            {
                // ignore sleep interruption
            }
        }
    }

    /// <summary>
    /// Clears the selection, redraws, has the view draw its now-empty highlight list, and redraws
    /// again, so no highlight remains in the next image. If that sequence fails, clearing and
    /// redrawing are retried separately, each swallowing its own error.
    /// </summary>
    private static void ClearNativeSelectionHighlight(ModelDoc2 doc, Action<string, string> log, string scope)
    {
        try
        {
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();
            if ((doc.IActiveView ?? doc.ActiveView as ModelView) is ModelView activeView)
            {
                activeView.DrawHighlightedItems();
            }
            doc.GraphicsRedraw2();
            log("image_native_selection_highlight_cleared", scope);
        }
        catch (Exception ex)
        {
            log("image_native_selection_highlight_clear_failed", scope + "; " + ex.Message);
            try
            {
                doc.ClearSelection2(true);
            }
            catch
            {
                // ignore optional selection cleanup failures
            }
            try
            {
                doc.GraphicsRedraw2();
            }
            catch
            {
                // ignore optional graphics refresh failures
            }
        }
    }

    /// <summary>
    /// Reads the user's current value and turns the preference on only when it was off. It returns
    /// a record of the name, id, original value and a flag. The catch path passes false for both
    /// the original value and the flag.
    /// </summary>
    private static TemporaryUserPreferenceToggle EnableTemporaryUserPreferenceToggle(SldWorks sw, int preference, string name, Action<string, string> log)
    {
        try
        {
            var original = sw.GetUserPreferenceToggle(preference);
            if (!original)
            {
                sw.SetUserPreferenceToggle(preference, true);
            }

            log("image_user_preference_toggle_enabled", $"{name}; original={original}; current=true");
            return new TemporaryUserPreferenceToggle(name, preference, original, true);
        }
        catch (Exception ex)
        {
            log("image_user_preference_toggle_enable_failed", name + "; " + ex.Message);
            return new TemporaryUserPreferenceToggle(name, preference, false, false);
        }
    }

    /// <summary>
    /// Does nothing when the record is not valid. Otherwise it writes the original value back,
    /// which is a no-op write when the preference was already on.
    /// </summary>
    private static void RestoreTemporaryUserPreferenceToggle(SldWorks sw, TemporaryUserPreferenceToggle preference, Action<string, string> log)
    {
        if (!preference.Valid)
        {
            return;
        }

        try
        {
            sw.SetUserPreferenceToggle(preference.Preference, preference.OriginalValue);
            log("image_user_preference_toggle_restored", $"{preference.Name}; restored={preference.OriginalValue}");
        }
        catch (Exception ex)
        {
            log("image_user_preference_toggle_restore_failed", preference.Name + "; " + ex.Message);
        }
    }

    /// <summary>
    /// Turns a camera direction into the active view's orientation. It normalizes the direction and
    /// derives right = reference × view and up = view × right. For (1, 1, 1) the view is (0.577,
    /// 0.577, 0.577), the reference is Y, right is (0.707, 0, −0.707) and up is about (−0.408,
    /// 0.816, −0.408), so the model's Y stays upward on screen. Returns false for fewer than three
    /// values, no active view, a zero vector or any exception. It does not zoom; callers fit or
    /// zoom afterwards.
    /// </summary>
    private static bool ApplyPreferredObliqueView(
        ModelDoc2 doc,
        object mathUtility,
        IReadOnlyList<double> preferredDirection,
        Action<string, string> log,
        string scope)
    {
        if (preferredDirection.Count < 3)
        {
            return false;
        }

        try
        {
            if ((doc.IActiveView ?? doc.ActiveView as ModelView) is not ModelView activeView)
            {
                log("image_custom_oblique_view_unavailable", scope + "; active view is null");
                return false;
            }

            var cameraDirection = NormalizeVector(new[]
            {
                preferredDirection[0],
                preferredDirection[1],
                preferredDirection[2]
            });
            if (VectorNorm(cameraDirection) < 1e-9)
            {
                return false;
            }

            var viewDirection = cameraDirection;
            // Within about 23° of straight up or down, Y is nearly parallel to the view, so Z
            // becomes the reference. For (0, 1, 0), right becomes Cross((0, 0, 1), (0, 1, 0)) =
            // (−1, 0, 0).
            var reference = Math.Abs(Dot(viewDirection, new[] { 0.0, 1.0, 0.0 })) > 0.92
                ? new[] { 0.0, 0.0, 1.0 }
                : new[] { 0.0, 1.0, 0.0 };
            var right = NormalizeVector(Cross(reference, viewDirection));
            var up = NormalizeVector(Cross(viewDirection, right));

            // Rotation rows right, up and view-forward, then translation, scale and padding.
            var values = new[]
            {
                right[0], right[1], right[2],
                up[0], up[1], up[2],
                viewDirection[0], viewDirection[1], viewDirection[2],
                0.0, 0.0, 0.0,
                1.0,
                0.0, 0.0, 0.0
            };

            // The utility arrives as a plain object, so CreateTransform is called through late
            // binding with the 16 values.
            dynamic dynamicMathUtility = mathUtility;
            var transform = (object)dynamicMathUtility.CreateTransform(values);
            activeView.Orientation3 = (MathTransform)transform;
            doc.GraphicsRedraw2();
            log("image_custom_oblique_view_applied", $"{scope}; camera_direction=[{FormatVector(cameraDirection)}]; solidworks_view_direction=[{FormatVector(viewDirection)}]");
            return true;
        }
        catch (Exception ex)
        {
            log("image_custom_oblique_view_failed", scope + "; " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs only when plain views were requested. A missing view manager is logged and skipped, and
    /// a failure is logged without stopping the export.
    /// </summary>
    private static void ClearSectionViewBeforeStandardViews(ModelDoc2 doc, IReadOnlyCollection<string> requestedViews, Action<string, string> log)
    {
        if (requestedViews.Count == 0)
        {
            return;
        }

        try
        {
            var viewManager = doc.ModelViewManager;
            if (viewManager is null)
            {
                log("image_clear_section_before_standard_views_skipped", "ModelViewManager is null");
                return;
            }

            log("image_clear_section_before_standard_views", $"standard_views={requestedViews.Count}");
            SafeRemoveSectionView(viewManager);
            doc.GraphicsRedraw2();
        }
        catch (Exception ex)
        {
            log("image_clear_section_before_standard_views_failed", ex.Message);
        }
    }

    /// <summary>
    /// Swallows every error, so it can be called when no section exists, both before creating a
    /// section and in cleanup.
    /// </summary>
    private static void SafeRemoveSectionView(ModelViewManager manager)
    {
        try
        {
            manager.RemoveSectionView();
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// Returns the fallback for any exception thrown by the call. Callers use it for optional COM
    /// reads such as names, paths and face walks.
    /// </summary>
    private static T Safe<T>(Func<T> action, T fallback)
    {
        try
        {
            return action();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Calls a method by name through reflection on the object's runtime type. Any failure returns
    /// null, which cannot be told apart from a method that itself returns null.
    /// </summary>
    private static object? InvokeCom(object obj, string name, params object?[] args)
    {
        try
        {
            return obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, obj, args);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null or any non-array value becomes an empty array, so foreach loops over COM results need
    /// no null checks.
    /// </summary>
    private static object?[] ToObjectArray(object? value) => value as object?[] ?? Array.Empty<object?>();

    /// <summary>
    /// Same trimmed, case-insensitive lookup as TryNormalizeViewSpec, but throws with the list of
    /// supported names, for use inside a try block that records the message.
    /// </summary>
    private static ModelImageViewSpec NormalizeViewSpec(string requestedView)
    {
        var key = (requestedView ?? "").Trim();
        if (ViewSpecs.TryGetValue(key, out var spec))
        {
            return spec;
        }

        throw new ArgumentException("Unsupported image view `" + requestedView + "`. Supported: " + string.Join(", ", ViewSpecs.Keys));
    }

    /// <summary>
    /// Null becomes "" and is trimmed. Unknown names return null, and callers then use the
    /// sanitized raw name and a fallback view.
    /// </summary>
    private static ModelImageViewSpec? TryNormalizeViewSpec(string requestedView)
    {
        var key = (requestedView ?? "").Trim();
        return ViewSpecs.TryGetValue(key, out var spec) ? spec : null;
    }

    /// <summary>
    /// Returns a new unit vector of the input's length. A vector shorter than 1e-9 returns [0, 0,
    /// 0] regardless of input length. (3, 4, 0) becomes (0.6, 0.8, 0).
    /// </summary>
    private static double[] NormalizeVector(double[] v)
    {
        var norm = VectorNorm(v);
        return norm < 1e-9 ? new double[3] : v.Select(x => x / norm).ToArray();
    }

    /// <summary>
    /// Formats the first three components rounded to three decimals using the current culture, for
    /// example "0.577,0.577,0.577".
    /// </summary>
    private static string FormatVector(IReadOnlyList<double> values)
        => string.Join(",", values.Take(3).Select(v => Math.Round(v, 3).ToString("0.###")));

    private static double VectorNorm(double[] v) => Math.Sqrt(v.Sum(x => x * x));

    /// <summary>
    /// Zip stops at the shorter array, so mismatched lengths silently use only the shared
    /// components.
    /// </summary>
    private static double Dot(double[] a, double[] b) => a.Zip(b, (x, y) => x * y).Sum();

    private static double[] Add(double[] a, double[] b) => a.Zip(b, (x, y) => x + y).ToArray();

    private static double[] Mul(double[] a, double s) => a.Select(x => x * s).ToArray();

    /// <summary>
    /// Reads exactly the first three components of each input and always returns three values.
    /// </summary>
    private static double[] Cross(double[] a, double[] b) =>
    [
        a[1] * b[2] - a[2] * b[1],
        a[2] * b[0] - a[0] * b[2],
        a[0] * b[1] - a[1] * b[0]
    ];

    /// <summary>
    /// Replaces each character the file system rejects with '_' and keeps the rest. On Windows,
    /// "a/b:c" becomes "a_b_c".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return string.Concat(value.Select(ch => invalid.Contains(ch) ? '_' : ch));
    }

    private static SectionViewRequestSpec ParseSectionViewRequest(string requestedSectionView, double globalOffsetMm)
    {
        var raw = (requestedSectionView ?? "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ArgumentException("Section view request is empty.");
        }

        var meta = "";
        var separatorIndex = raw.IndexOf('|');
        if (separatorIndex >= 0)
        {
            meta = raw[(separatorIndex + 1)..];
            raw = raw[..separatorIndex];
        }

        var label = "";
        var labelSeparator = raw.IndexOf(':');
        if (labelSeparator >= 0)
        {
            label = raw[(labelSeparator + 1)..].Trim();
            raw = raw[..labelSeparator];
        }

        var offset = globalOffsetMm;
        var planeKey = raw;
        var offsetSeparator = raw.IndexOf('@');
        if (offsetSeparator >= 0)
        {
            planeKey = raw[..offsetSeparator];
            var offsetText = raw[(offsetSeparator + 1)..];
            if (!double.TryParse(offsetText, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
            {
                throw new ArgumentException("Invalid section offset in `" + requestedSectionView + "`.");
            }
        }

        var target = "";
        var reason = "";
        // Only "target" and "reason" are read, in any case. Entries without '=' are skipped, and a
        // later duplicate key overwrites an earlier one.
        foreach (var part in meta.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (kv.Length != 2)
            {
                continue;
            }

            if (kv[0].Equals("target", StringComparison.OrdinalIgnoreCase))
            {
                target = kv[1];
            }
            else if (kv[0].Equals("reason", StringComparison.OrdinalIgnoreCase))
            {
                reason = kv[1];
            }
        }

        if (string.IsNullOrWhiteSpace(label))
        {
            // Builds a default label from the plane key and the offset rounded to three decimals,
            // turning '-' into 'm' and '.' into 'p'. "top" at −2.5 gives "top_m2p5", and 1.23456
            // gives "1p235".
            label = planeKey + "_" + Math.Round(offset, 3).ToString(CultureInfo.InvariantCulture).Replace('-', 'm').Replace('.', 'p');
        }

        return new SectionViewRequestSpec(planeKey.Trim(), offset, label, target, reason);
    }
}
