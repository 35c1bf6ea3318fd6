/*
 * Glue methods that pass work to the CAD input controller, the document service or the command
 * line, then bring the window up to date. Most of them end with some mix of refreshing the active
 * document, calling RefreshViewState, invoking redrawRequested and invoking commandCompleted, and
 * the order of those calls differs from method to method. Each delegate is invoked through a null
 * check, so a step does nothing when it has no subscriber. Two static helpers build
 * SeltaNoDataField entries, and two nested types hold settings-target data and the state of a
 * toolbar drag.
 */
using Avalonia.Layout;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Parcel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task RunConformanceReportAsync(ConformanceReportRequest request)
    {
        await GenerateConformanceReportAsync(request);
    }

    /// <summary>
    /// Declared async void, so any exception must be caught here or the caller never sees it. A
    /// failure is written to StatusText and to the command line, and the view state is refreshed.
    /// On this path commandCompleted is invoked only when an exception is caught.
    /// </summary>
    private async void ClearSelectionSafely()
    {
        try
        {
            await ClearSelectionAsync();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            CommandLineService.Record(StringTable.FBw() + ex.Message);
            RefreshViewState();
            commandCompleted?.Invoke();
        }
    }

    private void ResetAndNotify()
    {
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private void RedrawAndRefreshActiveDocument()
    {
        redrawRequested?.Invoke();
        documentService.RefreshActiveDocument();
    }

    private void NotifyThenReset()
    {
        redrawRequested?.Invoke();
        RefreshViewState();
    }

    private void RecordTitleOcrProgress(string text)
    {
        CommandLineService.Record(text);
    }

    private void RecordSavedSketchPlanPath(string text)
    {
        CommandLineService.Record(text);
    }

    private void ApplyExecutionResult(ScMultiBPolyExecutionResult result)
    {
        documentService.RefreshActiveDocument();
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// The view is refreshed, redrawn and marked complete whether or not the controller accepted
    /// the text. Only the returned flag tells the caller whether the text was handled.
    /// </summary>
    private bool TryRunCommand(string text)
    {
        var handled = cadInputController.TrySendTextToCommand(text);
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        return handled;
    }

    /// <summary>
    /// Starts the command first, so the refresh and redraw that follow show the new command's
    /// state.
    /// </summary>
    private void ExecuteCadCommand(ICadCommand command, CadToolKind kind)
    {
        cadInputController.StartCommand(command, kind, false);
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Resets the active command before refreshing, so the view no longer shows that command.
    /// </summary>
    internal void CommitChanges()
    {
        cadInputController.ResetCommand(false, true);
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void ResetSession()
    {
        documentService.RefreshActiveDocument();
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// A canvas width or height of zero or less returns false before SaveCurrentView is called. For
    /// example, a 0 × 600 canvas leaves both the saved view and the viewport unchanged. Otherwise
    /// the current view is saved before FitToBounds changes it, and true is returned.
    /// </summary>
    private bool FitViewportToRect(SKRect bounds)
    {
        var (width, height) = GetCanvasSize();
        if (width <= 0f || height <= 0f)
            return false;

        SaveCurrentView();
        Engine.Viewport.FitToBounds(bounds, width, height, 40f);
        redrawRequested?.Invoke();
        RefreshViewState();
        return true;
    }

    private void RefreshActiveDocumentAndView()
    {
        documentService.RefreshActiveDocument();
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private Task<SaveChangesChoice> GetSaveChoiceAsync()
    {
        return ConfirmSaveChanges();
    }

    private Task ShowTextViewerAsync(string title, string content)
    {
        return ShowTextViewerDialogAsync(title, content, null);
    }

    private void RaiseChanged()
    {
        redrawRequested?.Invoke();
    }

    private void RecordScaleBlocksMessage(string text)
    {
        CommandLineService.Record(text);
    }

    private void RecordMappingFileStatus(string text)
    {
        CommandLineService.Record(text);
    }

    private void RecordSurfacePasteMessage(string text)
    {
        CommandLineService.Record(StringTable.ELW() + text);
    }

    private void NotifyChanged()
    {
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Builds the point-layer candidates from the current Engine and passes them to the selection
    /// dialog. The result is null when nothing is chosen.
    /// </summary>
    private Task<string?> SelectTopoPointGroupAsync()
    {
        return SelectPointGroupAsync(topoPointImporter.GetPointLayerCandidates(Engine));
    }

    /// <summary>
    /// Progress is applied to the overlay before its message is handled.
    /// </summary>
    private void OnMapDownloadProgress(MapDataDownloadProgress progress)
    {
        ApplyAutoOverlayProgress(progress);
        HandleAutoOverlayMessage(progress);
    }

    /// <summary>
    /// The value comes from the stored values when the key is present, and from the default
    /// otherwise. If the value is not blank and does not match any option, ignoring case, a copy of
    /// the options is made with the value added at the end, so the current value stays selectable.
    /// For example, options A, B with stored "c" give A, B, c. Stored "b" matches "B", so the
    /// options are left as they are. When the options are null, the choices stay null.
    /// </summary>
    private static SeltaNoDataField CreateDataField(
        string key,
        string label,
        string defaultValue,
        IReadOnlyList<string>? options,
        IReadOnlyDictionary<string, string> values)
    {
        var value = values.TryGetValue(key, out var stored) ? stored : defaultValue;
        var choices = options;
        if (options != null
            && !string.IsNullOrWhiteSpace(value)
            && !options.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            var items = new string[options.Count + 1];
            var index = 0;
            foreach (var option in options)
            {
                items[index] = option;
                index++;
            }
            items[index] = value;
            choices = new ArrayReadOnlyList<string>(items);
        }

        return new SeltaNoDataField(key, label, value, false, true, choices);
    }

    /// <summary>
    /// Builds a read-only field with a null value and no choices, the reverse flags of
    /// CreateDataField.
    /// </summary>
    internal static SeltaNoDataField CreateReadOnlyField(string key, string label)
    {
        return new SeltaNoDataField(key, label, null, true, false, null);
    }

    private void RecordToCommandLine(string text)
    {
        CommandLineService.Record(text);
    }

    private sealed record MoreSettingsTarget(
        string Label,
        string PluginFormName,
        string JsonFileName,
        string JsonCompatibilityNotes);

    /// <summary>
    /// Records a toolbar group's dock zone, orientation, order and floating position as they were
    /// when the drag began, along with the pointer's start point, its offset and the group's size.
    /// All of these are fixed at construction. Only HasMoved and PendingDockZone can change while
    /// the drag goes on.
    /// </summary>
    private sealed class ToolbarDragState
    {
        public ToolbarDragState(
            ToolbarGroupViewModel group,
            string originalDockZone,
            Orientation originalOrientation,
            int originalOrder,
            double originalFloatingLeft,
            double originalFloatingTop,
            double startPointerX,
            double startPointerY,
            double pointerOffsetX,
            double pointerOffsetY,
            double width,
            double height)
        {
            Group = group;
            OriginalDockZone = originalDockZone;
            OriginalOrientation = originalOrientation;
            OriginalOrder = originalOrder;
            OriginalFloatingLeft = originalFloatingLeft;
            OriginalFloatingTop = originalFloatingTop;
            StartPointerX = startPointerX;
            StartPointerY = startPointerY;
            PointerOffsetX = pointerOffsetX;
            PointerOffsetY = pointerOffsetY;
            Width = width;
            Height = height;
        }

        public ToolbarGroupViewModel Group { get; }

        public string OriginalDockZone { get; }

        public Orientation OriginalOrientation { get; }

        public int OriginalOrder { get; }

        public double OriginalFloatingLeft { get; }

        public double OriginalFloatingTop { get; }

        public double StartPointerX { get; }

        public double StartPointerY { get; }

        public double PointerOffsetX { get; }

        public double PointerOffsetY { get; }

        public double Width { get; }

        public double Height { get; }

        public bool HasMoved { get; set; }

        public string? PendingDockZone { get; set; }
    }
}
