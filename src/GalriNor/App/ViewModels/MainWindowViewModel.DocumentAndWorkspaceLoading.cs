/*
 * Opens a drawing file into the active document, reads sidecar JSON data, reloads the GNSS
 * workspace and rebuilds the toolbar in the background for the main window view model. Opening
 * merges the imported layers, block definitions and entities into the current engine instead of
 * replacing it. It first takes a snapshot of the engine so that cancellation or any failure can
 * put the document back as it was. JSON loading writes into the active document's sidecar data and
 * can then apply a layer mapping. The toolbar rebuild compares a generation number with
 * activeTabIndex at each step, so a newer request makes an older one stop.
 */
using Avalonia.Threading;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StringTable = global::Localization.StringTable;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Reports every outcome (success, cancel or failure) through StatusText and the command line.
    /// Each path ends with a view refresh, a redraw and commandCompleted.
    /// </summary>
    private async Task OpenDocumentAsync(string path, IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        var documentSnapshot = documentService.ActiveDocument;
        var before = documentSnapshot.Engine;
        // These deep clones are taken before the import because the import changes this same
        // engine. LoadDocumentState uses them to undo a partial merge.
        var entitiesBackup = before.Entities.Select(entity => entity.Clone()).ToList();
        var blockDefsBackup = before.BlockDefinitions.Select(block => block.Clone()).ToList();
        var layersBackup = before.Layers.Layers.Select(CloneLayer).ToList();
        var currentLayerBackup = before.CurrentLayerName;
        var currentColorBackup = before.CurrentColorName;
        var currentLineTypeBackup = before.CurrentLineTypeName;
        var currentLineWeightBackup = before.CurrentLineWeight;
        var defaultLineWeightBackup = before.DefaultLineWeight;
        var lineWeightDisplayEnabledBackup = before.LineWeightDisplayEnabled;
        var drawingUnitsBackup = before.DrawingUnits.Clone();
        var gridSettingsBackup = CloneGridSettings(before.GridSettings);
        var osnapSettingsBackup = CloneOsnapSettings(before.OsnapSettings);
        var viewportZoomBackup = before.Viewport.ZoomScale;
        var viewportPanXBackup = before.Viewport.PanX;
        var viewportPanYBackup = before.Viewport.PanY;
        // The dirty flag is saved on its own. A rollback marks the document dirty again only if it
        // was already dirty before the open.
        var currentDirtyBackup = before.IsDirty;

        try
        {
            var import = await cadHost.ImportAsync(path, progress, cancellationToken);
            // Imported layers are added to the existing layer table, so the layers already in the
            // drawing stay.
            foreach (var layer in import.Layers)
                before.Layers.Add(layer);

            // The blocks and entities are added under one undo label, so the whole import can be
            // undone as one step.
            before.AddBlockDefinitionsAndEntities(
                import.BlockDefinitions,
                import.Entities,
                StringTable.DxfImportUndoLabel());
            // The sidecar import runs after the geometry is merged. If it throws, the catch blocks
            // roll back the entities and layers that were just added.
            await ImportNodSidecarAsync(path, documentSnapshot, cancellationToken);
            // The document is marked dirty because the merged content has not been saved yet.
            before.MarkDirty();

            PinRecentFile(path);
            // If the import has no entities, the status shows only the diagnostics summary, with
            // no file name.
            StatusText = import.Entities.Count == 0
                ? import.Diagnostics.BuildSummary()
                : "矢量图框已打开: " + Path.GetFileName(path) + " | " + import.Diagnostics.BuildSummary();
            CommandLineService.Record(StatusText);
            ReportImportResult(import.Diagnostics);
            RefreshViewState();
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Cancellation restores every value saved above. The view is then refreshed so it
            // matches the restored engine.
            before.LoadDocumentState(
                entitiesBackup,
                layersBackup,
                currentLayerBackup,
                currentColorBackup,
                currentLineTypeBackup,
                currentLineWeightBackup,
                defaultLineWeightBackup,
                lineWeightDisplayEnabledBackup,
                drawingUnitsBackup,
                gridSettingsBackup,
                osnapSettingsBackup,
                viewportZoomBackup,
                viewportPanXBackup,
                viewportPanYBackup,
                blockDefsBackup);

            if (currentDirtyBackup)
                before.MarkDirty();

            StatusText = "打开已取消: " + Path.GetFileName(path) + StringTable.StatusSuffix();
            CommandLineService.Record(StatusText);
            RefreshViewState();
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            // Any other exception causes the same rollback. The message dialog is awaited last,
            // after the view has already been refreshed and commandCompleted has fired.
            before.LoadDocumentState(
                entitiesBackup,
                layersBackup,
                currentLayerBackup,
                currentColorBackup,
                currentLineTypeBackup,
                currentLineWeightBackup,
                defaultLineWeightBackup,
                lineWeightDisplayEnabledBackup,
                drawingUnitsBackup,
                gridSettingsBackup,
                osnapSettingsBackup,
                viewportZoomBackup,
                viewportPanXBackup,
                viewportPanYBackup,
                blockDefsBackup);

            if (currentDirtyBackup)
                before.MarkDirty();

            StatusText = "打开失败: " + ex.Message;
            CommandLineService.Record(StatusText);
            RefreshViewState();
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
            await ShowMessageAsync("打开失败", StringTable.OpenFailedMessagePrefix() + ex.Message + StringTable.OpenFailedMessageSuffix());
        }
    }

    /// <summary>
    /// Loads a JSON file chosen in a dialog into the active document's sidecar data. Layer mapping,
    /// if requested, runs only after the data has loaded.
    /// </summary>
    private async Task LoadNodJsonAsync()
    {
        var vm = new NodJsonImportDialogViewModel(GetSupportFilePath());
        var dialogResult = await ShowNodJsonImportDialogAsync(vm);
        // A closed dialog and a blank path are both treated as a cancel.
        if (dialogResult == null || string.IsNullOrWhiteSpace(dialogResult.JsonFilePath))
        {
            CommandLineService.Record("读取 JSON 已取消");
            commandCompleted?.Invoke();
            return;
        }

        try
        {
            // ImportJsonFile returns the number of records read, which the summary reports.
            var loaded = global::Subdivision.SidecarStore.ImportJsonFile(documentService.ActiveDocument.NodSidecarData, dialogResult.JsonFilePath);
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            var summary = $"已读入 nod json {loaded} 条";
            CommandLineService.Record(summary);

            // Mapping errors are caught here, apart from the outer catch. This keeps the JSON data
            // already loaded, and the view still refreshes afterwards.
            if (dialogResult.ApplyLayerMapping)
            {
                try
                {
                    var mappingResult = layerMappingLoader.ApplyMapping(Engine, null);
                    documentService.RefreshActiveDocument();
                    CommandLineService.Record($"[JSON] 图层映射已应用 | 检查图层 {mappingResult.ProcessedLayers} 个 | 重命名 {mappingResult.RenamedLayers} 个 | 合并 {mappingResult.MergedLayers} 个 | 映射文件 {Path.GetFileName(mappingResult.MappingFilePath)}{StringTable.StatusSuffix()}");

                    // At most 20 messages are listed. For example, 25 messages give 20 lines plus
                    // a line counting the other 5.
                    foreach (var message in mappingResult.Messages.Take(20))
                        CommandLineService.Record("  - " + message);
                    if (mappingResult.Messages.Count > 20)
                        CommandLineService.Record($"  - 其余 {mappingResult.Messages.Count - 20} 条映射信息未展开");
                }
                catch (Exception mappingEx)
                {
                    var message = $"读入 {loaded} 条后，图层映射处理失败: {mappingEx.Message}";
                    CommandLineService.Record(message);
                    await ShowMessageAsync("图层映射失败", message);
                }
            }

            RefreshViewState();
            commandCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            // This path records the error and completes the command but does not call
            // RefreshViewState.
            CommandLineService.Record("[JSON] 读取失败: " + ex.Message);
            await ShowMessageAsync("读取 JSON 失败", "读取失败: " + ex.Message);
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Builds the GNSS project from the active document's sidecar data, name and path, then imports
    /// it and reports how many items were imported.
    /// </summary>
    private async Task ReloadGnssWorkspaceAsync()
    {
        CommandLineService.Record(StringTable.GnssReloadStarting());
        var document = documentService.ActiveDocument;
        var project = gnssProjectStore.LoadProject(document.NodSidecarData, document.DrawingName, GetDocumentPath(document));
        var importedCount = await ImportGnssProject(project);
        // A count of zero or less gives the nothing-imported message.
        CommandLineService.Record(importedCount <= 0
            ? StringTable.GnssNothingImported()
            : StringTable.ImportedCountPrefix() + importedCount + StringTable.ImportedCountSuffix());
        // The command line is reset only after the result has been recorded.
        CommandLineService.Reset();
    }

    /// <summary>
    /// One deferred toolbar rebuild. It is superseded as soon as a newer request changes the
    /// generation that activeTabIndex holds.
    /// </summary>
    private sealed class RefreshRequest
    {
        /// <summary>
        /// Stores the activeTabIndex value from when the request was made. Any later change to that
        /// field makes the request stale.
        /// </summary>
        public int Generation;
        public MainWindowViewModel Owner = null!;

        public bool IsCurrent => Generation == Owner.activeTabIndex;

        public void RunRefresh()
        {
            if (IsCurrent)
            {
                Owner.UpdateDefaultToolbarCommand();
            }
        }
    }

    /// <summary>One toolbar group waiting to be added by a deferred rebuild.</summary>
    private sealed class GroupLayoutClosure
    {
        public RefreshRequest Request = null!;
        public ToolbarGroupViewModel Group = null!;

        /// <summary>
        /// Runs on the UI thread, so the generation is checked again at the moment the group would
        /// be added.
        /// </summary>
        public void AddGroupIfCurrent()
        {
            if (Request.IsCurrent)
            {
                Request.Owner.ToolbarGroups.Add(Group);
            }
        }
    }

    /// <summary>
    /// Waits 350 ms, then adds the groups in sort-key order, one per dispatcher call, with a 35 ms
    /// pause between them. When all groups are added, it runs a final toolbar refresh.
    /// </summary>
    private async Task ApplyToolbarLayoutAsync(ToolbarLayoutSettings layout, int generation)
    {
        var request = new RefreshRequest { Generation = generation, Owner = this };
        await Task.Delay(350);

        foreach (var groupLayout in layout.Groups.OrderBy(DelegateCache.Instance.GetToolbarLayoutSortKey))
        {
            var closure = new GroupLayoutClosure { Request = request };
            // A stale generation stops the loop before any more groups are created.
            if (closure.Request.Generation != activeTabIndex)
                return;

            closure.Group = CreateToolbarGroup(groupLayout);
            // Background priority lets waiting UI work run before each group is added.
            await Dispatcher.UIThread.InvokeAsync(closure.AddGroupIfCurrent, DispatcherPriority.Background);
            await Task.Delay(35);
        }

        // This check is repeated after the loop because the tab may have changed during the last
        // delay.
        if (request.Generation != activeTabIndex)
            return;

        await Dispatcher.UIThread.InvokeAsync(request.RunRefresh, DispatcherPriority.Background);
    }
}
