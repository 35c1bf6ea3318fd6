/*
 * Connects survey-return and one-process workflow callbacks to the active CAD document held by
 * documentService and to the drawing engine. Most members check that a document is open, do their
 * work synchronously, log a message through CommandLineService and hand back an already-completed
 * Task. The exceptions are the subdivision boundary methods: they start an interactive command and
 * return a TaskCompletionSource task that the command's callbacks finish later. The text-search
 * helpers change Engine.Selection and Engine.Viewport, then call RefreshViewState and raise
 * redrawRequested so the canvas shows the new state. The label-settings writers store values in
 * the document's sidecar data and mark the engine dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.LotAdjustment;
using Collections;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Maps a workflow request onto the dialog. ProcedureType is trimmed and compared without
    /// regard to case: "Subdivision" sets IsComplexProcedure, "Boundary" sets IsSimpleProcedure,
    /// and a null, empty or other value leaves both flags as they were. Neither branch clears a
    /// flag that was set earlier.
    /// </summary>
    internal static void ApplySurveyReturnsState(
        SurveyReturnsDialogViewModel dialog,
        OneProcessWorkflowSurveyReturnsState request)
    {
        SetIfPresent(request.ReportFilesLocation, value => dialog.ReportFilesLocation = value);
        // Trimming lets a padded value such as " boundary " still match; null becomes empty, so
        // neither comparison below matches.
        string procedureType = request.ProcedureType?.Trim() ?? string.Empty;

        if (procedureType.Equals(
            "Subdivision",
            StringComparison.OrdinalIgnoreCase))
        {
            dialog.IsComplexProcedure = true;
            return;
        }

        if (procedureType.Equals(
            "Boundary",
            StringComparison.OrdinalIgnoreCase))
        {
            dialog.IsSimpleProcedure = true;
        }
    }

    /// <summary>
    /// Not async, so the returned Task is already complete. Only the listed exception types become
    /// a failed result; any other exception is thrown straight to the caller rather than stored in
    /// the Task.
    /// </summary>
    private Task<OneProcessWorkflowTitleOcrSaveResult> SaveTitleOcr(
        TitleOcrRecord record)
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            return Task.FromResult(
                OneProcessWorkflowTitleOcrSaveResult.CreateFailed(
                    "No open CAD file."));
        }

        try
        {
            // The null-forgiving operator depends on an active document being set whenever the
            // open-document count is above zero.
            CadOpenDocument document = documentService.ActiveDocument!;

            OneProcessWorkflowTitleOcrSaveResult result =
                new OneProcessWorkflowTitleOcrService(null, null)
                    .SaveTitleOcrResult(document, record);

            // The service's message is logged whether the save succeeded or failed, but the
            // document is refreshed only on success.
            CommandLineService.Record(result.Message);

            if (result.Success)
            {
                documentService.RefreshActiveDocument();
            }

            return Task.FromResult(result);
        }
        catch (Exception ex) when (
            ex is IOException ||
            ex is UnauthorizedAccessException ||
            ex is System.Security.SecurityException ||
            ex is ArgumentException ||
            ex is NotSupportedException ||
            ex is InvalidOperationException)
        {
            string message = $"Title OCR full-text save failed: {ex.Message}";
            CommandLineService.Record(message);
            return Task.FromResult(OneProcessWorkflowTitleOcrSaveResult.CreateFailed(message));
        }
    }

    /// <summary>
    /// Validates the path in stages, each with its own failure text: blank input, a path that
    /// cannot be resolved, then a file that does not exist. Only after these does it ask the
    /// operating system shell to open the file with its associated program.
    /// </summary>
    private static Task<OneProcessWorkflowOpenFileResult> OpenFileInShell(
        string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(
                OneProcessWorkflowOpenFileResult.CreateFailure(
                    "No file path was provided."));
        }

        string fullPath;
        try
        {
            // A relative input is resolved against the process's current directory, so
            // "report.txt" becomes that directory plus report.txt. The resolved form is also used
            // in the messages.
            fullPath = Path.GetFullPath(filePath);
        }
        catch (Exception ex) when (
            ex is ArgumentException ||
            ex is NotSupportedException ||
            ex is PathTooLongException)
        {
            return Task.FromResult(
                OneProcessWorkflowOpenFileResult.CreateFailure(
                    "The file path is not valid."));
        }

        if (!File.Exists(fullPath))
        {
            return Task.FromResult(
                OneProcessWorkflowOpenFileResult.CreateFailure(
                    "File not found: " + fullPath));
        }

        try
        {
            System.Diagnostics.ProcessStartInfo startInfo =
                new(fullPath)
                {
                    UseShellExecute = true
                };

            // A null return from Process.Start is reported as a failure. Any exception raised
            // while starting is turned into a failure result that carries the exception message.
            System.Diagnostics.Process? process = System.Diagnostics.Process.Start(startInfo);
            return Task.FromResult(
                process == null
                    ? OneProcessWorkflowOpenFileResult.CreateFailure(
                        "Unable to open the file.")
                    : OneProcessWorkflowOpenFileResult.CreateOk(
                        "Opened: " + fullPath));
        }
        catch (Exception ex)
        {
            return Task.FromResult(
                OneProcessWorkflowOpenFileResult.CreateFailure(
                    "Failed to open the file: " + ex.Message));
        }
    }

    /// <summary>
    /// Same open-document guard as SaveTitleOcr, but without exception handling, so an exception
    /// from LoadAdjoiningLines reaches the caller directly. The result message is logged, and the
    /// document is not refreshed here.
    /// </summary>
    private Task<TitleTechDescAdjoiningLoadResult> LoadAdjoiningTitleAsync(
        string lotNumber)
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            return Task.FromResult(
                TitleTechDescAdjoiningLoadResult.Failure(
                    "Open a CAD file before loading adjoining titles.",
                    ""));
        }

        CadOpenDocument document = documentService.ActiveDocument!;

        TitleTechDescAdjoiningLoadResult result =
            new TitleTechDescService()
                .LoadAdjoiningLines(
                    document,
                    lotNumber);

        CommandLineService.Record(result.Message);

        return Task.FromResult(result);
    }

    private static string GetDefaultOutputFolder()
    {
        // For example, a profile folder of /home/u gives /home/u/Documents as the first candidate.
        string userDocuments = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Documents");

        // The "Documents" folder under the user profile is preferred. When it does not exist, the
        // platform's MyDocuments folder is used instead. Either way the result ends in a
        // "SeltaNo" subfolder, which this method does not create.
        return Path.Combine(
            Directory.Exists(userDocuments)
                ? userDocuments
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "SeltaNo");
    }

    /// <summary>
    /// Turns the callback-based pick command into a Task. The task stays pending until the command
    /// invokes its callback; TrySetResult ignores any later calls after the first.
    /// </summary>
    private Task<SubdivisionBoundarySelectionResult> PickSubdivisionBoundaryAsync(CadOpenDocument document)
    {
        TaskCompletionSource<SubdivisionBoundarySelectionResult> resultSource =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        cadInputController.StartCommand(
            new SubdivisionComplianceBoundaryPickCommand(
                Engine,
                CommandLineService,
                result => resultSource.TrySetResult(result)),
            CadToolKind.Text,
            false);

        // The view refresh and commandCompleted fire right after the command starts, not when the
        // pick finishes; the caller waits on the returned task for that.
        RefreshViewState();
        commandCompleted?.Invoke();

        return resultSource.Task;
    }

    /// <summary>
    /// Starts the boundary-creation command and returns a task that resolves to the command's
    /// success flag, or false if its cancel callback runs. The bool is exposed only as a plain
    /// Task.
    /// </summary>
    private Task CreateSubdivisionBoundaryAsync(
        CadOpenDocument document,
        string lotType,
        string lotNumber)
    {
        TaskCompletionSource<bool> resultSource =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // A lot type of "Retracement" (any casing) selects the retracement action; every other
        // value, including empty, selects the proposed partition action. The action is only passed
        // to the sidecar writer.
        SubdivisionComplianceDialogAction action =
            lotType.Equals(
                "Retracement",
                StringComparison.OrdinalIgnoreCase)
                ? SubdivisionComplianceDialogAction.RetracementNeatenBoundaryBySurveyComplianceTool
                : SubdivisionComplianceDialogAction
                    .ProposedSubdivisionPartitionBoundariesBySurveyComplianceTool;

        cadInputController.StartCommand(
            new SubdivisionComplianceBoundaryCreationCommand(
                Engine,
                CommandLineService,
                lotType,
                lotNumber,
                new SubdivisionBoundaryBuilder(),
                result =>
                {
                    // The sidecar is written before the task completes, so code awaiting the task
                    // sees it already written. If this call throws, TrySetResult is not reached
                    // and the task stays pending.
                    WriteSubdivisionBoundarySidecar(document, action, result);
                    resultSource.TrySetResult(result.Success);
                },
                () => resultSource.TrySetResult(false)),
            CadToolKind.Boolean,
            false);

        RefreshViewState();
        commandCompleted?.Invoke();

        return resultSource.Task;
    }

    /// <summary>
    /// Selects the first text entity whose content matches case-insensitively. A miss only logs a
    /// message and leaves the current selection and view unchanged.
    /// </summary>
    private void SelectTextEntityByValue(string text)
    {
        ScEntity? entity = FindTextEntityByValue(text);

        if (entity is null)
        {
            CommandLineService.Record("Text not found: " + text);
            return;
        }

        Engine.Selection.SetSelection(Engine.Entities, entity);

        CommandLineService.Record("Text selected: " + text);

        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// A null result clears the whole selection and redraws. A result whose entity is no longer in
    /// the drawing only logs a message; it does not redraw and keeps the old selection.
    /// </summary>
    private void SelectFoundText(
        TextFindResult result)
    {
        if (result is null)
        {
            Engine.Selection.DeselectAll(Engine.Entities);
            RefreshViewState();
            redrawRequested?.Invoke();
            return;
        }

        ScEntity? entity = FindEntityById(result.EntityId);

        if (entity is null)
        {
            CommandLineService.Record("Text not found in current drawing.");
            return;
        }

        Engine.Selection.SetSelection(Engine.Entities, entity);

        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Selects the found entity, then fits the viewport around it. The fit uses the result's own
    /// bounds when they are finite and non-empty, and otherwise a fixed-size square around the
    /// insertion point.
    /// </summary>
    private void ZoomToFoundText(
        TextFindResult result)
    {
        ScEntity? entity = FindEntityById(result.EntityId);

        if (entity is null)
        {
            CommandLineService.Record("Text not found in current drawing.");
            return;
        }

        Engine.Selection.SetSelection(Engine.Entities, entity);

        (float width,
         float height) = GetCanvasSize!();

        // Before layout the canvas can report zero size; the selection has already changed, so the
        // view is still refreshed, but no zoom is done.
        if (width <= 0 ||
            height <= 0)
        {
            CommandLineService.Record("Unable to zoom to text. Canvas size is not available yet.");
            RefreshViewState();
            redrawRequested?.Invoke();
            return;
        }

        SKRect zoomBounds;

        if (result.Bounds is SKRect resultBounds &&
            IsValidBounds(resultBounds))
        {
            zoomBounds = resultBounds;

            // The padding is a quarter of the larger side, with a minimum of 2 units. For bounds
            // 40×8 the padding is 10, giving 60×28. For 4×2, 1 is raised to 2, giving 8×6.
            float padding =
                Math.Max(
                    Math.Max(zoomBounds.Width, zoomBounds.Height)
                    * 0.25f,
                    2f);

            zoomBounds.Inflate(padding, padding);

            // Runs before FitToBounds so the view being replaced is the one recorded.
            SaveCurrentView();

            Engine.Viewport.FitToBounds(
                zoomBounds,
                width,
                height,
                margin: 32f);
        }
        else
        {
            // Fallback for search results without usable bounds.
            ScPoint insertionPoint = result.InsertionPoint;

            // Builds a 20×20 square around the point. An insertion point at (100, 50) gives the
            // rectangle (90, 40, 110, 60).
            zoomBounds =
                new SKRect(
                    (float)(insertionPoint.PreciseX - 10),
                    (float)(insertionPoint.PreciseY - 10),
                    (float)(insertionPoint.PreciseX + 10),
                    (float)(insertionPoint.PreciseY + 10));

            SaveCurrentView();

            Engine.Viewport.FitToBounds(
                zoomBounds,
                width,
                height,
                margin: 32f);
        }

        CommandLineService.Record("Text selected.");

        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private void RefreshViewAndRedraw()
    {
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Looks the entity up once here to handle a miss and get its bounds, then again inside
    /// SelectTextEntityByValue, which also logs its own "Text selected" message before this method
    /// logs the location.
    /// </summary>
    private void ZoomToTextEntityByValue(string text)
    {
        ScEntity? entity = FindTextEntityByValue(text);

        if (entity is null)
        {
            CommandLineService.Record("Text not found: " + text);
            return;
        }

        SelectTextEntityByValue(text);

        SKRect bounds = entity.GetCachedBounds();

        // Each side grows by a quarter of the width or height, with a floor of 1. For a 0×4 box,
        // each side moves 0.25 horizontally and 1 vertically, giving 0.5×6.
        bounds.Inflate(
            Math.Max(bounds.Width, 1f) * 0.25f,
            Math.Max(bounds.Height, 1f) * 0.25f);

        SKRect? previousBounds = Engine.LastRenderedWorldViewBounds;

        if (previousBounds is SKRect visibleWorldBounds &&
            visibleWorldBounds.Width > 0 &&
            visibleWorldBounds.Height > 0)
        {
            // The last rendered world area times the zoom scale gives its approximate size in
            // screen units, which stands in for the canvas size, with a minimum of 600×400. For
            // example, a 200×100 world view at zoom 2 gives 400×200, which is raised to 600×400.
            float preservedWidth =
                Math.Max(
                    visibleWorldBounds.Width *
                    Engine.Viewport.ZoomScale,
                    600f);

            float preservedHeight =
                Math.Max(
                    visibleWorldBounds.Height *
                    Engine.Viewport.ZoomScale,
                    400f);

            Engine.Viewport.FitToBounds(
                bounds,
                preservedWidth,
                preservedHeight,
                margin: 40f);
        }
        else
        {
            // With no earlier render to measure, the zoom is kept and only the offsets change. A
            // centre of (10, 5) at zoom 2 gives offsets (600 − 20, 400 + 10) = (580, 410).
            ScPoint center =
                new(
                    (bounds.Left + bounds.Right) / 2d,
                    (bounds.Top + bounds.Bottom) / 2d,
                    0);

            Engine.Viewport.SetView(
                Engine.Viewport.PreciseZoomScale,
                600d - (center.PreciseX * Engine.Viewport.PreciseZoomScale),
                400d + (center.PreciseY * Engine.Viewport.PreciseZoomScale));
        }

        CommandLineService.Record(
            "CAD text located: " + text);

        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// A linear scan in Engine.Entities order. Only ScText entities are compared, using ordinal
    /// case-insensitive matching, and the first match wins.
    /// </summary>
    private ScEntity? FindTextEntityByValue(string text)
    {
        return Engine.Entities.FirstOrDefault(delegate (ScEntity candidate)
        {
            if (candidate is not ScText scText)
            {
                return false;
            }

            return string.Equals(scText.Text, text, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Returns the first entity in engine order with this Id, or null if none has it.
    /// </summary>
    private ScEntity? FindEntityById(Guid entityId)
    {
        return Engine.Entities.FirstOrDefault(delegate (ScEntity candidate)
        {
            return candidate.Id == entityId;
        });
    }

    /// <summary>
    /// Rejects NaN or infinite edges and any rectangle whose width or height is zero or negative.
    /// Because width is Right − Left, an inverted rectangle also fails.
    /// </summary>
    private static bool IsValidBounds(
        SKRect bounds)
    {
        return float.IsFinite(bounds.Left) && float.IsFinite(bounds.Top) && float.IsFinite(bounds.Right) &&
               float.IsFinite(bounds.Bottom) &&
               bounds.Width > 0 &&
               bounds.Height > 0;
    }

    /// <summary>
    /// Blank input, any exception from GetDirectoryName, and a path with no parent (where
    /// GetDirectoryName returns null) all give an empty string.
    /// </summary>
    private static string GetParentDirectory(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetDirectoryName(filePath) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// First tries the plain setting value. If it is blank, the four export groups are scanned in
    /// the listed order, and the first non-blank value stored under propertyKey is returned.
    /// Returns null if none is found; a whitespace-only value counts as missing.
    /// </summary>
    private static string? ReadSidecarValue(
        CadNodSidecarData data,
        string propertyKey)
    {
        string? metadataValue =
            SidecarStore.ReadSettingValue(
                data,
                propertyKey);

        if (!string.IsNullOrWhiteSpace(metadataValue))
        {
            return metadataValue;
        }

        foreach (string candidateKey in
            new[]
            {
                "ExportProfileId",
                "ExportProductIdentifier",
                "ExportProductVersion",
                "ExportAppVersion"
            })
        {
            if (SidecarStore
                    .CollectStringValues(
                        data,
                        candidateKey)
                    .TryGetValue(
                        propertyKey,
                        out string? candidateValue) &&
                !string.IsNullOrWhiteSpace(candidateValue))
            {
                return candidateValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the drawing name without its extension: "Lot12.dwg" gives "Lot12_Report.txt" in the
    /// document folder.
    /// </summary>
    private static string GetReportPath(CadOpenDocument document)
    {
        return Path.Combine(
            GetDocumentFolder(document),
            Path.GetFileNameWithoutExtension(document.DrawingName) + "_Report.txt");
    }

    /// <summary>
    /// Same rule as the report path: "Lot12.dwg" gives "Lot12.bak".
    /// </summary>
    private static string GetBackupPath(CadOpenDocument document)
    {
        return Path.Combine(
            GetDocumentFolder(document),
            Path.GetFileNameWithoutExtension(document.DrawingName) + ".bak");
    }

    private static string GetDocumentFolder(CadOpenDocument document)
    {
        // The ?? operator only skips null, so an empty FilePath does not fall back to
        // BridgeSourceFilePath; it leads straight to the temp folder below.
        string? sourcePath = document.FilePath ?? document.BridgeSourceFilePath;
        string? folder = string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetDirectoryName(sourcePath);

        if (string.IsNullOrWhiteSpace(folder))
        {
            // The temp folder is used when neither path gives a directory, for example for a
            // drawing that was never saved.
            return Path.GetTempPath();
        }

        return folder;
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture, and accepts only values above
    /// zero. "2.5" gives 2.5. "2,5" fails the invariant parse, because NumberStyles.Float has no
    /// thousands separator, and then gives 2.5 under a culture that uses a comma for decimals. "0",
    /// "-1" and unparsable text give defaultValue.
    /// </summary>
    private static double ParseDoubleOrDefault(string? text, double defaultValue)
    {
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0d)
        {
            return value;
        }

        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && value > 0d)
        {
            return value;
        }

        return defaultValue;
    }

    private void ApplyAreaLabelSettings(
        CadOpenDocument document,
        LabelAreaOptions request)
    {
        // Keys match without regard to case. Numbers use the invariant culture, booleans are
        // stored as lowercase "true"/"false", and the timestamp is UTC in round-trip "O" format.
        // TextHeight and RotationDegrees have no prefix, but they are stored in this settings
        // group only.
        Dictionary<string, string> values = new(
            StringComparer.OrdinalIgnoreCase)
        {
            ["GE.LABELAREAAPI.Mode"] = request.Mode.ToString(),
            ["GE.LABELAREAAPI.Prefix"] = request.Prefix,
            ["GE.LABELAREAAPI.Units"] = request.Units,
            ["GE.LABELAREAAPI.DecimalPlaces"] = request.DecimalPlaces.ToString(CultureInfo.InvariantCulture),
            ["TextHeight"] = request.TextHeight.ToString(CultureInfo.InvariantCulture),
            ["RotationDegrees"] = request.RotationDegrees.ToString(CultureInfo.InvariantCulture),
            ["GE.LABELAREAAPI.OffsetDistance"] = request.OffsetDistance.ToString(CultureInfo.InvariantCulture),
            ["GE.LABELAREAAPI.AlignWithParcelNo"] = request.AlignWithParcelNo.ToString().ToLowerInvariant(),
            ["boundary.dwg.settings.source"] = "LabelAreaApi",
            ["boundary.dwg.settings.updated_at"] = DateTimeOffset.UtcNow.ToString("O")
        };

        SidecarStore.StoreValueSet(
            document.NodSidecarData,
            "LabelAreaSettings",
            values,
            true);

        // The engine is marked dirty and the active document refreshed after the sidecar write, so
        // the new values are treated as a document change.
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    private void ApplyPointLabelSettings(
        CadOpenDocument document,
        PointCoordinateLabelOptions request)
    {
        // Follows the same storage pattern as the area-label settings. TextFactor is written under
        // both the TextFactor and GRAPHICSCALE keys, so the two stored values are always equal.
        Dictionary<string, string> values = new(
            StringComparer.OrdinalIgnoreCase)
        {
            ["GE.POINTCOORDLABEL.LabelMode"] = request.LabelMode.ToString(),
            ["GE.POINTCOORDLABEL.CoordinateOrder"] = request.CoordinateOrder.ToString(),
            ["GE.POINTCOORDLABEL.NumberFormat"] = request.NumberFormat.ToString(),
            ["GE.POINTCOORDLABEL.Precision"] = request.Precision.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.NorthingPrefix"] = request.NorthingPrefix,
            ["GE.POINTCOORDLABEL.NorthingSuffix"] = request.NorthingSuffix,
            ["GE.POINTCOORDLABEL.EastingPrefix"] = request.EastingPrefix,
            ["GE.POINTCOORDLABEL.EastingSuffix"] = request.EastingSuffix,
            ["GE.POINTCOORDLABEL.PlotScale"] = request.PlotScale.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.TextFactor"] = request.TextFactor.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.GRAPHICSCALE"] = request.TextFactor.ToString(CultureInfo.InvariantCulture),
            ["TextHeight"] = request.TextHeight.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.LayerName"] = request.LayerName,
            ["GE.POINTCOORDLABEL.TextStyleName"] = request.TextStyleName,
            ["GE.POINTCOORDLABEL.HorizontalAlignment"] = request.HorizontalAlignment.ToString(),
            ["RotationDegrees"] = request.RotationDegrees.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.LineSpacingFactor"] = request.LineSpacingFactor.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.XOffset"] = request.XOffset.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.YOffset"] = request.YOffset.ToString(CultureInfo.InvariantCulture),
            ["GE.POINTCOORDLABEL.IncludeNorthing"] = request.IncludeNorthing.ToString().ToLowerInvariant(),
            ["GE.POINTCOORDLABEL.IncludeEasting"] = request.IncludeEasting.ToString().ToLowerInvariant(),
            ["GE.POINTCOORDLABEL.PromptForTextLocation"] = request.PromptForTextLocation.ToString().ToLowerInvariant(),
            ["GE.POINTCOORDLABEL.AddLeader"] = request.AddLeader.ToString().ToLowerInvariant(),
            ["GE.POINTCOORDLABEL.DrawBoundingBox"] = request.DrawBoundingBox.ToString().ToLowerInvariant(),
            ["GE.POINTCOORDLABEL.FilletBoundingBox"] = request.FilletBoundingBox.ToString().ToLowerInvariant(),
            ["GE.POINTCOORDLABEL.BoundingBoxColor"] = request.BoundingBoxColor,
            ["GE.POINTCOORDLABEL.FillBoundingBox"] = request.FillBoundingBox.ToString().ToLowerInvariant(),
            ["GE.POINTCOORDLABEL.BoundingBoxFillColor"] = request.BoundingBoxFillColor,
            ["boundary.dwg.settings.source"] = "PointCoordinateLabel",
            ["boundary.dwg.settings.updated_at"] = DateTimeOffset.UtcNow.ToString("O")
        };

        SidecarStore.StoreValueSet(
            document.NodSidecarData,
            "PointCoordinateLabelSettings",
            values,
            true);

        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }
}
