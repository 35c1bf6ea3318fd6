/*
 * Drives interactive picks and text commands on the active drawing for the main window. Plot-scale
 * picking starts either a polyline command or a two-point command and turns that command's
 * callbacks into a TaskCompletionSource result that callers can await. The scale comes from the
 * bounding box of the picked points, and successful results are merged into two sidecar value sets
 * on the active document. The closed-polyline area pick uses the same callback-to-task pattern.
 * The text commands and the height update record a message and return early when no document is
 * open; otherwise they start or run their command, refresh view state and raise commandCompleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;
using CadToolKind = Collections.CadToolKind;
using DuplicateRemover = Subdivision.DuplicateRemover;
using NaturalStringComparer = Platform.NaturalStringComparer;
using PlotScaleCalculator = Subdivision.PlotScaleCalculator;
using SidecarStore = Subdivision.SidecarStore;
using StringTable = global::Localization.StringTable;
using TextAnnotationTools = Geometry.TextAnnotationTools;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Runs the polyline or two-point plot-scale pick and returns the pick outcome.
    /// </summary>
    private Task<PreferencesPlotScalePickResult> PickPlotScaleAsync(
        PreferencesPlotScalePickMode mode,
        string method)
    {
        // Only this mode uses a polyline pick with the selection tray; every other mode falls
        // through to the two-point pick below.
        if (mode == PreferencesPlotScalePickMode.PolylineScaleLineAndLotCenter)
        {
            // Duplicates are removed only while a document is open and isLoading is set. The
            // command line then gets either the polyline and line counts or a single message when
            // nothing was removed.
            if (documentService.OpenDocuments.Count > 0 && isLoading)
            {
                DeleteDuplicatesResult preScanResult = new DuplicateRemover().RemoveDuplicates(Engine);
                CommandLineService.Record(
                    preScanResult.TotalCount > 0
                        ? $"{StringTable.EGq()}{preScanResult.PolylineCount}{StringTable.EGR()}{preScanResult.LineCount}{StringTable.EGr()}"
                        : StringTable.EGQ());
            }

            // RunContinuationsAsynchronously keeps the caller's await continuation from running
            // inline inside the command's complete or fail callback.
            var tcs = new TaskCompletionSource<PreferencesPlotScalePickResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Declared before construction so the complete lambda can capture the variable and
            // read LastPickedPolylineEntityId from the command that invoked it.
            SimpleSketchPlotScalePolylinePickCommand? polylineCommand = null;
            polylineCommand = new SimpleSketchPlotScalePolylinePickCommand(
                Engine,
                CommandLineService,
                complete: (picked, label, precision) => CompletePlotScalePick(
                    tcs,
                    picked,
                    precision,
                    label,
                    method,
                    polylineCommand!.LastPickedPolylineEntityId),
                fail: msg =>
                {
                    // The failure record carries no scale or centre, so SavePlotScaleSidecar
                    // writes nothing for it. The tray is still ended, exactly as on the success
                    // path.
                    PreferencesPlotScalePickResult failure = new(false, msg, null, null, null);
                    PolylineSelectionTrayCoordinator.End();
                    SavePlotScaleSidecar(failure, method);
                    tcs.TrySetResult(failure);
                });
            // The command is started first and then handed to the tray coordinator, which receives
            // the same command, engine and command manager.
            CommandManager.StartCommand(polylineCommand, CadToolKind.Text, false);
            PolylineSelectionTrayCoordinator.Begin(polylineCommand, Engine, CommandManager);
            // commandCompleted fires as soon as the pick has started. Only the returned task
            // reports when the pick ends and what it produced.
            commandCompleted?.Invoke();
            return tcs.Task;
        }

        // The two-point path has no duplicate pre-scan and no selection tray.
        var twoPointTcs = new TaskCompletionSource<PreferencesPlotScalePickResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        PreferencesPlotScalePointPickCommand command = new(
            CommandLineService,
            complete: (picked, _) =>
            {
                // Both outcomes reach SavePlotScaleSidecar before the task completes, so an
                // awaiting caller sees the sidecar already updated.
                PreferencesPlotScalePickResult result = ApplyPreferencesTwoPointPlotScale(picked, method);
                SavePlotScaleSidecar(result, method);
                twoPointTcs.TrySetResult(result);
            },
            cancel: msg =>
            {
                PreferencesPlotScalePickResult failure = new(false, msg, null, null, null);
                SavePlotScaleSidecar(failure, method);
                twoPointTcs.TrySetResult(failure);
            });
        CommandManager.StartCommand(command, CadToolKind.Text, false);
        commandCompleted?.Invoke();
        return twoPointTcs.Task;
    }

    /// <summary>
    /// The success path for the polyline pick. An entity id of 0 means no polyline reference is
    /// stored.
    /// </summary>
    private void CompletePlotScalePick(
        TaskCompletionSource<PreferencesPlotScalePickResult> completion,
        IReadOnlyList<ScPoint> pickedPolyline,
        int precision,
        string label,
        string method,
        int pickedPolylineEntityId = 0)
    {
        // The tray is ended before the computation, so it closes even if the result turns out to
        // be a failure.
        PolylineSelectionTrayCoordinator.End();
        PreferencesPlotScalePickResult result = ComputePlotScale(pickedPolyline, precision, label, method);
        SavePlotScaleSidecar(result, method, pickedPolylineEntityId);
        completion.TrySetResult(result);
    }

    /// <summary>
    /// Writes nothing unless the result succeeded, has non-blank scale, centre X and centre Y, and
    /// a document is open. Each of the two value sets is read first and only the listed keys are
    /// overwritten, so any other keys already in a set are kept.
    /// </summary>
    private void SavePlotScaleSidecar(
        PreferencesPlotScalePickResult result,
        string method,
        int polylineEntityId = 0)
    {
        if (result.Success &&
            !string.IsNullOrWhiteSpace(result.PlotScale) &&
            !string.IsNullOrWhiteSpace(result.CenterX) &&
            !string.IsNullOrWhiteSpace(result.CenterY) &&
            documentService.OpenDocuments.Count > 0)
        {
            CadOpenDocument doc = documentService.ActiveDocument;

            // First set: the full record, with scale, centre, method, its own set name, a fixed
            // marker, an optional polyline reference and a timestamp.
            Dictionary<string, string> factoring = SidecarStore.CollectStringValues(
                doc.NodSidecarData,
                StringTable.axp());
            factoring[StringTable.cp()] = result.PlotScale;
            factoring[StringTable.CKP()] = result.CenterX;
            factoring[StringTable.CKo()] = result.CenterY;
            factoring[StringTable.BNP()] = method;
            factoring[StringTable.boR()] = StringTable.axp();
            factoring[StringTable.EGS()] = StringTable.EGs();
            // Skipped for the default 0, which is what the two-point path and failures pass.
            if (polylineEntityId > 0)
            {
                factoring[StringTable.EGT()] = $"{polylineEntityId}{StringTable.EGt()}";
            }

            // The parameterless ToString formats with the current culture, so the stored timestamp
            // text varies with the machine's locale.
            factoring[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
            SidecarStore.CopyAllValuesInto(doc.NodSidecarData, factoring);
            SidecarStore.StoreValueSet(
                doc.NodSidecarData,
                StringTable.axp(),
                factoring,
                true);

            // Second set: only the scale, the two centre values and the method. No marker,
            // reference or timestamp is written here.
            Dictionary<string, string> settings = SidecarStore.CollectStringValues(
                doc.NodSidecarData,
                StringTable.pl());
            settings[StringTable.cp()] = result.PlotScale;
            settings[StringTable.CKP()] = result.CenterX;
            settings[StringTable.CKo()] = result.CenterY;
            settings[StringTable.BNP()] = method;
            SidecarStore.CopyAllValuesInto(doc.NodSidecarData, settings);
            SidecarStore.StoreValueSet(
                doc.NodSidecarData,
                StringTable.pl(),
                settings,
                true);

            // Runs once, after both sets are stored.
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
        }
    }

    /// <summary>
    /// The two picked points span the box the plot scale is fitted to; the centre is written with
    /// three decimals.
    /// </summary>
    private static PreferencesPlotScalePickResult ApplyPreferencesTwoPointPlotScale(IReadOnlyList<ScPoint> picked, string method)
    {
        // The method string is passed as both the label and the method, so two-point messages show
        // the method where the polyline path would show its label.
        return ComputePlotScale(picked, 3, method, method);
    }

    /// <summary>
    /// Takes the axis-aligned bounding box of the vertices, uses its larger side as the span, and
    /// resolves a scale name from that span and the method. For vertices (10,20), (110,20) and
    /// (110,70), width is 100 and height is 50, so the span is 100 and the centre is (60,45).
    /// </summary>
    private static PreferencesPlotScalePickResult ComputePlotScale(
        IReadOnlyList<ScPoint> vertices,
        int precision,
        string label,
        string method)
    {
        // Guard needed because Enumerable.Min and Max throw InvalidOperationException on an empty
        // sequence.
        if (vertices.Count == 0)
        {
            return new PreferencesPlotScalePickResult(
                false,
                StringTable.CVy(),
                null,
                null,
                null);
        }

        double minX = vertices.Min(p => p.X);
        double minY = vertices.Min(p => p.Y);
        double maxX = vertices.Max(p => p.X);
        double maxY = vertices.Max(p => p.Y);
        // A single point, or points that all coincide, give a span of 0. That value is still
        // passed to the calculator.
        double maxSpanFeet = Math.Max(maxX - minX, maxY - minY);
        string computedPlotScale = FormatPlotScaleName(maxSpanFeet, method);
        // A case-insensitive match with this one name is treated as no usable scale. The message
        // then includes the label and the raw span.
        if (computedPlotScale.Equals(StringTable.CHX(), StringComparison.OrdinalIgnoreCase))
        {
            bool success = false;
            return new PreferencesPlotScalePickResult(
                success,
                $"{StringTable.rl()}{label}{StringTable.CVZ()}{maxSpanFeet.ToString()}{StringTable.EGU()}",
                null,
                null,
                null);
        }

        double centerX = minX + ((maxX - minX) / 2.0);
        double centerY = minY + ((maxY - minY) / 2.0);
        // Formatted with the current culture, so the decimal separator can be a comma. These exact
        // strings go into both the message and the sidecar.
        string xText = centerX.ToString(CultureInfo.CurrentCulture);
        string yText = centerY.ToString(CultureInfo.CurrentCulture);
        bool successReturn = true;
        return new PreferencesPlotScalePickResult(
            successReturn,
            $"{StringTable.EGu()}{computedPlotScale}{StringTable.CBL()}{label}{StringTable.Cva()}{xText}{StringTable.iR()}{yText}{StringTable.aRH()}",
            computedPlotScale,
            xText,
            yText);
    }

    /// <summary>
    /// Thin wrapper. Both the span and the method go unchanged to PlotScaleCalculator.
    /// </summary>
    private static string FormatPlotScaleName(double factor, string method)
    {
        return PlotScaleCalculator.ResolvePlotScaleName(factor, method);
    }

    /// <summary>
    /// Returns null when the pick fails, discarding the failure message. Otherwise it returns the
    /// value the command reports.
    /// </summary>
    private async Task<double?> PickClosedPolylineAreaAsync()
    {
        var tcs = new TaskCompletionSource<double?>(TaskCreationOptions.RunContinuationsAsynchronously);
        SimpleSketchClosedPolylineAreaPickCommand? polylineCommand = null;
        void Done(double? value)
        {
            // The check covers the case where a callback runs before the constructor's result has
            // been assigned. In that case the tray, which is not yet begun, is left alone.
            if (polylineCommand is not null)
            {
                PolylineSelectionTrayCoordinator.End();
            }

            tcs.TrySetResult(value);
        }
        polylineCommand = new SimpleSketchClosedPolylineAreaPickCommand(
            Engine,
            CommandLineService,
            complete: value => Done(value),
            fail: _ => Done(null));
        CommandManager.StartCommand(polylineCommand, CadToolKind.Text, false);
        PolylineSelectionTrayCoordinator.Begin(polylineCommand, Engine, CommandManager);
        commandCompleted?.Invoke();
        return await tcs.Task;
    }

    /// <summary>
    /// Adds a default value only for centre keys that are missing, and leaves existing values
    /// untouched. It writes back only when something was added, so a set that is already complete
    /// is not rewritten.
    /// </summary>
    private static void EnsureSidecarCoordinates(CadOpenDocument document)
    {
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axp());
        bool changed = false;
        if (!values.ContainsKey(StringTable.CKP()))
        {
            values[StringTable.CKP()] = StringTable.n();
            changed = true;
        }

        if (!values.ContainsKey(StringTable.CKo()))
        {
            values[StringTable.CKo()] = StringTable.n();
            changed = true;
        }

        if (changed)
        {
            SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.axp(), values, false);
        }
    }

    /// <summary>
    /// The start message is recorded before the document check, so it appears even when the command
    /// is refused.
    /// </summary>
    public Task RunTextTransform()
    {
        CommandLineService.Record(StringTable.EGV());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.EGv());
            commandCompleted?.Invoke();
            return Task.CompletedTask;
        }

        // The same tool kind goes to the command and to StartCommand. The last lambda formats the
        // affected-entity count in the current culture.
        cadInputController.StartCommand(
            new TextTransformCommand(
                Engine,
                CommandLineService,
                StringTable.awx(),
                CadToolKind.Append,
                (tools, drawing, entities) => tools.NormalizeSpacing(drawing, entities),
                StringTable.dAc(),
                count => count.ToString(CultureInfo.CurrentCulture)),
            CadToolKind.Append,
            true);
        // Runs right after the command starts, not after it finishes, like commandCompleted below.
        RefreshViewState();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the two text transforms, no start message is recorded; only the refusal is logged.
    /// </summary>
    public Task RunAlignTextToSegment()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.EGW());
            commandCompleted?.Invoke();
            return Task.CompletedTask;
        }

        // Started through cadInputController, whereas the pick methods above go through
        // CommandManager.
        cadInputController.StartCommand(new AlignTextToSegmentCommand(Engine, CommandLineService), CadToolKind.Remove, false);
        RefreshViewState();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same shape as RunTextTransform, but with the FormatTexts operation, its own messages and the
    /// Prepend tool kind.
    /// </summary>
    public Task RunTextReplaceTransform()
    {
        CommandLineService.Record(StringTable.EGw());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.EGX());
            commandCompleted?.Invoke();
            return Task.CompletedTask;
        }

        cadInputController.StartCommand(
            new TextTransformCommand(
                Engine,
                CommandLineService,
                StringTable.awy(),
                CadToolKind.Prepend,
                (tools, drawing, entities) => tools.FormatTexts(drawing, entities),
                StringTable.dAD(),
                count => count.ToString(CultureInfo.CurrentCulture)),
            CadToolKind.Prepend,
            true);
        RefreshViewState();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unites the layer table with the layer names that entities reference, so layers used by
    /// entities but missing from the table are still listed. Case-insensitive deduplication keeps
    /// the first spelling seen, and table names come first. Blank names are dropped, and natural
    /// sorting puts Layer2 before Layer10.
    /// </summary>
    private IEnumerable<string> GetLayerNames()
    {
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (CadLayer layer in Engine.Layers.Layers)
        {
            if (!string.IsNullOrWhiteSpace(layer.Name))
            {
                names.Add(layer.Name);
            }
        }

        foreach (ScEntity entity in Engine.Entities)
        {
            if (!string.IsNullOrWhiteSpace(entity.LayerName))
            {
                names.Add(entity.LayerName);
            }
        }

        return NaturalStringComparer.SortNatural(names);
    }

    /// <summary>
    /// Null means the workflow starts without preset label state.
    /// </summary>
    public Task StartLabelParcelNoAsync()
    {
        return RunLabelParcelNoWorkflowAsync(null);
    }

    private Task StartLabelParcelNoWorkflow(OneProcessWorkflowLabelParcelNoState workflowState)
    {
        return RunLabelParcelNoWorkflowAsync(workflowState);
    }

    /// <summary>
    /// Always switches the dialog to simple mode. Prefix is copied to both the simple and complex
    /// fields, but only when it is not blank. The boolean and lot fields are copied
    /// unconditionally.
    /// </summary>
    internal static void ApplyLabelParcelNoState(LabelParcelNoDialogViewModel dialog, OneProcessWorkflowLabelParcelNoState state)
    {
        dialog.IsSimpleSelected = true;
        ApplyIfNotEmpty(state.ParcelNumber, value => dialog.ParcelNumber = value);
        if (!string.IsNullOrWhiteSpace(state.Prefix))
        {
            dialog.Prefix = state.Prefix;
            dialog.PrefixComplex = state.Prefix;
        }

        ApplyIfNotEmpty(state.SurveyNumber, value => dialog.SurveyNumber = value);
        dialog.ConcatenateSurvey = state.ConcatenateSurvey;
        dialog.FromDefinition = state.FromDefinition;
        dialog.MotherLot = state.MotherLot;
        dialog.ResultantLot = state.ResultantLot;
        ApplyIfNotEmpty(state.AlphabeticSuffix, value => dialog.AlphabeticSuffix = value);
        ApplyIfNotEmpty(state.NumericSuffix, value => dialog.NumericSuffix = value);
        ApplyIfNotEmpty(state.Increment, value => dialog.Increment = value);
        // A matching suffix type sets both the simple and complex selection flags. A type that
        // matches neither name leaves all four flags as they were.
        if (string.Equals(state.SuffixType, StringTable.aMw(), StringComparison.OrdinalIgnoreCase))
        {
            dialog.AlphabeticSuffixSelected = true;
            dialog.NumericSuffixSelected = false;
            dialog.AlphabeticSuffixComplexSelected = true;
            dialog.NumericSuffixComplexSelected = false;
            return;
        }

        if (string.Equals(state.SuffixType, StringTable.aMY(), StringComparison.OrdinalIgnoreCase))
        {
            dialog.NumericSuffixSelected = true;
            dialog.AlphabeticSuffixSelected = false;
            dialog.NumericSuffixComplexSelected = true;
            dialog.AlphabeticSuffixComplexSelected = false;
        }
    }

    /// <summary>
    /// Cancelling the dialog (null options) only raises commandCompleted, skipping RefreshViewState
    /// and leaving the drawing unchanged.
    /// </summary>
    public async Task UpdateTextHeights()
    {
        CommandLineService.Record(StringTable.EGx());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.EGY());
            commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument document = documentService.ActiveDocument;
        TextAnnotationTools tools = new();
        // The dialog opens on the drawing's stored height settings and returns the options to apply.
        UpdateTextHeightOptions? options = await ShowUpdateTextHeightDialogAsync!(
            new UpdateTextHeightDialogViewModel(SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.pl())));
        if (options is null)
        {
            commandCompleted?.Invoke();
            return;
        }

        UpdateTextHeightExecutionResult result = tools.UpdateTextHeights(Engine, options, true);
        // When no text, circle or callout leader changed, a single message is recorded and no
        // refresh or redraw is requested.
        if (result.TextCount == 0 && result.CircleCount == 0 && result.CalloutLeaderCount == 0)
        {
            CommandLineService.Record(StringTable.EGy());
        }
        else
        {
            // The text count is always reported; the circle and leader lines appear only when
            // their counts are above zero.
            CommandLineService.Record($"{StringTable.EGZ()}{result.TextCount}{StringTable.EGz()}");
            if (result.CircleCount > 0)
            {
                CommandLineService.Record($"{result.CircleCount}{StringTable.EgA()}");
            }

            if (result.CalloutLeaderCount > 0)
            {
                CommandLineService.Record($"{result.CalloutLeaderCount}{StringTable.Ega()}");
            }

            documentService.RefreshActiveDocument();
            redrawRequested?.Invoke();
        }

        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Null means no preset claimant state is passed on.
    /// </summary>
    public Task StartClaimantLabelsAsync()
    {
        return StartClaimantLabelAsync(null);
    }
}
