/*
 * Drives the location overlay, the floating sketch panels and the cloud-sync status line of the
 * main window view model. Location status flows from LocationOverlay through ResolveStatusText and
 * UpdateCoordinateReadout into the bound StatusText, LocationStatusText and readout properties,
 * and PostStatusMessage moves that work onto the UI thread. Panel positions pass through
 * ClampPanelPosition against the current canvas size, and the Show methods pick a default spot
 * only on their first call, tracked by isLocationPanelPlaced and isSketchFloatBarPlaced. Sketch
 * commands push the chosen tool, colour and style into Engine.Sketchpad, then raise
 * redrawRequested and commandCompleted. Cloud status lookups are rate-limited by
 * lastCloudStatusTimestamp and autoHideDelay.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;
using CloudSync2;
using Localization;
using GalriNor.App.CAD.Sketching;
using GalriNor.App.Services.Location;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    public void ZoomToLocation()
    {
        var overlay = LocationOverlayPosition;
        if (overlay is null)
        {
            CommandLineService.Record(StringTable.LocationNotAvailable());
            commandCompleted?.Invoke();
            return;
        }

        // Zooming needs a measured canvas, because the view is centred on half its width and
        // height.
        var (canvasWidth, canvasHeight) = GetCanvasSize();
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            CommandLineService.Record(StringTable.LocationProviderUnavailable());
            return;
        }

        // Keeps the current zoom and only moves the offsets so the world point lands at the canvas
        // centre. Example: canvas 800x600, zoom 2, point (100, 50) gives offsets 400 - 200 = 200
        // and 300 + 100 = 400; X is subtracted while Y is added.
        var zoom = Engine.Viewport.ZoomScale;
        Engine.Viewport.SetView(
            zoom,
            canvasWidth / 2f - overlay.WorldPoint.X * zoom,
            canvasHeight / 2f + overlay.WorldPoint.Y * zoom);
        CommandLineService.Record(StringTable.ActualLocationViewed());
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void RefreshComPorts()
    {
        // Captures the selection before Clear, since clearing the bound list can reset it.
        var selectedPort = SelectedLocationComPort;

        LocationComPorts.Clear();
        foreach (var portName in LocationOverlay.GetBluetoothPortNames())
        {
            LocationComPorts.Add(portName);
        }

        if (LocationComPorts.Count == 0)
        {
            SelectedLocationComPort = string.Empty;
            return;
        }

        // Keeps the previous port if it is still listed, otherwise falls back to the first port
        // found.
        SelectedLocationComPort = LocationComPorts.Contains(selectedPort) ? selectedPort : LocationComPorts[0];
    }

    private void RefreshLocationProviders()
    {
        LocationProviderOptions.Clear();
        foreach (var providerName in LocationOverlay.ProviderNames)
        {
            LocationProviderOptions.Add(providerName);
        }

        // Writes the backing field and raises the notifications by hand, so bindings on the three
        // provider flags, which follow the selected provider, re-read as well.
        selectedLocationProvider = LocationOverlay.SelectedProviderName;
        OnPropertyChanged(nameof(SelectedLocationProvider));
        OnPropertyChanged(nameof(IsBluetoothLocationProviderSelected));
        OnPropertyChanged(nameof(IsAndroidLocationProviderSelected));
        OnPropertyChanged(nameof(IsWifiLocationProviderSelected));
    }

    private int ParseWifiPort()
    {
        // Returns 0 for anything that is not a valid TCP port. " 8080 " trims to 8080, while
        // "70000", "0", empty text and null all give 0.
        return int.TryParse(LocationWifiPort?.Trim(), out var port) && port is >= 1 and <= 65535
            ? port
            : 0;
    }

    private void SaveLocationSettings(int persistedWifiPort)
    {
        appSettings.LocationComPort = SelectedLocationComPort ?? string.Empty;
        appSettings.LocationBaudRate = SelectedLocationBaudRate;
        appSettings.LocationWifiHost = LocationWifiHost.Trim();
        // A port of 0 from ParseWifiPort leaves the stored port unchanged instead of overwriting
        // it.
        if (persistedWifiPort >= 1)
        {
            appSettings.LocationWifiPort = persistedWifiPort;
        }

        settingsStore.Save(appSettings);
    }

    private void ApplyProjectionSettings()
    {
        var document = documentService.ActiveDocument;
        // Datum and zone are read from the active document's metadata, so switching documents
        // changes the projection.
        SelectedLocationProjectionDatum = GetMetadataString(document.AppMetadata, StringTable.LocationProjectionDatumKey()) ?? string.Empty;
        SelectedLocationProjectionZone = GetMetadataString(document.AppMetadata, StringTable.LocationProjectionZoneKey()) ?? string.Empty;
        // The projection is only set when both datum and zone are non-blank; with either missing
        // it is cleared to null.
        locationProjectionService.Settings =
            !string.IsNullOrWhiteSpace(SelectedLocationProjectionDatum)
            && !string.IsNullOrWhiteSpace(SelectedLocationProjectionZone)
                ? new LocationProjectionSettings(SelectedLocationProjectionDatum, SelectedLocationProjectionZone)
                : null;
        NotifyLocationPropertiesChanged();
    }

    private static string? GetMetadataString(Dictionary<string, object?> metadata, string key)
    {
        if (!metadata.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        // Metadata loaded from JSON arrives as JsonElement. String elements yield their text
        // without quotes, and other kinds yield their raw JSON, so a number 33 becomes "33".
        return value switch
        {
            string text => text,
            JsonElement json when json.ValueKind == JsonValueKind.String => json.GetString(),
            JsonElement json => json.ToString(),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Callable from any thread: the body runs later on the UI thread, where the bound properties
    /// can be set.
    /// </summary>
    private void PostStatusMessage(string status)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A timestamp of 0 means the cloud status has never been read; otherwise it is re-read
            // only once autoHideDelay has passed. This is the same test as
            // RefreshCloudSyncStatusIfStale.
            if (lastCloudStatusTimestamp == 0L
                || Stopwatch.GetElapsedTime(lastCloudStatusTimestamp) >= autoHideDelay)
            {
                RefreshCloudSyncStatus();
            }

            var resolvedStatus = ResolveStatusText(status);
            LocationStatusText = resolvedStatus;
            StatusText = resolvedStatus;
            UpdateCoordinateReadout();
            redrawRequested?.Invoke();
        });
    }

    private void ScheduleRender()
    {
        // Sets the flag to 1 atomically and gets the old value back. If a render was already
        // queued, the call is dropped, so repeated requests collapse into one post until the flag
        // goes back to a value other than 1.
        if (Interlocked.Exchange(ref pendingOperationCount, 1) == 1)
        {
            return;
        }

        Dispatcher.UIThread.Post(
            ResetPendingOperations,
            DispatcherPriority.Render);
    }

    /// <summary>
    /// Pulls the current overlay state synchronously, so it must run on the UI thread, unlike
    /// PostStatusMessage.
    /// </summary>
    private void RefreshLocationState()
    {
        IsLocationOverlayEnabled = LocationOverlay.IsLocationOverlayEnabled;
        LocationOverlayPosition = LocationOverlay.LatestWorldLocation;
        var resolvedStatus = ResolveStatusText(LocationOverlay.StatusText);
        LocationStatusText = resolvedStatus;
        StatusText = resolvedStatus;
        UpdateCoordinateReadout();
    }

    /// <summary>
    /// Status text is rewritten only on Android with the Android provider selected. There, an
    /// overlay that is off shows as off, and the three error states pass through unchanged.
    /// </summary>
    private string ResolveStatusText(string status)
    {
        if (!IsAndroid)
        {
            return status;
        }

        if (!LocationOverlay.IsLocationOverlayEnabled)
        {
            return StringTable.LocationConnectionOff();
        }

        if (!IsAndroidLocationProviderSelected)
        {
            return status;
        }

        if (status == StringTable.LocationServicesUnavailable()
            || status == StringTable.LocationMissingPermissions()
            || status == StringTable.LocationProviderUnavailable())
        {
            return status;
        }

        var latest = LocationOverlay.LatestLocation;
        // With a fix but no accuracy value it reports waiting. With accuracy 5 it shows the
        // accuracy prefix, "5" and the suffix; the number uses the current culture's formatting.
        if (latest is not null && latest.HasFix)
        {
            if (latest.AccuracyMeters is not { } accuracy)
            {
                return StringTable.LocationWaiting();
            }

            return StringTable.LocationActiveAccuracyPrefix()
                + accuracy.ToString()
                + StringTable.LocationActiveAccuracySuffix();
        }

        // Reached when there is no latest location or it has no fix.
        return StringTable.LocationNoFix();
    }

    private void UpdateCoordinateReadout()
    {
        var latest = LocationOverlay.LatestLocation;
        // The readout only shows on Android while the overlay is on and holds a fix; otherwise it
        // is hidden and emptied.
        if (!IsAndroid || !LocationOverlay.IsLocationOverlayEnabled || latest is null || !latest.HasFix)
        {
            IsLocationCoordinateReadoutVisible = false;
            LocationCoordinateReadout = string.Empty;
            return;
        }

        var worldLocation = LocationOverlay.LatestWorldLocation;
        // Projected world coordinates are preferred. Latitude and longitude are shown only when no
        // world position exists, for example while no projection is set.
        LocationCoordinateReadout = worldLocation is not null
            ? StringTable.LocationReadoutWorldPrefix()
                + worldLocation.WorldPoint.X.ToString()
                + StringTable.LocationReadoutWorldSeparator()
                + worldLocation.WorldPoint.Y.ToString()
            : StringTable.LocationReadoutGeoPrefix()
                + latest.Latitude.ToString()
                + StringTable.LocationReadoutGeoSeparator()
                + latest.Longitude.ToString();
        IsLocationCoordinateReadoutVisible = true;
    }

    private static bool IsLocationStatusText(string status)
    {
        // Exact matches are case-sensitive, while the prefix checks below ignore case. This lets
        // status text that carries variable detail after a fixed prefix still count.
        var isKnownStatus = status == StringTable.LocationStatus1()
            || status == StringTable.LocationStatus2()
            || status == StringTable.LocationStatus3()
            || status == StringTable.LocationStatus4()
            || status == StringTable.LocationStatus5()
            || status == StringTable.LocationStatus6()
            || status == StringTable.LocationServicesUnavailable()
            || status == StringTable.LocationMissingPermissions()
            || status == StringTable.LocationStatus7()
            || status == StringTable.LocationStatus8()
            || status == StringTable.LocationStatus9()
            || status == StringTable.LocationStatus10()
            || status == StringTable.LocationProviderUnavailable()
            || status == StringTable.LocationStatus11();

        return isKnownStatus
               || status.StartsWith(StringTable.LocationStatusPrefix1(), StringComparison.OrdinalIgnoreCase)
               || status.StartsWith(StringTable.LocationStatusPrefix2(), StringComparison.OrdinalIgnoreCase)
               || status.StartsWith(StringTable.LocationStatusPrefix3(), StringComparison.OrdinalIgnoreCase)
               || status.StartsWith(StringTable.LocationStatusPrefix4(), StringComparison.OrdinalIgnoreCase)
               || status.StartsWith(StringTable.LocationStatusPrefix5(), StringComparison.OrdinalIgnoreCase)
               || status.StartsWith(StringTable.LocationStatusPrefix6(), StringComparison.OrdinalIgnoreCase)
               || status.StartsWith(StringTable.LocationStatusPrefix7(), StringComparison.OrdinalIgnoreCase)
               || status.StartsWith(StringTable.LocationStatusPrefix8(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stores the clamped position, so a panel dropped partly off-canvas snaps back inside.
    /// </summary>
    public void PlaceSketchpadPanel(double left, double top, double platformPanelWidth, double platformPanelHeight)
    {
        var (canvasWidth, canvasHeight) = GetCanvasSize();
        var (clampedLeft, clampedTop) = ClampPanelPosition(left, top, platformPanelWidth, platformPanelHeight, canvasWidth, canvasHeight);
        SketchpadPanelLeft = clampedLeft;
        SketchpadPanelTop = clampedTop;
    }

    /// <summary>
    /// Re-clamps the stored position with the panel's current size, for example after the panel
    /// grows.
    /// </summary>
    public void DragSketchpadPanel(double platformPanelWidth, double platformPanelHeight)
    {
        PlaceSketchpadPanel(SketchpadPanelLeft, SketchpadPanelTop, platformPanelWidth, platformPanelHeight);
    }

    public void SaveSketchpadPanelPosition()
    {
        appSettings.SketchpadPanelLeft = SketchpadPanelLeft;
        appSettings.SketchpadPanelTop = SketchpadPanelTop;
        settingsStore.Save(appSettings);
        commandCompleted?.Invoke();
    }

    public void PlaceLocationPanel(double left, double top, double platformPanelWidth, double platformPanelHeight)
    {
        var (canvasWidth, canvasHeight) = GetCanvasSize();
        var (clampedLeft, clampedTop) = ClampPanelPosition(left, top, platformPanelWidth, platformPanelHeight, canvasWidth, canvasHeight);
        LocationPanelLeft = clampedLeft;
        LocationPanelTop = clampedTop;
    }

    /// <summary>
    /// Later calls only re-clamp the stored position to the current canvas, for example after a
    /// resize. The first call places the panel 10 px from the top-right corner: a canvas width of
    /// 1000 with a 300 wide panel gives left 690 and top 10.
    /// </summary>
    public void ShowLocationPanel(double platformPanelWidth, double platformPanelHeight)
    {
        if (isLocationPanelPlaced)
        {
            PlaceLocationPanel(LocationPanelLeft, LocationPanelTop, platformPanelWidth, platformPanelHeight);
            return;
        }

        var canvasWidth = GetCanvasSize().Item1;
        // Set before placing, so each later call keeps the user's position instead of the default.
        isLocationPanelPlaced = true;
        PlaceLocationPanel(
            Math.Max(0d, canvasWidth - platformPanelWidth - 10d),
            10d,
            platformPanelWidth,
            platformPanelHeight);
    }

    public void SaveLocationPanelPosition()
    {
        appSettings.LocationPanelLeft = LocationPanelLeft;
        appSettings.LocationPanelTop = LocationPanelTop;
        settingsStore.Save(appSettings);
        commandCompleted?.Invoke();
    }

    public void PlaceSketchFloatBar(double left, double top, double platformPanelWidth, double platformPanelHeight)
    {
        var (canvasWidth, canvasHeight) = GetCanvasSize();
        var (clampedLeft, clampedTop) = ClampPanelPosition(left, top, platformPanelWidth, platformPanelHeight, canvasWidth, canvasHeight);
        SketchFloatBarLeft = clampedLeft;
        SketchFloatBarTop = clampedTop;
    }

    public void ShowSketchFloatBar(double platformPanelWidth, double platformPanelHeight)
    {
        if (isSketchFloatBarPlaced)
        {
            PlaceSketchFloatBar(SketchFloatBarLeft, SketchFloatBarTop, platformPanelWidth, platformPanelHeight);
            return;
        }

        var (canvasWidth, canvasHeight) = GetCanvasSize();
        // The default spot is centred horizontally, 24 px above the bottom. A 1000x600 canvas with
        // a 400x60 bar gives left 300 and top 516. Math.Max keeps it at 0 when the bar is larger
        // than the canvas.
        var defaultLeft = Math.Max(0d, (canvasWidth - platformPanelWidth) / 2d);
        var defaultTop = Math.Max(0d, canvasHeight - platformPanelHeight - 24d);
        isSketchFloatBarPlaced = true;
        PlaceSketchFloatBar(defaultLeft, defaultTop, platformPanelWidth, platformPanelHeight);
    }

    public void NotifyStateChanged()
    {
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Asks the view to redraw the canvas.
    /// </summary>
    public void MarkHostDirty()
    {
        redrawRequested?.Invoke();
    }

    private static (double Left, double Top) ClampPanelPosition(
        double left,
        double top,
        double panelWidth,
        double panelHeight,
        double scopeWidth,
        double scopeHeight)
    {
        // A size that is not finite or not positive, such as a panel not yet measured, falls back
        // to 120x48 so the limits stay sensible.
        var boundedPanelWidth = double.IsFinite(panelWidth) && panelWidth > 0d ? panelWidth : 120d;
        var boundedPanelHeight = double.IsFinite(panelHeight) && panelHeight > 0d ? panelHeight : 48d;
        // maxLeft and maxTop are never negative, so Math.Clamp always gets min <= max. A panel
        // wider than the canvas is pinned at 0. Example: scope 800, panel 200, left 700 gives 600,
        // and left -5 gives 0.
        var maxLeft = Math.Max(0d, scopeWidth - boundedPanelWidth);
        var maxTop = Math.Max(0d, scopeHeight - boundedPanelHeight);
        return (
            Math.Clamp(left, 0d, maxLeft),
            Math.Clamp(top, 0d, maxTop));
    }

    private void ApplySketchTool(string command)
    {
        // The tool name is matched case-insensitively against SketchTool; unknown names return
        // without any message or event.
        if (!Enum.TryParse<SketchTool>(command, true, out var tool))
        {
            return;
        }

        // The first tool choice turns the sketchpad on and shows its panel.
        if (!Engine.Sketchpad.IsEnabled)
        {
            Engine.Sketchpad.Enable();
            IsSketchpadPanelVisible = true;
        }

        SelectedSketchTool = tool;
        Engine.Sketchpad.SetActiveTool(tool);
        // The current colour, thickness, opacity, text height, note and style are pushed with each
        // tool change, so a new tool draws with the settings shown in the panel.
        Engine.Sketchpad.SetCurrentProperties(
            SelectedSketchColor,
            (float)SketchThickness,
            (float)SketchOpacity,
            (float)SketchTextHeight,
            SketchNoteText);
        Engine.Sketchpad.SetStyle(SelectedSketchStyle);
        CommandLineService.Record(StringTable.SketchtoolActivatedPrefix() + GetSketchToolName(tool) + StringTable.SketchtoolActivatedSuffix());
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void ApplySketchStyle(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        // Style names are stored trimmed and in lower case, so " Dashed " and "dashed" are the
        // same.
        SelectedSketchStyle = command.Trim().ToLowerInvariant();
        CommandLineService.Record(StringTable.SketchtoolStylePrefix() + SelectedSketchStyle + StringTable.SketchtoolActivatedSuffix());
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void ApplySketchColor(string colorHex)
    {
        if (string.IsNullOrWhiteSpace(colorHex))
        {
            return;
        }

        // The raw colour is kept even if no preset matches. The selected preset only moves when a
        // case-insensitive match exists; otherwise it keeps the previous match.
        SelectedSketchColor = colorHex;
        var match = SketchColorOptions.FirstOrDefault(option => string.Equals(option.Color, colorHex, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            // Goes through the backing field with SetProperty, so the change is announced without
            // running the property's setter.
            SetProperty(ref selectedSketchColorOption, match, nameof(SelectedSketchColorOption));
        }

        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    internal void ClearSketchpad()
    {
        Engine.Sketchpad.ClearItems();
        CommandLineService.Record(StringTable.SketchtoolCleared());
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void UndoSketch()
    {
        Engine.Sketchpad.Undo();
        CommandLineService.Record(StringTable.SketchtoolUndo());
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void RedoSketch()
    {
        Engine.Sketchpad.Redo();
        CommandLineService.Record(StringTable.SketchtoolRedo());
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void UpdateSketchHover(string input)
    {
        if (!Engine.Sketchpad.IsEnabled)
        {
            return;
        }

        // Input is compared trimmed and in upper case. Blank input and the listed commands keep
        // the current hover; any other input clears the grip hover and HoverEntity.
        var command = input.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(command)
            || command == StringTable.SketchHoverExemptCommand()
            || command == StringTable.GetString16880()
            || command == StringTable.GetString16881())
        {
            return;
        }

        // gripService may be null here, so the hover reset on it is optional.
        gripService?.ClearHover();
        HoverEntity = null;
    }

    private IProgress<SyncProgress> CreateProgressReporter()
    {
        // Progress<T> captures the SynchronizationContext present at construction. Created on the
        // UI thread, it posts UpdateProgressStatus back there even when sync runs on a worker.
        return new Progress<SyncProgress>(UpdateProgressStatus);
    }

    private static string ClassifyErrorMessage(Exception exception)
    {
        var message = exception.Message;
        // Keyword matching ignores case; a hit replaces the technical message with one friendly
        // text, and any other message is shown as-is.
        if (message.Contains(StringTable.CloudErrorKeyword1(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringTable.CloudErrorKeyword2(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringTable.CloudErrorKeyword3(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.CloudErrorFriendlyMessage();
        }

        return message;
    }

    private void RefreshCloudSyncStatus()
    {
        // The timestamp is taken before the lookup, so the refresh window starts even if
        // ResolveProject throws.
        lastCloudStatusTimestamp = Stopwatch.GetTimestamp();
        CloudSyncStatusText = cloudProjectService.ResolveProject(GetCloudSyncRoot()).Text;
    }

    private void RefreshCloudSyncStatusIfStale()
    {
        if (lastCloudStatusTimestamp == 0L
            || Stopwatch.GetElapsedTime(lastCloudStatusTimestamp) >= autoHideDelay)
        {
            RefreshCloudSyncStatus();
        }
    }

    private string GetCloudSyncRoot()
    {
        // A blank or missing configured sync root falls back to the application's default root.
        var syncRoot = appSettings.CloudSync?.SyncRootPath;
        if (!string.IsNullOrWhiteSpace(syncRoot))
        {
            return syncRoot;
        }

        return appPathService.SeltaNoRoot;
    }

    private string? GetActiveDocumentPath()
    {
        var filePath = documentService.ActiveDocument.FilePath;
        // Only files with the project extension count, compared ignoring case; unsaved documents
        // and other file types give null.
        if (string.IsNullOrWhiteSpace(filePath)
            || !Path.GetExtension(filePath).Equals(StringTable.ProjectFileExtension(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return filePath;
    }

    private static bool IsPathInside(string path, string folder)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // The trailing separator is trimmed and then added once, so "/data2/x" is not inside
            // "/data", and a path equal to the folder itself is not inside either.
            var folderPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            // Comparison ignores case on Windows and Android and is exact elsewhere.
            return fullPath.StartsWith(
                folderPrefix,
                OperatingSystem.IsWindows() || OperatingSystem.IsAndroid()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);
        }
        catch
        {
            // Paths that GetFullPath rejects count as outside rather than throwing.
            return false;
        }
    }

    private static string FormatRelativeTime(DateTimeOffset timestamp)
    {
        // Both sides are in local time. A timestamp in the future gives a negative span, which
        // falls into the under-a-minute case.
        var elapsed = DateTimeOffset.Now - timestamp.ToLocalTime();
        if (elapsed.TotalMinutes < 1d)
        {
            return StringTable.RelativeTimeUnderMinute();
        }

        if (elapsed.TotalHours < 1d)
        {
            // Whole minutes are truncated: 45.7 minutes shows as 45. Math.Max keeps the value at 1
            // or more.
            return $"{Math.Max(1, (int)elapsed.TotalMinutes)}{StringTable.RelativeTimeMinutesSuffix()}";
        }

        if (elapsed.TotalDays < 1d)
        {
            // 90 minutes reaches this branch with TotalHours 1.5 and shows 1 hour. From 24 hours
            // on, the full local date and time are shown instead.
            return $"{Math.Max(1, (int)elapsed.TotalHours)}{StringTable.RelativeTimeHoursSuffix()}";
        }

        return timestamp.ToLocalTime().ToString();
    }
}
