/*
 * Routes canvas input and preference workflows into the CAD engine: zooming, hover pre-highlight,
 * click and box selection, escape cancellation, object-snap settings, and interactive area and
 * plot-scale picks. Most handlers change Engine state, record a message through
 * CommandLineService, then call RefreshViewState and raise redrawRequested and commandCompleted so
 * the canvas repaints and the prompt updates. Pick methods start a command through CommandManager
 * and hand back a Task that the command's callback completes. Location/projection and preferences
 * workflow states are trimmed and normalized, then written into the active document's sidecar and
 * metadata, the projection service, or the preferences dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Collections;
using Core;
using Geometry;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Location;
using GalriNor.App.Resources.Lang;

namespace GalriNor.App.ViewModels;

/// <summary>
/// ViewModel principal que conecta las vistas XAML con el motor del CAD independiente.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    public string? GetActiveDocumentDirectory()
    {
        // FilePath wins over BridgeSourceFilePath; if both are null or whitespace the method
        // returns null, otherwise the folder part, e.g. "jobs/lot.dwg" gives "jobs".
        var path = documentService.ActiveDocument.FilePath
            ?? documentService.ActiveDocument.BridgeSourceFilePath;

        return string.IsNullOrWhiteSpace(path)
            ? null
            : Path.GetDirectoryName(path);
    }

    /// <summary>
    /// Zoom to extents usando el tamaño real del canvas.
    /// </summary>
    public void ZoomExtents(float canvasWidth, float canvasHeight)
    {
        var extents = Engine.GetSelectionBounds();
        // A null bounds result means there is nothing to fit, so the view is left untouched and no
        // view is saved.
        if (extents == null)
        {
            CommandLineService.Record(LangGlobal.Get("CAD_AlertNoEntities", "There are no entities to center."));
            return;
        }

        // The current view is saved only once a zoom is certain to happen, so the early-return
        // paths store nothing.
        SaveCurrentView();
        // The caller supplies the canvas size here, whereas ZoomWindow asks the GetCanvasSize
        // delegate for it.
        Engine.Viewport.FitToBounds(extents.Value, canvasWidth, canvasHeight, 40f);
        this.CommandLineService.Record(LangGlobal.Get("CAD_ViewportCentered", "Viewport centered."));

        RefreshViewState();
        this.commandCompleted?.Invoke();
    }

    public void ZoomWindow(ScPoint firstCorner, ScPoint secondCorner)
    {
        var (canvasWidth, canvasHeight) = this.GetCanvasSize.Invoke();
        // A zero or negative size means the native canvas has not been measured yet, and fitting
        // to it would be meaningless.
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            CommandLineService.Record(LangGlobal.Get("CAD_NativeViewportNotReady", "The native viewport is not ready."));
            return;
        }

        var bounds = CreateSelectionRect(firstCorner, secondCorner);
        // A rectangle with no width or height is treated as a second corner not yet given, so the
        // user is prompted and the view stays as it was.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            CommandLineService.Record(LangGlobal.Get("CAD_AlertWindowZoomSecondPoint", "Specify a second corner to define the window zoom area."));
            return;
        }

        SaveCurrentView();
        Engine.Viewport.FitToBounds(bounds, canvasWidth, canvasHeight, 40f);
        this.CommandLineService.Record(LangGlobal.Get("CAD_WindowZoomApplied", "Viewport centered to the selected zoom window."));
        RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }

    public void UpdateCoordinateText(ScPoint point)
    {
        // The values are formatted with three decimals in the current culture, e.g. X 1234.5 shows
        // as "1234.500".
        this.CoordinateText = string.Format(
            LangGlobal.Get("CAD_CoordinatesUtmFormat", "Coordinates UTM (X: {0}, Y: {1})"),
            point.PreciseX.ToString("0.000"),
            point.PreciseY.ToString("0.000"));
    }

    public void UpdateHoverPreview(ScPoint point)
    {
        // Hover highlighting is cleared when pre-highlight is suppressed or the pickbox is hidden;
        // otherwise the pickbox size is the hit-test tolerance.
        this.HoverEntity = this.SuppressObjectPreHighlight || !this.IsPickboxVisible
            ? null
            : Engine.HitTestEntityWithTolerance(point, (float)this.PickboxSize);
    }

    public void ToggleObjectSnap()
    {
        Engine.OsnapSettings.Enabled = !Engine.OsnapSettings.Enabled;
        // The stored settings come from CloneOsnapSettings rather than the engine's own object,
        // and are saved right away so the toggle persists.
        this.appSettings.ObjectSnapSettings = CloneOsnapSettings(this.Engine.OsnapSettings);
        this.settingsStore.Save(this.appSettings);
        // The spatial index is rebuilt after the toggle so snapping queries see the new Enabled
        // state.
        this.Engine.RefreshSpatialIndex();
        this.CommandLineService.Record(LangGlobal.Get("CAD_ToggleObjectSnap", "OSNAP ") + (Engine.OsnapSettings.Enabled ? LangGlobal.Get("Common_On", "ON") : LangGlobal.Get("Common_Off", "OFF")));
        // Raised by name because IsObjectSnapEnabled reads the engine settings and has no setter
        // that would notify.
        OnPropertyChanged("IsObjectSnapEnabled");
    }

    private void ApplyAndroidStylusSettings()
    {
        var settings = appSettings;
        // A missing stylus section is created and stored back into appSettings, so later reads
        // share that instance; it is not saved to disk here.
        var input = settings.AndroidStylus ?? (settings.AndroidStylus = new AndroidStylusSettings());
        InputEvents.IsInputEnabled = input.PalmRejectionEnabled;
        // The overlay shows whenever an eraser-end action other than None is configured.
        InputEvents.IsOverlayVisible =
            input.EraserEndAction != AndroidStylusEraserAction.None;
    }

    public void PerformSelectionAt(ScPoint point, PickModifierKeys modifiers = PickModifierKeys.None)
    {
        // Candidates are gathered within the pickbox, then the pick tolerance is turned into world
        // units by dividing pixels by ZoomScale, with at least one pixel: PickboxSize 0.5 at
        // ZoomScale 4 gives 1/4 = 0.25; PickboxSize 8 at ZoomScale 2 gives 4.
        var hitCandidates = Engine.HitTestEntities(point, (float)PickboxSize);
        float tolerance = MathF.Max(1f, (float)PickboxSize) / Engine.Viewport.ZoomScale;
        var clicked = Engine.Selection.PickEntityAt(point, hitCandidates, tolerance);

        if (clicked == null)
        {
            // Clicking empty space clears the whole selection.
            Engine.Selection.DeselectAll(Engine.Entities);
        }
        else if (modifiers.HasFlag(PickModifierKeys.IncludeLabels))
        {
            // The modifier toggles the clicked entity: a selected one is removed, any other added.
            if (Engine.Selection.SelectedEntities.Contains(clicked))
            {
                Engine.Selection.RemoveFromSelection(Engine.Entities, new SingleItemList<ScEntity>(clicked));
            }
            else
            {
                Engine.Selection.AddToSelection(Engine.Entities, new SingleItemList<ScEntity>(clicked));
            }
        }
        else
        {
            // Without the modifier a click adds to the existing selection rather than replacing
            // it.
            Engine.Selection.AddToSelection(Engine.Entities, new SingleItemList<ScEntity>(clicked));
        }

        // SelectedEntity becomes null on an empty click, and the hover entity is dropped so no
        // pre-highlight stays on the picked object.
        SelectedEntity = clicked;
        HoverEntity = null;
        StatusText = clicked == null
            ? LangGlobal.Get("CAD_ObjectSelectionNone", "No object selected.")
            : modifiers.HasFlag(PickModifierKeys.IncludeLabels)
                ? string.Format(LangGlobal.Get("CAD_SelectionUnselectedFormat", "Unselected entity: {0}"), clicked.GetType().Name)
                : string.Format(LangGlobal.Get("CAD_SelectionSelectedFormat", "Selected entity: {0}"), clicked.GetType().Name);

        RefreshViewState();
        commandCompleted?.Invoke();
    }

    public void CompleteSelectionBox(ScPoint start, ScPoint end, bool isShiftPressed, PickModifierKeys modifiers = PickModifierKeys.None)
    {
        // Forwards start, end and modifiers to the overload below.
        this.CompleteSelectionBox(start, end, modifiers);
    }

    public void CompleteSelectionBox(ScPoint start, ScPoint end, PickModifierKeys modifiers = PickModifierKeys.None)
    {
        // A drag whose X increases from start to end is reported as a window selection, any other
        // as crossing; e.g. start (0,0) to end (10,5) is a window.
        string selectionMode = Intersections.IsXAscending(start, end)
            ? LangGlobal.Get("CAD_SelectionWindow", "window selection")
            : LangGlobal.Get("CAD_SelectionCrossing", "crossing selection");

        HoverEntity = null;

        // While a command is collecting objects, the box belongs to that command and this method
        // sets no status and does not call RefreshViewState.
        if (this.cadInputController.IsSelectingObjects)
        {
            this.cadInputController.HandleAutoWindowSelection(start, end, modifiers);
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
            return;
        }

        // An active Advanced tool (erase) is applied to everything in the window instead of
        // selecting it; a right-to-left drag also takes what the box crosses.
        if (this.cadInputController.CurrentTool == CadToolKind.Advanced)
        {
            // Crossing mode is passed as the opposite of the drag direction, and the count of
            // removed entities drives the message, e.g. "window selection: 3 objects processed."
            int affectedCount = this.Engine.RemoveEntitiesWithUndo(
                this.Engine.SelectEntitiesInBox(start, end, !Intersections.IsXAscending(start, end)),
                global::Localization.StringTable.EraseCommand);
            this.StatusText = affectedCount != 0
                ? $"{selectionMode}{LangGlobal.Get("CAD_SelectionToolAffectedPrefix", ": ")}{affectedCount}{LangGlobal.Get("CAD_SelectionToolAffectedSuffix", " objects processed.")}"
                : selectionMode + LangGlobal.Get("CAD_SelectionToolNone", ": no objects found.");
            this.CommandLineService.Record(this.StatusText);
            this.RefreshViewState();
            this.redrawRequested?.Invoke();
            this.commandCompleted?.Invoke();
            return;
        }

        // In plain selection the query uses a fixed true argument whatever the drag direction, so
        // selectionMode here only labels the message.
        var selectedEntities = this.Engine.QueryEntitiesInBox(start, end, true);
        this.Engine.ApplySelection(selectedEntities, modifiers.HasFlag(PickModifierKeys.IncludeLabels));

        // With the default format, three objects in a right-to-left drag with the modifier read
        // "crossing selection: 3 objects with Shift."
        this.StatusText = string.Format(
            LangGlobal.Get("CAD_SelectionResult", "{0}: {1} objects{2}."),
            selectionMode,
            selectedEntities.Count,
            modifiers.HasFlag(PickModifierKeys.IncludeLabels) ? LangGlobal.Get("Common_WithShiftSuffix", " with Shift") : string.Empty);
        this.CommandLineService.Record(this.StatusText);

        this.RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }

    public void ShowReadyStatus()
    {
        this.StatusText = LangGlobal.Get("CAD_AlertSelectionControlsPanel", "Selection is managed from the right-side command controls panel.");
        this.CommandLineService.Record(this.StatusText);
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// Async-named alias for CancelActiveCommand.
    /// </summary>
    public Task CancelActiveCommandAsync() => CancelActiveCommand();

    public Task CancelActiveCommand()
    {
        // When TryCancelTinGeneration reports true, only the cooldown message is recorded; no
        // input, sketch, grip or selection state is reset.
        if (this.TryCancelTinGeneration())
        {
            CommandLineService.Record(LangGlobal.Get("CAD_EscapeIgnoredPostButtonCooldown", "ESC ignored because it occurred less than a second after pressing a post-processing button."));
            return Task.CompletedTask;
        }

        ClearEscapeTransientInputState();
        this.CommandLine.InputText = string.Empty;
        // These flags are read before the teardown below clears the state they describe, and they
        // decide the message afterwards.
        var hadSketch = Engine.Sketchpad.IsEnabled;
        var hadGripEdit = gripService.ActiveGrip is not null;
        var hadObjectSelection = Engine.Selection.SelectedEntities.Count > 0;
        var hadActiveCommandState = cadInputController.HasActiveCommandState;

        // The running sketch operation is cancelled before the sketchpad is disabled, then any
        // grip edit is cancelled, and only then is the command reset.
        if (Engine.Sketchpad.HasActiveOperation)
        {
            Engine.Sketchpad.CancelActiveOperation();
        }

        if (Engine.Sketchpad.IsEnabled)
        {
            Engine.Sketchpad.Disable();
        }

        if (gripService.ActiveGrip is not null)
        {
            gripService.CancelEdit();
        }

        cadInputController.ResetCommand(hadActiveCommandState, true);
        var handledByCommand = hadActiveCommandState;

        // After a grip edit is cancelled the selection is kept; in every other case it is cleared.
        if (!hadGripEdit)
        {
            Engine.Selection.DeselectAll(Engine.Entities);
        }

        HoverEntity = null;
        // Messages follow a priority: sketch or grip edit first, then object selection, then a
        // bare command state; e.g. Esc with two objects selected and no command records "Object
        // selection cancelled." and resets the prompt.
        if (!handledByCommand)
        {
            if (hadSketch || hadGripEdit)
            {
                StatusText = AppLang.Main_SelectionCleared;
                CommandLineService.Record(StatusText);
                CommandLineService.Reset();
            }
            else if (hadObjectSelection)
            {
                StatusText = LangGlobal.Get("CAD_ObjectSelectionCancelled", "Object selection cancelled.");
                CommandLineService.Record(StatusText);
                CommandLineService.Reset();
            }
            else if (hadActiveCommandState)
            {
                CommandLineService.Reset();
            }
        }
        else
        {
            // When the command controller held state, only the status text is set; the command
            // line is not reset from here.
            StatusText = AppLang.Main_SelectionCleared;
        }

        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    public void ApplyOsnapSettings(OsnapSettings settings)
    {
        // Applies the settings to the engine without persisting them; SaveOsnapSettings below does
        // the same and also stores a clone.
        Engine.ApplyOsnapSettings(settings, false);
        ConfigureEntityDisplay(Engine);
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    public void SaveOsnapSettings(OsnapSettings settings)
    {
        Engine.ApplyOsnapSettings(settings, false);
        appSettings.ObjectSnapSettings = CloneOsnapSettings(settings);
        settingsStore.Save(appSettings);
        ConfigureEntityDisplay(Engine);
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    public Task<double?> PickSurveyInfoAreaAsync()
    {
        var completion = new TaskCompletionSource<double?>();
        // If the command calls back during StartCommand, the flag is already false and the
        // selection tray is not started for a pick that is already finished.
        var attachTray = true;
        var command = new SurveyInfoAreaSelectionCommand(Engine, CommandLineService, area =>
        {
            attachTray = false;
            // The task's result is the nullable area handed over by the command.
            completion.TrySetResult(area);
        });
        CommandManager.StartCommand(command, CadToolKind.Text, false);
        if (attachTray)
        {
            PolylineSelectionTrayCoordinator.Begin(command, Engine, CommandManager);
        }

        commandCompleted?.Invoke();
        redrawRequested?.Invoke();
        return completion.Task;
    }

    public Task<double?> PickParcelAreaAsync()
    {
        var completion = new TaskCompletionSource<double?>();
        // Same flow as the survey-info pick, without the polyline selection tray.
        CommandManager.StartCommand(
            new ParcelCalculatorAreaCommand(Engine, CommandLineService, area => completion.TrySetResult(area)),
            CadToolKind.Text,
            false);
        commandCompleted?.Invoke();
        redrawRequested?.Invoke();
        return completion.Task;
    }

    public Task ShowPreferencesAsync(PreferencesPage page = PreferencesPage.PlottingScale)
    {
        // The cast picks the overload that takes a workflow state; null means no workflow values
        // are applied.
        return this.ShowPreferencesAsync((OneProcessWorkflowPreferencesState?)null, page);
    }

    private Task ApplyPreferencesWorkflowAsync(OneProcessWorkflowPreferencesState workflowState)
    {
        return this.ShowPreferencesAsync(workflowState, PreferencesPage.PlottingScale);
    }

    private Task ApplyLocationProjectionWorkflowAsync(OneProcessWorkflowLocationProjectionState state)
    {
        // Without an open document there is nothing to write into, so the workflow ends after
        // recording a message.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(LangGlobal.Get("CAD_LocationProjectionNoDocument", "There is no open drawing."));
            commandCompleted?.Invoke();
            return Task.CompletedTask;
        }

        CadOpenDocument document = documentService.ActiveDocument;
        // The sidecar is written before datum and zone are checked, so location text is kept even
        // when no projection settings can be built.
        WriteLocationProjectionSidecar(document.NodSidecarData, state);
        // Metadata, bound selections and the projection service change only when both datum and
        // zone are recognized.
        if (TryCreateProjectionSettings(state, out var settings) && settings is not null)
        {
            document.AppMetadata[global::Localization.StringTable.LocationProjectionDatumKey()] = settings.Datum;
            document.AppMetadata[global::Localization.StringTable.LocationProjectionZoneKey()] = settings.Zone;
            SelectedLocationProjectionDatum = settings.Datum;
            SelectedLocationProjectionZone = settings.Zone;
            locationProjectionService.Settings = settings;
            this.NotifyLocationPropertiesChanged();
            LocationOverlay.RefreshLocationOverlay();
            this.RefreshLocationState();
        }

        // The spatial index and document refresh run whether or not projection settings were
        // applied.
        document.Engine.RefreshSpatialIndex();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(LangGlobal.Get("CAD_LocationProjectionApplied", "Location and projection settings applied."));
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        return Task.CompletedTask;
    }

    internal static void WriteLocationProjectionSidecar(CadNodSidecarData sidecar, OneProcessWorkflowLocationProjectionState state)
    {
        // Each location field is overwritten with its trimmed value, so blank or null workflow
        // fields clear what the record held before.
        SurveyInfoRecord record = SurveyInfoSidecar.FromSidecar(sidecar);
        record.RegionMotherLot = TrimOrEmpty(state.Region);
        record.ProvinceMotherLot = TrimOrEmpty(state.Province);
        record.MunicipalityMotherLot = TrimOrEmpty(state.CityMunicipality);
        record.BrgyMotherLot = TrimOrEmpty(state.Barangay);
        record.ProjectionMotherLot = TrimOrEmpty(state.ProjectionZone);
        record.TpNorthing = TrimOrEmpty(state.Northing);
        record.TpEasting = TrimOrEmpty(state.Easting);
        SurveyInfoSidecar.WriteToSidecar(sidecar, record);

        // Any datum other than a PRS-92 spelling, an empty one included, becomes "WGS 1984", so
        // DatumCode is "WGS84" in those cases.
        string datumCode = ToSidecarDatumCode(state.Datum);
        Dictionary<string, string> values = SidecarStore.CollectSurveyValues(sidecar, "LocationProjection");
        values["Datum"] = datumCode;
        values["DatumCode"] = datumCode.Equals("PRS92", StringComparison.OrdinalIgnoreCase) ? "PRS92" : "WGS84";
        // Zone stores the normalized form and ZoneText the user's trimmed text, e.g. "PTM Zone 3"
        // gives "Zone III" and "PTM Zone 3".
        values["Zone"] = NormalizeProjectionZone(state.ProjectionZone);
        values["ZoneText"] = TrimOrEmpty(state.ProjectionZone);
        values["Northing"] = TrimOrEmpty(state.Northing);
        values["Easting"] = TrimOrEmpty(state.Easting);
        values["Source"] = "OneProcessWorkflow";
        values["Status"] = "Applied";
        values["Method"] = "LocationProjection";
        // The round-trip "O" format keeps the UTC offset and fractional seconds.
        values["UpdatedUtc"] = DateTimeOffset.UtcNow.ToString("O");
        SidecarStore.StoreValueSet(sidecar, "LocationProjection", values, true);
    }

    private static bool TryCreateProjectionSettings(OneProcessWorkflowLocationProjectionState state, out LocationProjectionSettings? settings)
    {
        // Both normalized values must appear, compared case-insensitively, in the known lists;
        // e.g. "prs-92" with "Zone_3" becomes "PRS 1992" and "Zone III" before the check.
        string datum = NormalizeDatum(state.Datum);
        string zone = NormalizeProjectionZone(state.ProjectionZone);
        if (LocationProjectionSettings.KnownDatums.Contains(datum, StringComparer.OrdinalIgnoreCase)
            && LocationProjectionSettings.KnownZones.Contains(zone, StringComparer.OrdinalIgnoreCase))
        {
            settings = new LocationProjectionSettings(datum, zone);
            return true;
        }

        settings = null;
        return false;
    }

    private static string NormalizeDatum(string value)
    {
        string trimmed = TrimOrEmpty(value);
        // The three PRS spellings map to one stored form; any datum not matched is returned
        // trimmed but otherwise unchanged.
        if (trimmed.Equals("PRS-92", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PRS92", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PRS 1992", StringComparison.OrdinalIgnoreCase))
        {
            return "PRS 1992";
        }

        if (trimmed.Equals("WGS84", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("WGS 84", StringComparison.OrdinalIgnoreCase))
        {
            return "WGS84";
        }

        return trimmed;
    }

    private static string ToSidecarDatumCode(string value)
    {
        if (NormalizeDatum(value).Equals("PRS 1992", StringComparison.OrdinalIgnoreCase))
        {
            return "PRS92";
        }

        return "WGS 1984";
    }

    private static string NormalizeProjectionZone(string value)
    {
        string trimmed = TrimOrEmpty(value);
        // Blank or null input yields an empty zone, which can never match a known zone.
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        // Prefixes are stripped and underscores become spaces before matching, e.g.
        // "PRS92_PTM_Zone_3" becomes "___3", then "   3", then "3", which maps to "Zone III".
        string normalized = trimmed
            .Replace("PRS92", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("PTM", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Zone", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", " ", StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToUpperInvariant();

        return normalized switch
        {
            "1" or "I" => "Zone I",
            "2" or "II" => "Zone II",
            "3" or "III" => "Zone III",
            "4" or "IV" => "Zone IV",
            "5" or "V" => "Zone V",
            _ => trimmed
        };
    }

    private static string TrimOrEmpty(string value)
    {
        // Null becomes an empty string, so callers never have to check for null.
        return value?.Trim() ?? string.Empty;
    }

    internal static void ApplyPreferencesStateToDialog(PreferencesDialogViewModel dialog, OneProcessWorkflowPreferencesState state)
    {
        // Only non-blank workflow values overwrite dialog fields, trimmed; blank ones keep
        // whatever the dialog already shows.
        ApplyIfNotEmpty(state.PlottingScale, value => dialog.PlotScale = value);
        ApplyIfNotEmpty(state.TitleBlockName, value => dialog.PaperSize = value);
        ApplyIfNotEmpty(state.FieldNotesCover, value => dialog.FnCover = value);
        ApplyIfNotEmpty(state.LinearPrecision, value => dialog.PrecLinear = value);
        ApplyIfNotEmpty(state.CoordinatePrecision, value => dialog.PrecCoordinate = value);
        ApplyIfNotEmpty(state.AreaPrecision, value => dialog.PrecArea = value);
        ApplyIfNotEmpty(state.LotNoFactor, value => dialog.LotNo = value);
        ApplyIfNotEmpty(state.AdjoiningLotFactor, value => dialog.AdjLot = value);
        ApplyIfNotEmpty(state.AreaFactor, value => dialog.Area = value);
        ApplyIfNotEmpty(state.MonumentSize, value => dialog.MonSize = value);
        ApplyIfNotEmpty(state.OffsetDistance, value => dialog.Distance = value);
        // Raised once after all fields are set so the dialog updates its picked state in one pass.
        dialog.NotifyPickedStateChanged();
    }

    private static void ApplyIfNotEmpty(string value, Action<string> apply)
    {
        string trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length > 0)
        {
            apply(trimmed);
        }
    }

    private static void EnsureOption(ObservableCollection<string> options, string value)
    {
        AddOptionIfMissing(options, value);
    }

    private static void AddOptionIfMissing(ObservableCollection<string> options, string value)
    {
        // Matching uses ordinal string equality, so a value differing only in case or spacing is
        // added as a new option.
        if (!options.Any(item => item == value))
        {
            options.Add(value);
        }
    }

    private Task<PreferencesPlotScalePickResult> StartPlotScalePickAsync(PreferencesPlotScalePickMode mode, string precisionText, string unitLabel)
    {
        // Precision is parsed once up front and captured by whichever command's callback runs.
        var precision = ParseDetailLevel(precisionText);
        if (mode == PreferencesPlotScalePickMode.Polyline)
        {
            // Continuations run asynchronously, so code awaiting the pick does not run inline
            // inside the command's callback.
            var polylineCompletion = new TaskCompletionSource<PreferencesPlotScalePickResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var polylineCommand = new PreferencesPlotScalePolylinePickCommand(
                Engine,
                CommandLineService,
                (points, text) => PickPlotScaleAndReport(polylineCompletion, points, precision, unitLabel, text),
                message => polylineCompletion.TrySetResult(default!));
            CommandManager.StartCommand(polylineCommand, CadToolKind.Text, false);
            commandCompleted?.Invoke();
            return polylineCompletion.Task;
        }

        var completion = new TaskCompletionSource<PreferencesPlotScalePickResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Any mode other than Polyline uses the point-pick command, which is not given the Engine.
        var pointCommand = new PreferencesPlotScalePointPickCommand(
            CommandLineService,
            (points, text) => PickPlotScaleAndReport(completion, points, precision, unitLabel, text),
            message => completion.TrySetResult(default!));
        CommandManager.StartCommand(pointCommand, CadToolKind.Text, false);
        commandCompleted?.Invoke();
        return completion.Task;
    }
}
