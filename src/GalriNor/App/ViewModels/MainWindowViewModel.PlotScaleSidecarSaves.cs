/*
 * Handles main-window actions that write string values into the active document's sidecar data.
 * Plot scale follows one path: PickPlotScaleAndReport computes a result from pick points, stores
 * it only on success, records the message and completes the waiting task. The save methods share a
 * sequence: build or read a string dictionary, stamp a source value and a UTC save time, store it
 * with SidecarStore.StoreValueSet, then call MarkDirty and RefreshActiveDocument. Other helpers
 * parse stored values with fallbacks, log tracked command status, start a label-area pick and
 * compute complex corners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Alignment;
using Avalonia.Threading;
using CloudSync2;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Compute runs before apply, so the sidecar is written only from a finished result. The
    /// message is recorded whether or not the pick succeeded. TrySetResult leaves an already
    /// completed task alone instead of throwing.
    /// </summary>
    private void PickPlotScaleAndReport(
        TaskCompletionSource<PreferencesPlotScalePickResult> completion,
        IReadOnlyList<ScPoint> lastPickPoints,
        int pickPointCount,
        string pickMessage,
        string panelName
    ) {
        var result = ComputePlotScalePick(lastPickPoints, pickPointCount, pickMessage, panelName);
        ApplyPlotScalePick(result, panelName);
        CommandLineService.Record(result.Message);
        completion.TrySetResult(result);
    }

    /// <summary>
    /// Persists plot-scale preferences on the active document.
    /// </summary>
    private void ApplyPlotScalePick(PreferencesPlotScalePickResult result, string panelName) {
        // A failed pick, a blank scale or centre value, or no open documents leaves the sidecar
        // untouched. The open-documents count is checked before ActiveDocument is read.
        if (!result.Success || string.IsNullOrWhiteSpace(result.PlotScale)
            || string.IsNullOrWhiteSpace(result.CenterX) || string.IsNullOrWhiteSpace(result.CenterY)
            || documentService.OpenDocuments.Count == 0) {
            return;
        }

        var document = documentService.ActiveDocument;
        // Existing values are loaded first and only the listed keys are overwritten, so other keys
        // already stored in this sidecar file are kept.
        var values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.PlotScaleSidecarFile());
        values[StringTable.PlotScaleKey()] = result.PlotScale;
        values[StringTable.CenterXKey()] = result.CenterX;
        values[StringTable.CenterYKey()] = result.CenterY;
        values[StringTable.PanelNameKey()] = panelName;
        values[StringTable.SidecarSourceKey()] = StringTable.PreferencesSourceValue();
        // DateTimeOffset.ToString with no format uses the current culture, so the stored text
        // differs between locales.
        values[StringTable.SavedAtUtcKey()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.PlotScaleSidecarFile(), values, true);
        LogMessage(
            $"{StringTable.PlotScaleStoredPrefix()}{result.PlotScale}{StringTable.CenterXLabel()}{result.CenterX}{StringTable.CenterYLabel()}{result.CenterY}{StringTable.PanelLabel()}{panelName}{StringTable.PlotScaleStoredSuffix()}");
        // Marking dirty and refreshing come after the store, so the refreshed document reflects
        // the new values.
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    private PreferencesPlotScalePickResult ComputePlotScalePick(
        IReadOnlyList<ScPoint> lastPickPoints,
        int pickPointCount,
        string pickMessage,
        string panelName
    ) {
        // Min and Max below throw on an empty sequence, so an empty pick list must return a
        // failure before reaching them.
        if (lastPickPoints.Count == 0) {
            return new PreferencesPlotScalePickResult(
                false,
                StringTable.NoPickPointsMessage(),
                null,
                null,
                null
            );
        }

        // Points (2,3) and (10,7) give X 2..10, Y 3..7, width 8 and height 4. These bounds feed
        // only the log line; the scale and centre come from the calculator.
        double minX = lastPickPoints.Min(p => p.X);
        double minY = lastPickPoints.Min(p => p.Y);
        double maxX = lastPickPoints.Max(p => p.X);
        double maxY = lastPickPoints.Max(p => p.Y);
        double width = maxX - minX;
        double height = maxY - minY;
        _ = Math.Max(width, height);

        // The calculator's result alone decides success, scale and centre.
        SurveyPlottingPickResult pickResult = new PlotScaleCalculator().ComputePlotPick(lastPickPoints, pickMessage, string.Empty, pickPointCount);
        // When the calculator gives no plot scale, the log shows the placeholder instead.
        LogMessage(
            $"{pickMessage}{StringTable.BoundsXLabel()}{minX.ToString()}{StringTable.XRangeSeparator()}{maxX.ToString()}" +
            $"{StringTable.BoundsYLabel()}{minY.ToString()}{StringTable.YRangeSeparator()}{maxY.ToString()}" +
            $"{StringTable.WidthLabel()}{width.ToString()}{StringTable.HeightLabel()}{height.ToString()}" +
            $"{StringTable.PanelLabel()}{panelName}{StringTable.PlotScaleLabel()}{pickResult.PlotScale ?? StringTable.EmptyValuePlaceholder()}{StringTable.TrailingMark()}");

        if (!pickResult.Success) {
            return new PreferencesPlotScalePickResult(false, pickResult.Message, null, null, null);
        }

        return new PreferencesPlotScalePickResult(
            true,
            pickResult.Message,
            pickResult.PlotScale,
            pickResult.CenterX,
            pickResult.CenterY
        );
    }

    /// <summary>
    /// Every line goes through the command-line service with the preferences prefix.
    /// </summary>
    private void LogMessage(string message) {
        string line = StringTable.PreferencesLogPrefix() + message;
        CommandLineService.Record(line);
    }

    /// <summary>
    /// Blank or non-integer text gives 2, and int.TryParse also fails on overflow, so "99999999999"
    /// gives 2. Parsed values are clamped to 0..8, so "12" becomes 8 and "-3" becomes 0.
    /// </summary>
    private static int ParseDetailLevel(string raw) {
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) {
            return 2;
        }

        return Math.Clamp(parsed, 0, 8);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The view refresh and the completion
    /// callback run only after the record is written and the document refreshed.
    /// </summary>
    private Task SaveApprovingSignatory(ApprovingSignatoryRecord record) {
        SignatoryStore.WriteRecordToSidecar(documentService.ActiveDocument.NodSidecarData, record);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.ApprovingSignatorySavedMessage());
        RefreshViewState();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The name is normalised and the trailing mark removed before comparison. Eight names match
    /// exactly, and two of them also match as substrings, so longer names containing them are
    /// logged too.
    /// </summary>
    private static void ReportCadCommandStatus(string commandName, string status) {
        string normalized = CadCommandInfo.NormalizeName(commandName).Replace(StringTable.TrailingMark(), string.Empty, StringComparison.Ordinal);
        bool isTracked = normalized == StringTable.TrackedCommandName1()
            || normalized == StringTable.TrackedCommandName2()
            || normalized == StringTable.GetString16979()
            || normalized == StringTable.TrackedCommandName3()
            || normalized == StringTable.GetString16980()
            || normalized == StringTable.GetString16981()
            || normalized == StringTable.GetString16982()
            || normalized == StringTable.GetString16983();
        if (isTracked
            || normalized.Contains(StringTable.GetString16980(), StringComparison.Ordinal)
            || normalized.Contains(StringTable.GetString16981(), StringComparison.Ordinal)) {
            AppLogger.WriteLog(
                $"{StringTable.GetString16977()}{status}{StringTable.GetString16978()}{commandName}{StringTable.LogLineSuffix()}");
        }
    }

    /// <summary>
    /// The dictionary comes from the selection itself rather than from the stored sidecar values,
    /// then gets the tie-point source and save time added.
    /// </summary>
    private Task SaveTiePointSelection(SurveyTiePointSelection selection) {
        var document = documentService.ActiveDocument;
        Dictionary<string, string> values = selection.ToDictionary();
        values[StringTable.SidecarSourceKey()] = StringTable.TiePointSourceValue();
        values[StringTable.SavedAtUtcKey()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.TiePointSidecarFile(), values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.TiePointSavedMessage());
        RefreshViewState();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns an empty string when the key is absent, so callers cannot tell a missing key from a
    /// stored empty value.
    /// </summary>
    private string ReadSelectedDocumentKey() {
        if (!SidecarStore.CollectStringValues(documentService.ActiveDocument.NodSidecarData, StringTable.DocumentKeySidecarFile())
                .TryGetValue(StringTable.DocumentKeyName(), out var value)) {
            return string.Empty;
        }

        return value;
    }

    private void SaveDocumentKey(string value) {
        var document = documentService.ActiveDocument;
        var values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.DocumentKeySidecarFile());
        values[StringTable.DocumentKeyName()] = value;
        values[StringTable.SidecarSourceKey()] = StringTable.DocumentKeySourceValue();
        values[StringTable.SavedAtUtcKey()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.DocumentKeySidecarFile(), values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    /// <summary>
    /// The caller's dictionary is changed in place, because the source and timestamp keys are added
    /// to it before storing.
    /// </summary>
    private void SaveSidecarEntries(Dictionary<string, string> values) {
        var document = documentService.ActiveDocument;
        values[StringTable.SidecarSourceKey()] = StringTable.SidecarEntriesSourceValue();
        values[StringTable.SavedAtUtcKey()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.SidecarEntriesFile(), values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
    }

    private static PolylineByDirectionOptions CreatePolylineByDirectionOptions(
        PolylineByDirectionStartMethod startMethod,
        double? startX,
        double? startY,
        string startLabel
    ) {
        return new PolylineByDirectionOptions(
            startMethod,
            startX,
            startY,
            startLabel,
            Array.Empty<PolylineByDirectionCourseInput>(),
            false,
            string.Empty,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// The returned task finishes only when the pick callback runs. commandCompleted, however,
    /// fires right after the command starts, before any entity is picked.
    /// </summary>
    private Task PickLabelAreaAsync(LabelAreaDialogViewModel dialog) {
        var completion = new TaskCompletionSource();
        // The task completes when the pick command ends: the callback gets the picked entity, or
        // null when the command ends without one.
        cadInputController.StartCommand(
            new LabelAreaAlignObjectPickCommand(Engine, CommandLineService, entity => {
                dialog.TryUseEntity(entity);
                // TrySetResult ignores a second call if the callback runs more than once.
                completion.TrySetResult();
            }),
            CadToolKind.Enable,
            false);
        commandCompleted?.Invoke();
        return completion.Task;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task.
    /// </summary>
    public Task ComputeComplexCorners() {
        var document = documentService.ActiveDocument;
        CommandLineService.Record(StringTable.ComplexCornersStartMessage());
        ComplexCornerMonResult result = new ComplexCornerCalculator().Calculate(Engine, document.NodSidecarData);
        // With no monuments, only the calculator's message is recorded; the document refresh and
        // redraw are skipped.
        if (result.MonumentCount == 0) {
            CommandLineService.Record(result.Message);
            commandCompleted?.Invoke();
            return Task.CompletedTask;
        }

        documentService.RefreshActiveDocument();
        redrawRequested?.Invoke();
        // Reports both the monument count and the number of resultant lot polylines.
        CommandLineService.Record(
            $"{StringTable.MonumentCountPrefix()}{result.MonumentCount}{StringTable.MonumentCountSuffix()}{StringTable.CachedString12832()}{result.ResultantLotPolylineCount}{StringTable.LotPolylineCountSuffix()}");
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    private static Dictionary<string, string> ReadSidecarData(CadOpenDocument document) {
        return PreferencesSidecar.LoadMergedPreferences(document.NodSidecarData, null);
    }

    /// <summary>
    /// The invariant culture is tried first, then the current culture, so "1.5" parses everywhere
    /// and "1,5" only where comma is the decimal separator. A missing key, unparsable text, zero, a
    /// negative value or NaN all return the fallback.
    /// </summary>
    private static double ReadPositiveDouble(IReadOnlyDictionary<string, string> values, string key, double fallback) {
        if (values.TryGetValue(key, out var raw)) {
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)) {
                if (parsed > 0d) {
                    return parsed;
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// Posting at Background priority defers the refresh until higher-priority UI work is done, and
    /// it lets callers on any thread request a refresh.
    /// </summary>
    private void ScheduleRefresh() {
        Dispatcher.UIThread.Post(new Action(RefreshViewState), DispatcherPriority.Background);
    }
}
