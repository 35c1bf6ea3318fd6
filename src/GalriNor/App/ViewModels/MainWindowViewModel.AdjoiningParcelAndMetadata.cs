/*
 * Builds flat string dictionaries of command settings and results, writes dialog and session state
 * into the active document's sidecar data, and starts interactive CAD selection commands. The
 * metadata builders use case-insensitive keys, invariant-culture numbers and a round-trip ("O")
 * UTC timestamp. The save methods then call SidecarStore.StoreValueSet, Engine.MarkDirty and
 * usually documentService.RefreshActiveDocument and RefreshViewState. The selection openers wrap
 * the command's callback in a TaskCompletionSource, start the command through cadInputController
 * and invoke commandCompleted at once. The returned task therefore finishes only when the command
 * reports its selection, not when the method returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Alignment;
using Collections;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.Services.Parcel;
using GalriNor.App.Services.Survey;
using GalriNor.App.Services.Terrain;
using GalriNor.App.Common;
using Workflows;
namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each value is written as a string. Numbers use the invariant culture, so a spacing of 2.5
    /// stays "2.5" even under a comma-decimal locale. The bool uses bool.ToString, giving "True" or
    /// "False". SchemaVersion reuses the contract version constant, and the timestamp is taken when
    /// the method is called.
    /// </summary>
    private static Dictionary<string, string> BuildCreate3DPointGridMetadata(
        GalriNor.App.Models.Survey.Create3DPointGridDialogResult result,
        string statusText)
        => new(StringComparer.OrdinalIgnoreCase)
        {
            [SeltaNoSidecarKeys.ContractVersion] = SeltaNoSidecarKeys.ContractVersionV1,
            [SeltaNoSidecarKeys.DomainKind] = SeltaNoSidecarKeys.DomainKindSeltaNo,
            [SeltaNoSidecarKeys.TinName] = result.TinName,
            [SeltaNoSidecarKeys.SpacingX] = result.SpacingX.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.SpacingY] = result.SpacingY.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.AddElevationLabel] = result.AddElevationLabel.ToString(),
            [SeltaNoSidecarKeys.TextStyle] = result.TextStyle,
            [SeltaNoSidecarKeys.TextHeight] = result.TextHeight.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.LabelPrecision] = result.LabelPrecision.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.OffsetX] = result.OffsetX.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.OffsetY] = result.OffsetY.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.RotationDegrees] = result.RotationDegrees.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.SchemaVersion] = SeltaNoSidecarKeys.ContractVersionV1,
            [SeltaNoSidecarKeys.StatusText] = statusText,
            [SeltaNoSidecarKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString("O")
        };

    /// <summary>
    /// The generation result is optional. Without it, every count is written as "0" and the status
    /// is the failed text, so the method can record settings before or without a successful run.
    /// </summary>
    private static Dictionary<string, string> BuildDaylightingMetadata(
        GalriNor.App.Models.Survey.DaylightingDialogResult result,
        DaylightingGenerationResult? generationResult = null)
    {
        // The initializer seeds the identity keys. Because the dictionary ignores case, a later
        // assignment to the same key in any casing overwrites that value rather than adding a
        // second entry.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SeltaNoSidecarKeys.ContractVersion] = SeltaNoSidecarKeys.DaylightingContractVersion,
            [SeltaNoSidecarKeys.CommandKind] = SeltaNoSidecarKeys.CommandKindDaylighting,
            [SeltaNoSidecarKeys.DomainKind] = SeltaNoSidecarKeys.DomainKindDaylighting,
            [SeltaNoSidecarKeys.SelectionMode] = SeltaNoSidecarKeys.SelectionModeSketch,
            [SeltaNoSidecarKeys.ReferenceEntityId] = result.ReferencePolylineId?.ToString() ?? string.Empty,
        };

        // The dialog strings are stored as given, with no trimming or null replacement.
        metadata[SeltaNoSidecarKeys.ReferenceSummary] = result.SelectedPolylineText;
        metadata[SeltaNoSidecarKeys.TinSurface] = result.TinSurface;
        metadata[SeltaNoSidecarKeys.LayerName] = result.LayerName;
        metadata[SeltaNoSidecarKeys.SampleSpacing] = result.SampleInterval.ToString(CultureInfo.InvariantCulture);
        metadata[SeltaNoSidecarKeys.AutoDetectCutFill] = result.AutoDetectCutFill.ToString();
        metadata[SeltaNoSidecarKeys.CutFillColorCode] = result.ColorCode.ToString();
        metadata[SeltaNoSidecarKeys.ProjectionLines] = result.ShowProjectionLines.ToString();
        // The three booleans are written as named constants rather than "True" or "False". Readers
        // of this section must compare against those constants.
        metadata[SeltaNoSidecarKeys.SlopeMode] = result.SingleSlopeMode
            ? SeltaNoSidecarKeys.SlopeModeSingle
            : SeltaNoSidecarKeys.SlopeModeMulti;
        metadata[SeltaNoSidecarKeys.ProjectDirection] = result.ProjectOutward
            ? SeltaNoSidecarKeys.ProjectDirectionOutward
            : SeltaNoSidecarKeys.ProjectDirectionInward;
        metadata[SeltaNoSidecarKeys.CornerProjection] = result.UseCornerProjection
            ? SeltaNoSidecarKeys.CornerProjectionEnabled
            : SeltaNoSidecarKeys.CornerProjectionDisabled;
        // Each slope segment becomes one string, and the segments are joined with SlopeSeparator
        // in list order. Two segments give "segA<SlopeSeparator>segB", and an empty list gives an
        // empty string.
        metadata[SeltaNoSidecarKeys.SlopeParameters] = string.Join(
            SeltaNoSidecarKeys.SlopeSeparator,
            result.Slopes.Select(BuildDaylightingSlopeMetadata));
        // The null-conditional short-circuits the whole ToString chain. A null generationResult
        // yields null, and the ?? turns it into "0".
        metadata[SeltaNoSidecarKeys.SlopePointCount] = generationResult?.SlopeLinePointCount
            .ToString(CultureInfo.InvariantCulture) ?? "0";
        metadata[SeltaNoSidecarKeys.CutPointCount] = generationResult?.CutPointCount
            .ToString(CultureInfo.InvariantCulture) ?? "0";
        metadata[SeltaNoSidecarKeys.FillPointCount] = generationResult?.FillPointCount
            .ToString(CultureInfo.InvariantCulture) ?? "0";
        // This counts the entries in CreatedEntities, not the point totals written above.
        metadata[SeltaNoSidecarKeys.CreatedEntityCount] = generationResult?.CreatedEntities.Count
            .ToString(CultureInfo.InvariantCulture) ?? "0";
        metadata[SeltaNoSidecarKeys.SchemaVersion] = SeltaNoSidecarKeys.DaylightingContractVersion;
        // Comparing to true maps both a null result and Success == false to the failed status.
        metadata[SeltaNoSidecarKeys.StatusText] = generationResult?.Success == true
            ? SeltaNoSidecarKeys.StatusTextCompleted
            : SeltaNoSidecarKeys.StatusTextFailed;
        // The timestamp is the last key set, so it records when the dictionary was built.
        metadata[SeltaNoSidecarKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString("O");
        return metadata;
    }

    /// <summary>
    /// Writes eight fields in a fixed order joined by SlopePartSeparator: type name, AppliesTo,
    /// horizontal ratio, vertical ratio, berm width, berm slope, height limit, berm elevation. Any
    /// parser has to split on the same separator and read positions in this order. The numbers use
    /// the invariant culture so the decimal point does not collide with a comma-based locale.
    /// </summary>
    private static string BuildDaylightingSlopeMetadata(DaylightingSlopeSegment segment)
    {
        return string.Join(
            SeltaNoSidecarKeys.SlopePartSeparator,
            segment.Type.ToString(),
            segment.AppliesTo,
            segment.HorizontalRatio.ToString(CultureInfo.InvariantCulture),
            segment.VerticalRatio.ToString(CultureInfo.InvariantCulture),
            segment.BermWidth.ToString(CultureInfo.InvariantCulture),
            segment.BermSlope.ToString(CultureInfo.InvariantCulture),
            segment.HeightLimit.ToString(CultureInfo.InvariantCulture),
            segment.BermElevation.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Creates the converter dialog view model with the shared solar session service and returns
    /// the task from the dialog delegate. That task completes when the delegate's work completes.
    /// </summary>
    private Task ShowDmsDecimalConverterAsync()
    {
        var dialog = new DmsDecimalConverterDialogViewModel(solarSessionService);
        return ShowDmsDecimalConverterDialogAsync!(dialog);
    }

    /// <summary>
    /// Copies every source pair into the target, and the source wins on any key collision. The
    /// target's own comparer decides what collides, so with a case-insensitive target "Key" and
    /// "key" land in one entry. Keys present only in the target are kept.
    /// </summary>
    private static void MergeMetadataValues(
        Dictionary<string, string> target,
        IReadOnlyDictionary<string, string> source)
    {
        foreach (var pair in source)
        {
            target[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// The command's callback completes the task with the chosen polylines. TrySetResult means only
    /// the first report counts and later calls are ignored. If the command never calls back, the
    /// task stays pending.
    /// </summary>
    private Task<IReadOnlyList<ScPolyline>> OpenMultiSketchTrayCommandAsync()
    {
        var completion = new TaskCompletionSource<IReadOnlyList<ScPolyline>>();
        var command = new MultiSketchParcelSelectionCommand(
            Engine,
            CommandLineService,
            selectedPolylines => completion.TrySetResult(selectedPolylines));
        // The command is started first, and the tray coordinator is then given that running
        // command, the engine and the controller.
        cadInputController.StartCommand(command, CadToolKind.Text, false);
        PolylineSelectionTrayCoordinator.Begin(command, Engine, cadInputController);
        RefreshViewState();
        // This is raised right after the command starts, before any polyline is picked.
        commandCompleted?.Invoke();

        return completion.Task;
    }

    /// <summary>
    /// Follows the same pattern as the multi-sketch opener, but resolves with an
    /// AdjoiningParcelInfoSelectionResult.
    /// </summary>
    private Task<AdjoiningParcelInfoSelectionResult> OpenAdjoiningParcelInfoTrayCommandAsync(
        CadOpenDocument activeDocument)
    {
        var completion = new TaskCompletionSource<AdjoiningParcelInfoSelectionResult>();
        // The command name and tool are read before StartCommand, so the recorded line describes
        // whatever was active beforehand.
        CommandLineService.Record(
            $"命令 {cadInputController.CurrentCommandName} 运行期间不直接编辑命令线；当前工具：{cadInputController.CurrentTool}。");
        var useSelectedParcel = true;

        var command = new AdjoiningParcelInfoSelectionCommand(
            Engine,
            CommandLineService,
            selectionResult => completion.TrySetResult(selectionResult),
            useSelectedParcel);
        cadInputController.StartCommand(command, CadToolKind.Text, false);
        if (useSelectedParcel)
        {
            PolylineSelectionTrayCoordinator.Begin(command, Engine, cadInputController);
        }

        RefreshViewState();
        commandCompleted?.Invoke();

        return completion.Task;
    }

    /// <summary>
    /// Parses SelectedLotEntityId as a comma-separated list of GUIDs and resolves each one to a
    /// polyline in the engine. Any unparsable, missing or open entry aborts the whole read with a
    /// message and an empty list. Example: "a, b,,a" splits to [a, b, a] after trimming and
    /// dropping empties, and yields two lots because the repeat is skipped.
    /// </summary>
    private bool TryReadSelectedLotFromCommands(
        AdjoiningParcelInfoDialogSnapshot snapshot,
        out IReadOnlyList<ScPolyline> originalSelectedLot,
        out string validationMessage)
    {
        // The out list is set first, so every failure path returns an empty list rather than a
        // partial one.
        originalSelectedLot = Array.Empty<ScPolyline>();
        var lotEntityIdText = snapshot.SelectedLotEntityId;
        if (string.IsNullOrWhiteSpace(lotEntityIdText))
        {
            validationMessage = "未保存 SelectedLot；请先在本命令参数中选择宗地线。";
            return false;
        }

        var selectedLots = new List<ScPolyline>();
        foreach (var entityIdText in lotEntityIdText.Split(
                     ',',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Guid.TryParse(entityIdText, out var lotEntityId))
            {
                validationMessage = "SelectedLot 的实体 ID 无效；请先在本命令参数中重新选择宗地线。";
                return false;
            }

            // Scans all engine polylines for each ID, so the cost grows with the number of IDs
            // times the number of entities.
            var lot = Engine.Entities.OfType<ScPolyline>().FirstOrDefault(line => line.Id == lotEntityId);
            if (lot is null)
            {
                validationMessage = "SelectedLot 已不存在；请先在本命令参数中重新选择宗地线。";
                return false;
            }

            // Closure is tested with the tolerance 0.01 passed to IsPolygonClosed.
            if (!GeometryOps.IsPolygonClosed(lot, 0.01))
            {
                validationMessage = "SelectedLot 未闭合；请先在本命令参数中重新选择宗地线。";
                return false;
            }

            // Keeps the first occurrence and preserves input order.
            if (!selectedLots.Contains(lot))
            {
                selectedLots.Add(lot);
            }
        }

        // This is reached when the text held only separators and blanks, such as " , ", so nothing
        // was parsed.
        if (selectedLots.Count == 0)
        {
            validationMessage = "未保存 SelectedLot；请先在本命令参数中选择宗地线。";
            return false;
        }

        originalSelectedLot = selectedLots;
        validationMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Writes the dialog snapshot's style through the executor with no polyline, no segment records
    /// and a zero count. It then reads that section back, adds the dialog's action code and stores
    /// it again.
    /// </summary>
    private void SaveAdjoiningParcelInfoDialogState(
        CadOpenDocument activeDocument,
        AdjoiningParcelInfoDialogResult dialog)
    {
        var snapshot = dialog.Snapshot;
        new AdjoiningParcelExecutor().StoreAdjoiningParcelInfoStyleSidecarData(
            activeDocument.NodSidecarData,
            (ScPolyline?)null,
            snapshot,
            snapshot.LotNumber!,
            string.Empty,
            snapshot.SurveyNumber!,
            (IReadOnlyList<AdjoiningParcelSegmentRecord>?)null,
            0);
        // The read happens after the executor's write, so ActionCode is merged into the freshly
        // written values.
        var metadata = SidecarStore.CollectStringValues(activeDocument.NodSidecarData, SeltaNoSidecarKeys.SectionAdjoiningParcelInfoDialog);
        metadata[SeltaNoSidecarKeys.ActionCode] = dialog.Action.ToString();
        SidecarStore.StoreValueSet(activeDocument.NodSidecarData, SeltaNoSidecarKeys.SectionAdjoiningParcelInfoDialog, metadata, true);
        // The document is marked dirty before the refresh so the refreshed view reflects unsaved
        // changes.
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// With no open documents, the method records a message, signals completion and returns without
    /// starting anything. Otherwise it starts the interactive rescale command on the active
    /// document's sidecar data and returns an already completed task. The rescale itself continues
    /// under the controller.
    /// </summary>
    public Task RescaleDiagramAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("当前没有可调整比例的图形。");
            commandCompleted?.Invoke();
            return Task.CompletedTask;
        }

        var activeDocument = documentService.ActiveDocument;

        var command = new RescaleDiagramCommand(
            Engine,
            CommandLineService,
            activeDocument.NodSidecarData,
            null);
        cadInputController.StartCommand(command, CadToolKind.Decode, false);
        RefreshViewState();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    public Task OpenAdjoiningParcelAsync()
        => ExecuteAdjoiningParcelWorkflowAsync(null!);

    /// <summary>
    /// Runs the same adjoining-parcel workflow as the menu entry, but passes the saved workflow
    /// state.
    /// </summary>
    private Task RunAdjoiningParcelFromWorkflowAsync(OneProcessWorkflowAdjoiningParcelState workflowState)
        => ExecuteAdjoiningParcelWorkflowAsync(workflowState);

    /// <summary>
    /// Restores a saved workflow state into the dialog. Attach mode and text case are trimmed and
    /// compared ignoring case. Example: a null attach mode becomes "", matches neither constant,
    /// and selects segment mode. Likewise, any text case other than title or proper selects upper
    /// case.
    /// </summary>
    internal static void ApplyAdjoiningParcelStateToDialog(
        AdjoiningParcelDialogViewModel dialog,
        OneProcessWorkflowAdjoiningParcelState state)
    {
        var attachMode = state.AttachMode?.Trim() ?? string.Empty;
        if (attachMode.Equals(SeltaNoSidecarKeys.AttachModeTable, StringComparison.OrdinalIgnoreCase))
        {
            dialog.IsTableMode = true;
        }
        else if (attachMode.Equals(SeltaNoSidecarKeys.AttachModeCorner, StringComparison.OrdinalIgnoreCase))
        {
            dialog.IsCornerMode = true;
        }
        else
        {
            dialog.IsSegmentMode = true;
        }

        var textCase = state.TextCase?.Trim() ?? string.Empty;
        if (textCase.Equals(SeltaNoSidecarKeys.TextCaseTitle, StringComparison.OrdinalIgnoreCase) ||
            textCase.Equals(SeltaNoSidecarKeys.TextCaseProper, StringComparison.OrdinalIgnoreCase))
        {
            dialog.IsTitleCase = true;
        }
        else
        {
            dialog.IsUpperCase = true;
        }

        // Delegates to SetIfPresent for each optional text value.
        SetIfPresent(state.PredefinedAdjoiningLabel, value => dialog.SelectedPredefinedOption = value);
        SetIfPresent(state.AdjoiningText, value => dialog.AdjoiningParcelText = value);
        SetIfPresent(state.SelectedLotNumber, value => dialog.SelectedLotNumber = value);

        // Existing rows are discarded and replaced in the saved order, copying From, To and
        // AdjoiningParcel.
        dialog.Rows.Clear();
        foreach (var row in state.Rows)
        {
            dialog.Rows.Add(new AdjoiningParcel
            {
                From = row.From,
                To = row.To,
                AdjoiningParcel = row.AdjoiningParcel
            });
        }

        // Reads IsTableMode after the mode assignment above. A saved AutomaticCreation of true
        // combined with corner mode therefore ends up false.
        if (state.AutomaticCreation && dialog.IsTableMode)
        {
            dialog.IsAutomaticCreation = true;
        }
        else
        {
            dialog.IsAutomaticCreation = false;
        }

        // The three symbol flags are copied as saved, whatever the mode.
        dialog.DrawRiver = state.CreateRiverSymbol;
        dialog.DrawWaterBody = state.CreateWaterBodySymbol;
        dialog.DrawRoad = state.CreateRoadSymbol;
    }

    /// <summary>
    /// Stores the contour options in the active document's contour-options section. Booleans are
    /// lowercased to "true" or "false", unlike the "True" or "False" written by the other builders.
    /// The status is always "Completed". Only the engine is marked dirty here, with no document or
    /// view refresh.
    /// </summary>
    private void SaveContourOptionsState(ContourOptionsUiState state)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SeltaNoSidecarKeys.MinorInterval] = state.MinorInterval.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.MajorInterval] = state.MajorInterval.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.MinorLayer] = state.MinorLayer,
            [SeltaNoSidecarKeys.MajorLayer] = state.MajorLayer,
            [SeltaNoSidecarKeys.MinorLabelLayer] = state.MinorLabelLayer,
            [SeltaNoSidecarKeys.MajorLabelLayer] = state.MajorLabelLayer,
            [SeltaNoSidecarKeys.MinorColorIndex] = state.MinorColorIndex.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.MajorColorIndex] = state.MajorColorIndex.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.SmoothContours] = state.SmoothContours.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.EraseExisting] = state.EraseExisting.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.EraseExistingLabels] = state.EraseExistingLabels.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.SmoothingLevel] = state.SmoothingLevel.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.LabelMajorContours] = state.LabelMajorContours.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.LabelMajorOutside] = state.LabelMajorOutside.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.LabelMajorInside] = state.LabelMajorInside.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.MajorLabelInterval] = state.MajorLabelInterval.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.LabelMajorBothEnds] = state.LabelMajorBothEnds.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.LabelMinorContours] = state.LabelMinorContours.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.LabelMinorOutside] = state.LabelMinorOutside.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.LabelMinorInside] = state.LabelMinorInside.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.MinorLabelInterval] = state.MinorLabelInterval.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.LabelMinorBothEnds] = state.LabelMinorBothEnds.ToString().ToLowerInvariant(),
            [SeltaNoSidecarKeys.LabelTextStyle] = state.LabelTextStyle,
            [SeltaNoSidecarKeys.LabelTextHeight] = state.LabelTextHeight.ToString(CultureInfo.InvariantCulture),
            [SeltaNoSidecarKeys.OptionsStatus] = "Completed",
            [SeltaNoSidecarKeys.SchemaVersion] = SeltaNoSidecarKeys.ContourOptionsContractVersion,
            [SeltaNoSidecarKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };

        SidecarStore.StoreValueSet(documentService.ActiveDocument.NodSidecarData, SeltaNoSidecarKeys.SectionDetectionContourOptions, metadata, true);
        Engine.MarkDirty();
    }

    /// <summary>
    /// The selected monuments are loaded as the survey points of the alignment, and the dialog
    /// opens again.
    /// </summary>
    private void ApplyAlignMonumentSelection(AlignParcelToMonumentsDialogViewModel dialog, IReadOnlyList<ScEntity> entities)
    {
        dialog.LoadSurveySelection(entities);
        // The returned task is discarded, so the selection callback returns without waiting for
        // the dialog to close.
        _ = RunAlignParcelToMonumentsAsync(dialog);
    }

    /// <summary>
    /// Starts a SecondAlt object-selection command. When it reports entities,
    /// ApplyAlignMonumentSelection loads them into this same dialog instance. commandCompleted
    /// fires immediately after the start.
    /// </summary>
    private void StartAlignMonumentSelection(AlignParcelToMonumentsDialogViewModel dialog)
    {
        var command = new ApmObjectSelectionCommand(
            Engine,
            CommandLineService,
            ApmObjectSelectionKind.SecondAlt,
            entities => ApplyAlignMonumentSelection(dialog, entities));
        cadInputController.StartCommand(command, CadToolKind.Text, false);
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Stores the dialog's settings snapshot as one value set in the alignment section, then
    /// refreshes the document and view so they show the change.
    /// </summary>
    private void SaveAlignParcelSettings(AlignParcelToMonumentsDialogViewModel dialog)
    {
        SidecarStore.StoreValueSet(
            documentService.ActiveDocument.NodSidecarData,
            SeltaNoSidecarKeys.SectionAlignParcelToMonuments,
            dialog.BuildSettingsSnapshot(),
            true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
    }

    /// <summary>
    /// Saves the session twice: once as a string value set in the solar section and once as an
    /// object dictionary under the session key in SeltaNoData. The method runs synchronously and
    /// returns a completed task.
    /// </summary>
    private Task SaveSolarObservationSessionAsync(SolarObservationSession session)
    {
        var activeDocument = documentService.ActiveDocument;
        // ToDictionary copies the values into a case-insensitive dictionary. It throws if the
        // source holds two keys differing only by case.
        var metadata = solarSessionService.ToValueDictionary(session)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // Set after the copy, so these two keys overwrite any same-named values from the session.
        metadata[SeltaNoSidecarKeys.SchemaVersion] = SeltaNoSidecarKeys.SolarObservationContractVersion;
        metadata[SeltaNoSidecarKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString("O");
        SidecarStore.StoreValueSet(activeDocument.NodSidecarData, SeltaNoSidecarKeys.SectionSolarObservation, metadata, true);
        activeDocument.NodSidecarData.SeltaNoData[SeltaNoSidecarKeys.SolarObservationSession] = solarSessionService.ToObjectDictionary(session);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record("太阳观测记录已保存。");
        RefreshViewState();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Delegates to the DWG/DXF bridge export.
    /// </summary>
    public Task ExportDocumentActionAsync()
        => ExportDwgDxfBridgeAsync();
}
