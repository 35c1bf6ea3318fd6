/*
 * Turns typed command-line input and UI command parameters into actions on the shared CAD engine,
 * the active document, the persisted app settings and the command-line service. ExecuteCommand
 * matches a command word to a zoom, grid, snap, diagnostics or theme action. Every path through it
 * then refreshes view state, requests a redraw and raises commandCompleted, so callers can rely on
 * those hooks after any command, even an unknown one. Zoom actions first store the current view on
 * the active document, giving ZoomToPreviousView one level to swap back to. Toggles change the
 * engine's settings, then save a copy into appSettings. The many small command handlers convert
 * their parameter and forward it to other members of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using CadImport;
using CloudSync2;
using Core;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.CAD.Sketching;
using GalriNor.App.Models;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.UI;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// rawInput must not be null, since it is upper-cased before matching.
    /// </summary>
    private void ExecuteCommand(string rawInput)
    {
        // Upper-casing with the invariant culture makes matching case-insensitive, so "zoom_in"
        // runs the ZOOM_IN branch; the unknown-command message still echoes the text as typed.
        switch (rawInput.ToUpperInvariant())
        {
            case "ZOOM_EXTENTS":
                var extentsCanvas = GetCanvasSize();
                var extentsWidth = extentsCanvas.Item1;
                var extentsHeight = extentsCanvas.Item2;
                ZoomExtents(extentsWidth, extentsHeight);
                break;
            case "ZOOM_IN":
                ZoomByFactor(1.25f);
                CommandLineService.Record("Zoomed in.");
                break;
            case "ZOOM_OUT":
                ZoomByFactor(0.8f);
                CommandLineService.Record("Zoomed out.");
                break;
            case "ZOOM_WINDOW":
                cadInputController.StartZoomCommand("ZOOM_W");
                break;
            case "ZOOM_PREVIOUS":
                ZoomToPreviousView();
                break;
            case "ZOOM_OBJECT":
                ZoomToSelection();
                break;
            case "GRID":
                // Each toggle flips the engine's flag, then saves a copy of the whole settings
                // object, so the saved value is the new state; the engine is marked dirty so the
                // change is drawn.
                Engine.GridSettings.GridEnabled = !Engine.GridSettings.GridEnabled;
                appSettings.GridSettings = CloneGridSettings(Engine.GridSettings);
                settingsStore.Save(appSettings);
                Engine.MarkDirty();
                CommandLineService.Record("Grid " + (Engine.GridSettings.GridEnabled ? "on" : "off"));
                break;
            case "SNAP":
                Engine.GridSettings.SnapToGridEnabled = !Engine.GridSettings.SnapToGridEnabled;
                appSettings.GridSettings = CloneGridSettings(Engine.GridSettings);
                settingsStore.Save(appSettings);
                Engine.MarkDirty();
                CommandLineService.Record("Grid snap " + (Engine.GridSettings.SnapToGridEnabled ? "on" : "off"));
                break;
            case "OSNAP":
                Engine.OsnapSettings.Enabled = !Engine.OsnapSettings.Enabled;
                appSettings.ObjectSnapSettings = CloneOsnapSettings(Engine.OsnapSettings);
                settingsStore.Save(appSettings);
                Engine.MarkDirty();
                CommandLineService.Record("OSNAP " + (Engine.OsnapSettings.Enabled ? "on" : "off"));
                break;
            case "SC_TRACE_CLEAR":
                // The spatial index is refreshed after the overlays are cleared, so it is rebuilt
                // from the cleared state.
                Engine.TemporaryOverlays.ClearExtents();
                Engine.RefreshSpatialIndex();
                CommandLineService.Record("Temporary traces cleared.");
                break;
            case "SC_RENDER_DIAGNOSTICS":
                var overlayOn = CadRenderDiagnostics.Toggle();
                CommandLineService.Record("Render diagnostics FPS overlay " + (overlayOn ? "on" : "off") + " (SC_RENDER_DIAGNOSTICS).");
                break;
            case "SC_MAP_SYMBOL_ARROW":
                ApplyCanvasTheme("ArrowMap");
                CommandLineService.Record("Symbol sketch theme: North arrow.");
                break;
            case "SC_MAP_SYMBOL_REFERENCE_GLYPH":
                ApplyCanvasTheme("ReferenceGlyph");
                CommandLineService.Record("Symbol sketch theme: Reference glyph.");
                break;
            default:
                CommandLineService.Record(rawInput + " command is not available in Level 11.");
                break;
        }

        // These three steps run after every branch, including the default, so even unknown input
        // triggers a refresh, a redraw and commandCompleted.
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Scales the current zoom by zoomStep around the canvas centre; 1.25 and 0.8 multiply to 1, so
    /// zooming in then out returns to the same scale (2.0 becomes 2.5, then 2.0 again).
    /// </summary>
    private void ZoomByFactor(float zoomStep)
    {
        var canvas = GetCanvasSize();
        var canvasWidth = canvas.Item1;
        var canvasHeight = canvas.Item2;
        // With no usable canvas size there is no centre to zoom about, so the view is left
        // untouched and no previous view is saved.
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            return;
        }

        SaveCurrentView();
        // For an 800 by 600 canvas the zoom is anchored at (400, 300).
        Engine.Viewport.ZoomAt(new SKPoint(canvasWidth / 2f, canvasHeight / 2f), (double)(Engine.Viewport.ZoomScale * zoomStep));
    }

    /// <summary>
    /// Fits the view to the combined bounds of all selected entities, recording a message for each
    /// case where it stops early.
    /// </summary>
    private void ZoomToSelection()
    {
        var canvas = GetCanvasSize();
        var canvasWidth = canvas.Item1;
        var canvasHeight = canvas.Item2;
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            CommandLineService.Record("Zoom selection cancelled because the canvas size is unavailable.");
            return;
        }

        var selected = Engine.Selection.SelectedEntities;
        if (selected.Count == 0)
        {
            CommandLineService.Record("Select an entity before using SC_ZOOM_WINDOW.");
            return;
        }

        // The union starts from the first entity's bounds and grows to cover the rest, so one
        // entity gives its own box.
        var bounds = selected[0].GetBounds();
        foreach (var entity in selected.Skip(1))
        {
            bounds.Union(entity.GetBounds());
        }

        // A box with zero width or height is refused; a horizontal line from (0,0) to (10,0) has
        // height 0 and cannot be fitted.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            CommandLineService.Record("Selected entity has no zoomable bounds.");
            return;
        }

        // The view is saved only after every check has passed, so a cancelled zoom keeps the
        // earlier previous view.
        SaveCurrentView();
        Engine.Viewport.FitToBounds(bounds, canvasWidth, canvasHeight, 40f);
        CommandLineService.Record("Zoomed to selection.");
    }

    /// <summary>
    /// Swaps the current view with the stored previous view, so calling it again returns to where
    /// it started; it toggles between two views rather than walking back a history.
    /// </summary>
    private void ZoomToPreviousView()
    {
        var document = documentService.ActiveDocument;
        if (!document.HasPreviousView)
        {
            CommandLineService.Record("No previous view is available.");
            return;
        }

        // The current values are read before SetView changes them, because they become the new
        // previous view.
        var currentZoom = Engine.Viewport.ZoomScale;
        var currentPanX = Engine.Viewport.PanX;
        var currentPanY = Engine.Viewport.PanY;
        Engine.Viewport.SetView(document.PreviousZoomScale, document.PreviousPanX, document.PreviousPanY);
        document.PreviousZoomScale = currentZoom;
        document.PreviousPanX = currentPanX;
        document.PreviousPanY = currentPanY;
        // The flag stays true after a swap, because a view to return to now always exists.
        document.HasPreviousView = true;
        CommandLineService.Record("Restored previous view.");
    }

    /// <summary>
    /// Keeps only one level: each call overwrites the view stored by the one before.
    /// </summary>
    private void SaveCurrentView()
    {
        var document = documentService.ActiveDocument;
        document.PreviousZoomScale = Engine.Viewport.ZoomScale;
        document.PreviousPanX = Engine.Viewport.PanX;
        document.PreviousPanY = Engine.Viewport.PanY;
        document.HasPreviousView = true;
    }

    /// <summary>
    /// Normalises two corner points in any order: (5,1) and (2,4) give left 2, top 1, right 5,
    /// bottom 4.
    /// </summary>
    private static SKRect CreateSelectionRect(ScPoint first, ScPoint second)
    {
        return new SKRect(
            MathF.Min(first.X, second.X),
            MathF.Min(first.Y, second.Y),
            MathF.Max(first.X, second.X),
            MathF.Max(first.Y, second.Y));
    }

    private void ApplyCanvasTheme(string theme)
    {
        appSettings.CanvasTheme = theme;
        settingsStore.Save(appSettings);
        // The dark-canvas flag is a derived property, so it is raised by name after the setting
        // changes.
        OnPropertyChanged(nameof(IsDarkCanvas));
    }

    private void SendCommandLineInput(string commandText, string displayText, bool isEcho, string source)
    {
        CommandLine.AddExecutedCommand(commandText, displayText, isEcho, source);
    }

    /// <summary>
    /// Reloads the panel's history and prompt from the command-line service, then refreshes view
    /// state.
    /// </summary>
    private void RefreshCommandHistory()
    {
        CommandLine.LoadHistory(CommandLineService.History, CommandLineService.CurrentPrompt);
        RefreshViewState();
    }

    /// <summary>
    /// The service is reset and cleared before the history is reloaded, so the panel shows the
    /// emptied history.
    /// </summary>
    private void ResetCommandLine()
    {
        CommandLineService.Reset();
        CommandLineService.Clear();
        RefreshCommandHistory();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Rebuilds the property list from scratch on each call: a placeholder row when nothing is
    /// selected, a count and layer summary for several entities, and detailed rows for exactly one.
    /// </summary>
    private void RefreshSelectedEntityProperties()
    {
        SelectedEntityProperties.Clear();
        var selected = Engine.Selection.SelectedEntities;
        if (selected.Count == 0)
        {
            SelectedEntityProperties.Add(new EntityPropertyItem("State", "No selected entity."));
            return;
        }

        if (selected.Count > 1)
        {
            SelectedEntityProperties.Add(new EntityPropertyItem("State", $"{selected.Count} entities selected."));
            SelectedEntityProperties.Add(new EntityPropertyItem("Layer", "Multiple layers"));
            return;
        }

        var entity = selected[0];
        SelectedEntityProperties.Add(new EntityPropertyItem("Type", entity.GetType().Name));
        SelectedEntityProperties.Add(new EntityPropertyItem("Layer", entity.LayerName));
        SelectedEntityProperties.Add(new EntityPropertyItem("Color", entity.ColorName));
        SelectedEntityProperties.Add(new EntityPropertyItem("Linetype", entity.LineTypeName));
        SelectedEntityProperties.Add(new EntityPropertyItem("Lineweight", CadLineWeight.ToDisplayString(entity.LineWeight)));
        // Text entities get two extra rows; the height shows at most three decimals, so 2.5
        // becomes "2.5".
        if (entity is ScText text)
        {
            SelectedEntityProperties.Add(new EntityPropertyItem("Text", text.Text));
            SelectedEntityProperties.Add(new EntityPropertyItem("Height", text.Height.ToString("0.###")));
        }
    }

    /// <summary>
    /// Builds a new instance with the listed properties copied, so appSettings holds its own object
    /// rather than the engine's; any property not listed keeps a new instance's default.
    /// </summary>
    private static OsnapSettings CloneOsnapSettings(OsnapSettings settings)
    {
        return new OsnapSettings
        {
            Enabled = settings.Enabled,
            Endpoint = settings.Endpoint,
            Midpoint = settings.Midpoint,
            Center = settings.Center,
            Intersection = settings.Intersection,
            Perpendicular = settings.Perpendicular,
            Node = settings.Node,
            Insertion = settings.Insertion,
            Nearest = settings.Nearest,
            SnapToleranceScreenPixels = settings.SnapToleranceScreenPixels
        };
    }

    /// <summary>
    /// Copies grid and snap settings the same way, for persisting into appSettings.
    /// </summary>
    private static GridSettings CloneGridSettings(GridSettings settings)
    {
        return new GridSettings
        {
            GridEnabled = settings.GridEnabled,
            GridXSpacing = settings.GridXSpacing,
            GridYSpacing = settings.GridYSpacing,
            SnapToGridEnabled = settings.SnapToGridEnabled,
            SnapXSpacing = settings.SnapXSpacing,
            SnapYSpacing = settings.SnapYSpacing,
            EqualSnapSpacing = settings.EqualSnapSpacing,
            ShowMinorGrid = settings.ShowMinorGrid,
            MajorGridEvery = settings.MajorGridEvery
        };
    }

    /// <summary>
    /// Returns one line naming the registered application, then one line per item, joined with the
    /// platform newline.
    /// </summary>
    private static string FormatXData(ScEntity entity)
    {
        var xData = entity.XData;
        if (xData is null || xData.Items.Count == 0)
        {
            return "No XData.";
        }

        var lines = new List<string> { "Registered app: " + xData.ApplicationName };
        foreach (var item in xData.Items)
        {
            // The three listed DXF extended-data group codes get a typed label; any other code
            // falls back to the item's generic Value.
            lines.Add(item.Code switch
            {
                1000 => "String: " + item.StringValue,
                1040 => "Real: " + item.DoubleValue,
                1071 => "Integer: " + item.IntegerValue,
                _ => "Code " + item.Code + ": " + item.Value
            });
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The resolvers are set on ScEntity itself, so they apply to all entities and are replaced
    /// whenever another drawing is configured.
    /// </summary>
    private static void ConfigureEntityDisplay(CadDrawing drawing)
    {
        ScEntity.SetLineWeightResolver(new Func<ScEntity, int>(drawing.GetResolvedLineWeight));
        ScEntity.SetColorResolver(new Func<ScEntity, bool, SKColor>(drawing.ResolveEntityColor));
        ScEntity.LineWeightDisplayEnabled = drawing.LineWeightDisplayEnabled;

        // Only Android gets the smaller undo limits; other platforms keep the drawing's own
        // values.
        if (OperatingSystem.IsAndroid())
        {
            drawing.MaxUndoEntries = 12;
            drawing.MaxUndoWeight = 50_000;
        }
    }

    /// <summary>
    /// Pushes the persisted settings into the engine and raises change notifications for the bound
    /// properties that depend on them.
    /// </summary>
    private void ApplySettingsToEngine()
    {
        // The sizes are clamped and written back into appSettings first, so the clamped pickbox
        // size is the one used for the pick tolerance.
        appSettings.PickboxSize = OsnapPickboxVisualSettings.ClampPickboxSize(appSettings.PickboxSize);
        appSettings.OsnapMarkerSize = OsnapPickboxVisualSettings.ClampOsnapMarkerSize(appSettings.OsnapMarkerSize);
        Engine.SetDefaultLineWeight(appSettings.DefaultLineWeight);
        Engine.PickToleranceScreenPixels = (float)appSettings.PickboxSize;
        // Missing grid or object-snap settings fall back to new default instances instead of being
        // skipped.
        Engine.ApplyGridSettings(appSettings.GridSettings ?? new GridSettings(), false);
        Engine.ApplyOsnapSettings(appSettings.ObjectSnapSettings ?? new OsnapSettings(), false);
        OnPropertyChanged(nameof(IsDarkCanvas));
        OnPropertyChanged(nameof(OsnapMarkerSize));
        OnPropertyChanged(nameof(PickboxSize));
        ApplyAndroidStylusSettings();
    }

    /// <summary>
    /// When the panel is docked right a change alters its height; otherwise it alters the history
    /// width, by ±60 from the shrink and grow commands.
    /// </summary>
    private void AdjustCommandPanelSize(double delta)
    {
        if (IsCommandPanelDockedRight)
        {
            CommandPanelHeight += delta;
            commandCompleted?.Invoke();
            return;
        }

        CommandPanelHistoryWidth += delta;
        commandCompleted?.Invoke();
    }

    private void ToggleCommandPanelDockSide()
    {
        IsCommandPanelDockedRight = !IsCommandPanelDockedRight;
        commandCompleted?.Invoke();
    }

    private static string ResolveLabelKey(string key)
    {
        return key switch
        {
            "ORANGE" => "label-key-1",
            "RED" => "label-key-2",
            "MAGENTA" => "label-key-2",
            "PINK" => "label-key-1",
            "PURPLE" => "label-key-3",
            "BLUE" => "label-key-4",
            "CYAN" => "label-key-5",
            "GREEN" => "label-key-6",
            "LIME" => "label-key-7",
            "BROWN" => "label-key-8",
            "WHITE" => "label-key-5",
            _ => "label-key-default"
        };
    }

    /// <summary>
    /// Maps a line weight to a display scale between 1 and 4.
    /// </summary>
    private static double GetLineWeightScale(int lineWeight)
    {
        // A negative normalised index is raised to 0 before the pixel width is looked up.
        var index = CadLineWeight.Normalize((float)lineWeight);
        if (index < 0)
        {
            index = 0;
        }

        // The pixel width times 0.22 is clamped: width 10 gives 2.2, width 2 gives 0.44, raised to
        // 1.
        return Math.Clamp(CadLineWeight.GetPixelWidth(index, true) * 0.22, 1d, 4d);
    }

    private static string GetSketchToolName(SketchTool tool)
    {
        return tool switch
        {
            SketchTool.Pen => "Pen",
            SketchTool.Handwriting => "Handwriting",
            SketchTool.Highlighter => "Highlighter",
            SketchTool.Eraser => "Eraser",
            SketchTool.Arrow => "Arrow",
            SketchTool.Ellipse => "Ellipse",
            SketchTool.Rectangle => "Box",
            SketchTool.Text => "Text",
            _ => tool.ToString()
        };
    }

    /// <summary>
    /// Returns "drawing" for null or blank input; otherwise trims the value and replaces each
    /// character the platform forbids in file names with '-'.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? "drawing" : value.Trim();
        // '/' is in the invalid set on every platform, so "site/plan" becomes "site-plan".
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '-');
        }

        return safe;
    }

    private static readonly string[] themeNameKeys =
    [
        "theme-01", "theme-02", "theme-03", "theme-04", "theme-05", "theme-06", "theme-07",
        "theme-08", "theme-09", "theme-10", "theme-11", "theme-12", "theme-13", "theme-14",
        "theme-15", "theme-16", "theme-17", "theme-18", "theme-19", "theme-20", "theme-21"
    ];

    private static readonly string[] themeAliasKeys =
    [
        "YELLOW", "ORANGE", "RED", "MAGENTA", "PINK", "PURPLE", "BLUE", "CYAN", "GREEN", "LIME", "BROWN", "WHITE"
    ];

    private static readonly TimeSpan autoHideDelay = TimeSpan.FromSeconds(3d);

    private Task<LicenseStartupReminderResult> ShowLicenseStartupReminder(ReminderMessage message)
    {
        return ShowLicenseStartupReminderAsync.Invoke(message);
    }

    /// <summary>
    /// A null parameter becomes an empty string, so the profile switch and the two CanExecute
    /// checks below always receive a non-null value.
    /// </summary>
    private Task ExecuteParameterCommandAsync(object parameter)
    {
        var value = parameter?.ToString() ?? string.Empty;
        return SwitchProfileAsync(value, true);
    }

    private bool CanExecuteParameterCommand(object parameter)
    {
        var value = parameter?.ToString() ?? string.Empty;
        return EvaluateCommandState(value);
    }

    private bool CanExecuteTextCommand(object parameter)
    {
        var value = parameter?.ToString() ?? string.Empty;
        return IsAllowedCommand(value);
    }

    private Task CheckLicenseCommandAsync(object parameter)
    {
        return SubmitCommandLineAsync();
    }

    private void ActivateCadDocumentCommand(object parameter)
    {
        if (parameter is CadOpenDocument document)
        {
            documentService.ActivateDocument(document);
        }
    }

    private void CloseCadDocumentCommand(object parameter)
    {
        if (parameter is CadOpenDocument document)
        {
            // The returned task is discarded, so the command returns before the document has
            // finished closing.
            _ = CloseDocumentAsync(document);
        }
    }

    /// <summary>
    /// Accepts either a recent-file item or a plain path string; any other parameter is ignored.
    /// </summary>
    private void ExecuteOpenRecentFile(object parameter)
    {
        if (parameter is RecentFileItem item)
        {
            OpenRecentFileAsync(item.FilePath);
            return;
        }

        if (parameter is string path)
        {
            OpenRecentFileAsync(path);
        }
    }

    private void ClearRecentFileListCommand(object parameter)
    {
        ClearRecentFiles();
    }

    private void ShrinkCommandPanelCommand(object parameter)
    {
        AdjustCommandPanelSize(-60d);
    }

    private void GrowCommandPanelCommand(object parameter)
    {
        AdjustCommandPanelSize(60d);
    }

    private void ToggleCommandPanelDockCommand(object parameter)
    {
        ToggleCommandPanelDockSide();
    }

    private void ResetCommandLineCommand(object parameter)
    {
        ResetCommandLine();
    }

    private void CancelImportCommand(object parameter)
    {
        CancelDwgDxfImport();
    }

    private bool CanCancelImportCommand(object parameter)
    {
        return CanCancelDwgDxfImport;
    }

    private void CancelOverlayDownloadCommand(object parameter)
    {
        CancelAutoOverlayDownload();
    }

    private bool CanCancelOverlayDownloadCommand(object parameter)
    {
        return CanCancelAutoOverlayDownload;
    }

    private void ToggleToolbarGroupCommand(object parameter)
    {
        // Unlike the profile commands above, these handlers pass null on when the parameter is
        // null.
        ToggleGroupVisibility(parameter?.ToString());
    }

    private void HideToolbarGroupCommand(object parameter)
    {
        SetGroupVisibility(parameter?.ToString(), false);
    }

    private void LoadToolbarProfileCommand(object parameter)
    {
        LoadProfile(parameter?.ToString());
    }

    private void SetToolbarSizeCommand(object parameter)
    {
        SetToolbarSize(parameter?.ToString());
    }

    private void ToggleMoveModeCommand(object parameter)
    {
        ToggleMoveMode();
    }

    private void ApplySketchToolCommand(object parameter)
    {
        ApplySketchTool(parameter?.ToString());
    }

    private void ApplySketchStyleCommand(object parameter)
    {
        ApplySketchStyle(parameter?.ToString());
    }

    private void ApplySketchColorCommand(object parameter)
    {
        ApplySketchColor(parameter?.ToString());
    }

    private void ToggleSketchFloatBarCommand(object parameter)
    {
        IsSketchFloatBarVertical = !IsSketchFloatBarVertical;
    }

    private void ClearSketchCommand(object parameter)
    {
        ClearSketchpad();
    }

    private void UndoSketchCommand(object parameter)
    {
        UndoSketch();
    }

    private void RedoSketchCommand(object parameter)
    {
        RedoSketch();
    }

    private Task CaptureScreenshotCommandAsync(object parameter)
    {
        return CaptureScreenshotAsync();
    }

    private void CloseSketchCommand(object parameter)
    {
        CloseSketchpad();
    }

    private void ToggleSketchLayersCommand(object parameter)
    {
        IsSketchLayersExpanded = !IsSketchLayersExpanded;
    }

    private void ToggleLayerVisibilityCommand(object parameter)
    {
        ToggleLayerVisibility(parameter);
    }

    private void ToggleLayerLockCommand(object parameter)
    {
        ToggleLayerLock(parameter);
    }

    private void ActivateSketchLayerCommand(object parameter)
    {
        ActivateSketchLayer(parameter);
    }

    private void CreateSketchLayerCommand(object parameter)
    {
        AddSketchLayer();
    }

    private void DuplicateSketchLayerCommand(object parameter)
    {
        DuplicateSketchLayer(parameter);
    }

    private void RefreshComPortsCommand(object parameter)
    {
        RefreshComPorts();
    }

    private Task ApplyLocationSettingsCommandAsync(object parameter)
    {
        return ApplyLocationSettingsAsync();
    }

    private Task ExecuteReminderCommandAsync(object parameter)
    {
        return StopLocationOverlayOnExitAsync();
    }

    private void ZoomToLocationCommand(object parameter)
    {
        ZoomToLocation();
    }

    private bool CanExecuteOverlayCommand(object parameter)
    {
        return LocationOverlayPosition is not null;
    }

    private void ShowLocationProjectionCommand(object parameter)
    {
        ShowLocationProjection();
    }

    private void ApplyLocationProjectionCommand(object parameter)
    {
        ApplyLocationProjection();
    }

    private void HideLocationProjectionCommand(object parameter)
    {
        HideLocationProjection();
    }

    private bool IsSelectedSketchColor(SketchColorOption option)
    {
        return option.Color == selectedSketchColor;
    }

    /// <summary>
    /// Interlocked.Exchange writes the zero atomically, so other threads changing the counter see a
    /// whole value.
    /// </summary>
    private void ResetPendingOperations()
    {
        Interlocked.Exchange(ref pendingOperationCount, 0);
        RefreshLocationState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// A non-positive TotalFiles drops the counter: total 5, completed 2 gives "Title: 2/5 - item",
    /// while total 0 gives "Title: item".
    /// </summary>
    private void UpdateProgressStatus(SyncProgress progress)
    {
        var counter = progress.TotalFiles <= 0
            ? string.Empty
            : $"{progress.CompletedFiles}/{progress.TotalFiles}";
        StatusText = !string.IsNullOrWhiteSpace(counter)
            ? $"{progress.Title}: {counter} - {progress.CurrentItem}"
            : progress.Title + ": " + progress.CurrentItem;
    }

    private void PostCommandLineMessage(string text)
    {
        CommandLineService.Record(text);
    }

    private void RaiseApplicationCloseRequest()
    {
        onUndoRequested?.Invoke();
    }

    private void LogCommandLineMessage(string text)
    {
        CommandLineService.Record(text);
    }

    private IReadOnlyCollection<string> GetRegisteredApplications()
    {
        return documentService.ActiveDocument.RegisteredApplications;
    }

    private void RequestRedraw()
    {
        redrawRequested?.Invoke();
        RefreshViewState();
    }
}
