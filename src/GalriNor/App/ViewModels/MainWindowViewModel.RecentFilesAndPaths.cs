/*
 * Supports the main window view model with import logging, recent-file menus, document naming,
 * save and export path rules, and the full refresh of toolbar and status state. Import statistics
 * are stamped by FinishImport, given a post-render memory reading by a deferred UI-thread
 * callback, and written out by LogImportSummary, with byte counts shown through FormatByteSize.
 * The recent-file menus are rebuilt from recentFileList after each add, remove or clear. Default
 * paths fall back from stored metadata to the document's source folder and then to the user's
 * documents folder. The Try methods normalize the extension and create the target folder before a
 * write, and RefreshViewState pushes the active document, engine and selection into the bound
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CadImport;
using CloudSync2;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using Localization;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Writes one import report as five summary lines, then the report's own messages, then one
    /// line per unsupported entity type.
    /// </summary>
    private void LogImportSummary(ImportStatistics report)
    {
        // The five summary lines go to both the command line and the log file through
        // LogToCommandLineAndFile. The per-message and per-type lines further down go only to the
        // command line.
        LogToCommandLineAndFile(
            $"SDX import finished | file={report.FileName} | bytes={FormatByteSize(report.FileSizeBytes)} | mode={report.ImportMode} | total={report.TotalElapsedMs:0.0}ms | load={report.ImportElapsedMs:0.0}ms");
        LogToCommandLineAndFile(
            $"SDX source entities | total={report.SourceEntityCount} | Line={report.SourceLines} | Polyline={report.SourcePolylines} | Circle={report.SourceCircles} | Arc={report.SourceArcs} | Text={report.SourceText} | MText={report.SourceMText} | Hatch={report.SourceHatches} | Insert={report.SourceInserts} | Dimension={report.SourceDimensions} | Leader={report.SourceLeaders} | Spline={report.SourceSplines} | Image={report.SourceImages} | Unknown={report.SourceUnknown}");
        LogToCommandLineAndFile(
            $"SDX imported entities | total={report.EntitiesImported} | Line={report.LinesImported} | Polyline={report.PolylinesImported} | Circle={report.CirclesImported} | Arc={report.ArcsImported} | Text={report.TextImported} | MText={report.MTextImported} | Insert={report.InsertsImported} | Dimension={report.DimensionsImported} | Leader={report.LeadersImported} | HatchSkipped={report.HatchesSkipped} | UnsupportedNamed={report.UnsupportedEntityCount}");
        LogToCommandLineAndFile(
            $"Document load summary | layers={report.LayerCount} | blocks={report.BlockCount} | vertices={report.TotalVertexCount} | largestPolylineVertices={report.LargestPolylineVertexCount} | previewBytes={FormatByteSize(report.PreviewBitmapBytes)}");
        // MemoryAfterFirstRenderBytes is filled by the deferred callback in
        // ScheduleImportCompletion. It reads -1 when the document was no longer active, and
        // FormatByteSize prints any value of zero or below as "0 B".
        LogToCommandLineAndFile(
            $"Memory snapshot | before={FormatByteSize(report.MemoryBeforeImportBytes)} | afterImport={FormatByteSize(report.MemoryAfterImportBytes)} | afterFirstRender={FormatByteSize(report.MemoryAfterFirstRenderBytes)}");

        foreach (string message in report.Messages)
        {
            CommandLineService.Record(message);
        }

        // Sorting the type names case-insensitively gives the same line order for the same report,
        // whatever order the dictionary enumerates in.
        foreach (KeyValuePair<string, int> pair in report.UnsupportedEntityTypes.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            CommandLineService.Record($"Unsupported SDX entity | type={pair.Key} | count={pair.Value}");
        }
    }

    private void LogToCommandLineAndFile(string text)
    {
        CommandLineService.Record(text);
        AppLogger.WriteLog(text);
    }

    /// <summary>
    /// byteCount is printed as the memory field. The bytes field is read from disk at logging time,
    /// so an unreadable or missing file shows "0 B".
    /// </summary>
    private void LogFileOpened(
        string source,
        string operation,
        long byteCount)
    {
        string message =
            $"MainWindowViewModel {operation} | file={Path.GetFileName(source)} | path={source} | bytes={FormatByteSize(GetFileSize(source))} | memory={FormatByteSize(byteCount)}";
        CommandLineService.Record(message);
        AppLogger.WriteLog(message);
    }

    /// <summary>
    /// The stopwatch is stopped before Elapsed is read, so TotalElapsedMs is final. The memory
    /// reading passes false, so it does not wait for a collection and may include garbage not yet
    /// reclaimed.
    /// </summary>
    private static void FinishImport(
        ImportStatistics report,
        string importMode,
        Stopwatch totalStopwatch)
    {
        totalStopwatch.Stop();
        report.ImportMode = importMode;
        report.TotalElapsedMs = totalStopwatch.Elapsed.TotalMilliseconds;
        report.MemoryAfterImportBytes = GC.GetTotalMemory(forceFullCollection: false);
    }

    /// <summary>
    /// Returns at once. MemoryAfterFirstRenderBytes keeps its earlier value until the posted
    /// callback runs.
    /// </summary>
    private void ScheduleImportCompletion(ImportStatistics report, string documentId)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Runs later at background priority, so the reading is taken after the pending first
            // render. It is kept only if the imported document is still the active one, matched
            // by its drawing name. If the user has switched or closed it, -1 is stored so the log
            // does not credit another drawing's memory to this import.
            report.MemoryAfterFirstRenderBytes =
                string.Equals(documentService.OpenDocuments.Count > 0 ? documentService.ActiveDocument.DrawingName : null, documentId, StringComparison.Ordinal)
                    ? GC.GetTotalMemory(forceFullCollection: false)
                    : -1L;
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Any exception, such as a missing file, a malformed path or a denied access, collapses to 0
    /// instead of propagating into the logging path.
    /// </summary>
    private static long GetFileSize(string filePath)
    {
        try
        {
            return new FileInfo(filePath).Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the largest suffix is reached. For
    /// example, 1536 gives 1.5 and "1.5 KB", 1000 stays "1000 B", and 1024^4 bytes stops at GB and
    /// prints "1024 GB".
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 B";
        }

        string[] suffixes = { "B", "KB", "MB", "GB" };
        double value = bytes;
        int suffixIndex = 0;
        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        return $"{value:0.##} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// Forwards the sidecar data and registered application names from a DWG/DXF import result into
    /// the open document.
    /// </summary>
    private static void ApplyImportSidecar(
        CadOpenDocument document,
        CadDwgDxfImportResult importResult)
    {
        MergeSidecarData(document, importResult.NodSidecarData, importResult.RegisteredApplications);
    }

    /// <summary>
    /// Merges imported metadata into the document. Incoming keys overwrite existing ones, and keys
    /// present only in the document are kept.
    /// </summary>
    private static void MergeSidecarData(
        CadOpenDocument document,
        CadNodSidecarData nodSidecarData,
        IReadOnlyList<string> registeredApplications)
    {
        // Runs even when the sidecar holds no data. Blank names are dropped, the rest are trimmed,
        // and duplicates that differ only in case are removed, keeping the document's existing
        // spelling because it comes first. The result is sorted case-insensitively.
        document.RegisteredApplications = document.RegisteredApplications
            .Concat(registeredApplications)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Without sidecar data nothing below runs, so the document's application name and
        // dictionaries stay as they were.
        if (!nodSidecarData.HasData)
        {
            return;
        }

        CadNodSidecarData target = document.NodSidecarData;
        // A blank incoming application name does not erase the one already stored.
        target.ApplicationName = string.IsNullOrWhiteSpace(nodSidecarData.ApplicationName)
            ? target.ApplicationName
            : nodSidecarData.ApplicationName;
        foreach (KeyValuePair<string, Dictionary<string, object>> dictionary in nodSidecarData.Dictionaries)
        {
            target.Dictionaries[dictionary.Key] = dictionary.Value;
        }

        foreach (KeyValuePair<string, object> item in nodSidecarData.KeyValueData)
        {
            target.KeyValueData[item.Key] = item.Value;
        }

        foreach (KeyValuePair<string, object> item in nodSidecarData.SeltaNoData)
        {
            target.SeltaNoData[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// Builds a new layer from the name, color, line type and line weight, then sets the five state
    /// flags from the source. Later flag changes on the clone leave the source layer object
    /// untouched.
    /// </summary>
    private static CadLayer CloneLayer(CadLayer layer)
    {
        return new CadLayer(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight)
        {
            IsOn = layer.IsOn,
            IsFrozen = layer.IsFrozen,
            IsLocked = layer.IsLocked,
            IsPlotEnabled = layer.IsPlotEnabled,
            IsCurrent = layer.IsCurrent,
        };
    }

    /// <summary>
    /// Each recent-list change is followed by a rebuild, because RecentFiles and
    /// RecentFileMenuItems are derived only from recentFileList and would otherwise go stale.
    /// </summary>
    private void PinRecentFile(string path)
    {
        recentFileList.AddRecentFile(path);
        RebuildRecentFileMenus();
    }

    private void RemoveRecentFile(string path)
    {
        recentFileList.RemoveRecentFile(path);
        RebuildRecentFileMenus();
    }

    /// <summary>
    /// Clearing also sets and records the status text and refreshes the view, which the add and
    /// remove paths do not do.
    /// </summary>
    private void ClearRecentFiles()
    {
        recentFileList.ClearRecentFiles();
        RebuildRecentFileMenus();
        StatusText = "Recent files cleared.";
        CommandLineService.Record(StatusText);
        RefreshViewState();
    }

    /// <summary>
    /// Both collections are emptied and refilled from scratch. For example, three stored paths give
    /// three RecentFiles entries numbered 1 to 3 and four menu entries, the last being the clear
    /// command.
    /// </summary>
    private void RebuildRecentFileMenus()
    {
        RecentFiles.Clear();
        RecentFileMenuItems.Clear();

        IReadOnlyList<string> paths = recentFileList.ListRecentFiles();
        // An empty list yields only a disabled placeholder, with no clear entry.
        if (paths.Count == 0)
        {
            RecentFileMenuItems.Add(new RecentFileMenuItemViewModel("Recent Files...", isEnabled: false));
            return;
        }

        for (int i = 0; i < paths.Count; i++)
        {
            // Numbering starts at 1. The item itself is passed as the command parameter, so the
            // open command receives the RecentFileItem rather than a bare path.
            RecentFileItem item = new(i + 1, paths[i], OpenRecentFileCommand);
            RecentFiles.Add(item);
            RecentFileMenuItems.Add(new RecentFileMenuItemViewModel(
                item.DisplayName,
                isEnabled: true,
                command: item.OpenCommand,
                commandParameter: item,
                toolTip: item.ToolTip));
        }

        RecentFileMenuItems.Add(new RecentFileMenuItemViewModel(
            "Clear Recent List",
            isEnabled: true,
            command: ClearRecentFilesCommand));
    }

    private string GetActiveDocumentName()
    {
        return GetDocumentDisplayName(documentService.ActiveDocument);
    }

    private string GetDocumentDisplayName(CadOpenDocument document)
    {
        // A document with a path or any entities keeps its drawing name. Otherwise it gets a
        // generated "Untitled-N" title, where N is one more than the number of open documents.
        // Either way the native extension StringTable.bdS() is appended.
        string title = !string.IsNullOrWhiteSpace(document.FilePath)
            || document.Engine.Entities.Count != 0
                ? document.DrawingName
                : $"Untitled-{documentService.OpenDocuments.Count + 1}";
        return $"{title}{StringTable.bdS()}";
    }

    private static string EnsureNativeExtension(string path)
    {
        // Path.ChangeExtension replaces any existing extension, or appends one if there is none.
        // For example, "a/b.txt" becomes "a/b" with the StringTable.bdS() extension.
        return Path.GetExtension(path).Equals(StringTable.bdS(), StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.ChangeExtension(path, StringTable.bdS());
    }

    /// <summary>
    /// The comparison ignores case, so "PLAN.DWG" is returned as is, while "plan.sdx" becomes
    /// "plan.dwg" and "plan" becomes "plan.dwg".
    /// </summary>
    private static string EnsureDwgExtension(string path)
    {
        return Path.GetExtension(path).Equals(".dwg", StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.ChangeExtension(path, ".dwg");
    }

    private static string EnsureDxfExtension(string path)
    {
        string extension = Path.GetExtension(path);
        // Paths already ending in .dxf or .dwg are returned unchanged; any other extension is
        // replaced with .dxf.
        return extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".dwg", StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.ChangeExtension(path, ".dxf");
    }

    /// <summary>
    /// Picks a proposed save location in a fixed order. A non-blank string stored under
    /// "savedDocumentPath" wins, given a .dwg extension. Otherwise the path is built from the
    /// source folder or the storage root and a sanitized title.
    /// </summary>
    private string GetDefaultSavePath(CadOpenDocument document)
    {
        if (document.AppMetadata.TryGetValue("savedDocumentPath", out object? preservedPath)
            && preservedPath is string preservedPathText
            && !string.IsNullOrWhiteSpace(preservedPathText))
        {
            return EnsureDwgExtension(preservedPathText);
        }

        // FilePath is preferred. BridgeSourceFilePath is used only when FilePath is blank, and an
        // empty string results when both are missing.
        string sourcePath = string.IsNullOrWhiteSpace(document.FilePath)
            ? document.BridgeSourceFilePath ?? string.Empty
            : document.FilePath;
        string directory;
        // On Android public storage the storage root is used and the source folder is ignored.
        // Elsewhere the source folder is used, falling back to the documents folder when there is
        // no source path or it has no directory part.
        if (!projectStorage.IsAndroidPublicStorage)
        {
            directory = string.IsNullOrWhiteSpace(sourcePath)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(sourcePath) ??
                  Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        else
        {
            directory = projectStorage.GetStorageRoot();
        }

        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        string title = string.IsNullOrWhiteSpace(document.DrawingName)
            ? "Untitled"
            : document.DrawingName;
        // Invalid file-name characters act as separators, and empty pieces are dropped. For
        // example, "Plan/Level 1" becomes "Plan_Level 1" and "a//b" becomes "a_b". A title made
        // only of such characters ends up empty, which the next check replaces.
        string safeTitle = string.Join(
            "_",
            title.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(safeTitle))
        {
            safeTitle = "Untitled";
        }

        // Only off Android public storage is a "Projects" subfolder added. For example, a source
        // file in "C:\work" with drawing name "site" gives "C:\work\Projects\site.sdx".
        if (!projectStorage.IsAndroidPublicStorage)
        {
            directory = Path.Combine(directory, "Projects");
        }
        return Path.Combine(directory, safeTitle + ".sdx");
    }

    /// <summary>
    /// Returns true only after the folder exists. On false, fullPath may still hold a resolved
    /// path, so callers should read it only on success.
    /// </summary>
    private static bool TryPrepareSavePath(string path, out string fullPath, out string error)
    {
        fullPath = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Save path is empty.";
            return false;
        }

        try
        {
            // The input is trimmed and forced to .dwg before resolving. A relative path resolves
            // against the process's current directory.
            fullPath = Path.GetFullPath(EnsureDwgExtension(path.Trim()));
            string? directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                error = "Save path does not include a valid directory.";
                return false;
            }

            // Creating a folder that already exists does not fail, so this also covers the common
            // case where nothing needs to be made.
            Directory.CreateDirectory(directory);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            NotSupportedException or
            PathTooLongException or
            IOException or
            UnauthorizedAccessException)
        {
            error = $"Could not use save path \"{path}\": {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Same contract as TryPrepareSavePath: fullPath is meaningful only when the result is true,
    /// and the folder is created before returning.
    /// </summary>
    private static bool TryPrepareExportPath(string path, out string fullPath, out string error)
    {
        fullPath = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "DWG path is empty.";
            return false;
        }

        try
        {
            // Export uses the extension rule above: .dxf and .dwg are kept, anything else becomes
            // .dxf.
            fullPath = Path.GetFullPath(EnsureDxfExtension(path.Trim()));
            string? directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                error = "DWG path does not include a valid directory.";
                return false;
            }

            Directory.CreateDirectory(directory);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            NotSupportedException or
            PathTooLongException or
            IOException or
            UnauthorizedAccessException)
        {
            error = $"Could not use DWG path \"{path}\": {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// A non-blank "sdx" entry in the metadata wins and keeps a .cad or .sdx extension. Otherwise
    /// the file goes directly into the source folder, or into the documents folder. Unlike
    /// GetDefaultSavePath, there is no Android branch and no "Projects" subfolder.
    /// </summary>
    private static string GetDefaultExportPath(
        CadOpenDocument document,
        IReadOnlyDictionary<string, string> metadata)
    {
        if (metadata.TryGetValue("sdx", out string? savedSdxPath)
            && !string.IsNullOrWhiteSpace(savedSdxPath))
        {
            return EnsureExportExtension(savedSdxPath);
        }

        string sourcePath = string.IsNullOrWhiteSpace(document.FilePath)
            ? document.BridgeSourceFilePath ?? string.Empty
            : document.FilePath;
        string directory = string.IsNullOrWhiteSpace(sourcePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(sourcePath) ??
              Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string safeTitle = SanitizeFileName(string.IsNullOrWhiteSpace(document.DrawingName)
            ? "Untitled"
            : document.DrawingName);
        return Path.Combine(directory, safeTitle + ".sdx");
    }

    /// <summary>
    /// For example, "x.cad" and "x.SDX" are kept, "x.dwg" becomes "x.sdx", and "x" becomes "x.sdx".
    /// </summary>
    private static string EnsureExportExtension(string path)
    {
        string extension = Path.GetExtension(path);
        return extension.Equals(".cad", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".sdx", StringComparison.OrdinalIgnoreCase)
            ? path
            : Path.ChangeExtension(path, ".sdx");
    }

    /// <summary>
    /// Rebuilds every bound toolbar, status and properties value from the active document, the
    /// engine and the current selection, then refreshes the active document in the document
    /// service.
    /// </summary>
    public void RefreshViewState()
    {
        CadOpenDocument activeDocument = documentService.ActiveDocument;
        DrawingName = activeDocument.DisplayName;
        MainWindowTitle = "SeltaNo Standalone - " + GetFullDocumentPathOrDisplayName(activeDocument);
        // isRefreshing is true only while the layer lists are rebuilt and the selected layer,
        // color, line type and line weight are assigned. It is cleared before the status texts are
        // built.
        isRefreshing = true;
        IReadOnlyList<ScEntity> selectedEntities = Engine.Selection.SelectedEntities;
        // The common layer, color, line type and weight are read from the selection before the
        // lists are rebuilt, so every later assignment uses the same snapshot.
        string selectedLayerName = GetCommonLayerName(selectedEntities);
        string selectedColorName = GetCommonColorName(selectedEntities);
        string selectedLineTypeName = GetCommonLineTypeName(selectedEntities);
        string selectedLineWeightName = GetCommonLineWeight(selectedEntities);
        RebuildLayerLists();
        RefreshSketchLayers();
        // Each option is inserted before the matching FindOptionItem call further down looks it up
        // by the same name.
        InsertOptionItem(ColorOptions, selectedColorName, selectedColorName, null, 1d);
        InsertOptionItem(LineTypeOptions, selectedLineTypeName, null, ResolveLabelKey(selectedLineTypeName), 1d);
        InsertOptionItem(LineWeightOptions, selectedLineWeightName, null, "LineWeight", ParseLineWeight(selectedLineWeightName));
        SelectedLayerName = selectedLayerName;
        SelectedLayerRow = FindToolbarLayerRow(selectedLayerName);
        SelectedColorName = selectedColorName;
        SelectedLineTypeName = selectedLineTypeName;
        SelectedLineWeightName = selectedLineWeightName;
        SelectedColorOption = FindOptionItem(ColorOptions, selectedColorName);
        SelectedLineTypeOption = FindOptionItem(LineTypeOptions, selectedLineTypeName);
        SelectedLineWeightOption = FindOptionItem(LineWeightOptions, selectedLineWeightName);
        isRefreshing = false;
        // In idle select mode the command part of the tool text is left empty.
        string commandName = cadInputController.IsIdleSelectMode
            ? string.Empty
            : cadInputController.CurrentCommandName;
        bool isQuickCreateToolActive = Engine.Sketchpad.IsEnabled;
        // While the sketchpad is enabled, the text names the quick-create tool instead of the
        // input controller's tool and command.
        ActiveToolText = isQuickCreateToolActive
            ? $"Quick Create: {GetSketchToolName(Engine.Sketchpad.ActiveTool)}"
            : $"Tool: {cadInputController.CurrentTool} | Command: {commandName}";
        LayerStatusText = "Layer: " + Engine.CurrentLayerName;
        ColorStatusText = "Color: " + Engine.CurrentColorName;
        LineTypeStatusText = "Line Type: " + Engine.CurrentLineTypeName;
        DraftingModesStatusText =
            $"GRID {(Engine.GridSettings.GridEnabled ? "ON" : "OFF")} | SNAP {(Engine.GridSettings.SnapToGridEnabled ? "ON" : "OFF")} | OSNAP {(Engine.OsnapSettings.Enabled ? "ON" : "OFF")} | ORTHO {(Engine.OrthoModeEnabled ? "ON" : "OFF")} | POLAR {(Engine.PolarTrackingEnabled ? "ON" : "OFF")}";
        ZoomText = $"Zoom: {Engine.Viewport.ZoomScale:0.##}x";
        SelectedCountText = $"Selected: {Engine.Selection.SelectedEntities.Count}";
        RefreshCloudSyncStatusIfStale();
        EntityCountText = $"Objects: {Engine.Entities.Count}";
        // The pickbox shows only when the sketchpad is off and the cursor is in an idle mode.
        IsPickboxVisible = !Engine.Sketchpad.IsEnabled && CursorModeMapper.IsIdleMode(cadInputController.CursorMode);
        // Exactly one selected entity is exposed. None, or two or more, gives null.
        SelectedEntity = Engine.Selection.SelectedEntities.Count == 1
            ? Engine.Selection.SelectedEntities[0]
            : null;
        // The properties panel and the object properties window are re-pointed at the current
        // selection on each refresh, with the same change and apply callbacks.
        PropertiesPanel.Bind(Engine, Engine.Selection.SelectedEntities, NotifyViewChanged, ApplyObjectProperties);
        ObjectPropertiesWindow.Attach(Engine, Engine.Selection.SelectedEntities, NotifyViewChanged, ApplyObjectProperties);
        ObjectPropertiesCurrentVertexMarker = ObjectPropertiesWindow.CurrentPolylineVertex;
        RefreshSelectedEntityProperties();
        // These notifications are raised explicitly after the whole state is rebuilt, so bindings
        // read the final values.
        OnPropertyChanged(nameof(SelectedEntity));
        ExecuteAppCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ZoomText));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(CoordinateText));
        OnPropertyChanged(nameof(IsOsnapEnabled));
        OnPropertyChanged(nameof(EntityCountText));
        UpdateLayerToggle();
        documentService.RefreshActiveDocument();
    }
}
