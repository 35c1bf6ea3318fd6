/*
 * These members carry out several command-line commands of the main window: viewing a TIN surface
 * in 3D, the volume manager, the XData list, DWG/DXF preview, export and import, and toggling the
 * location panel. Each command records a start message through CommandLineService. It then opens a
 * dialog or calls tinService or cadEntityImporter against Engine and the active document of
 * documentService, and records the outcome. Every command except the location panel one invokes
 * commandCompleted before it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

/// <summary>
/// MainWindow.axaml に対するバインド用ビューモデルです。
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Asks the user for a surface and options, resolves the chosen TIN, builds the raster drape,
    /// builds the scene on a thread-pool thread and then shows the viewer. Every early exit still
    /// invokes commandCompleted.
    /// </summary>
    public async Task ExecuteViewTin3dCommandAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.FLe());

        IReadOnlyList<ViewTin3dSurfaceOption> surfaceOptions = this.GetTinSurfaceOptions();
        // With no surfaces, a message is logged and shown. The command stops here unless
        // ShowTinViewOptionsWhenNoTin is set, in which case the dialog still opens with an empty
        // option list.
        if (surfaceOptions.Count == 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.FLF());
            await this.ShowMessageAsync(global::Localization.StringTable.bbZ(), global::Localization.StringTable.FLF());
            if (!this.ShowTinViewOptionsWhenNoTin)
            {
                this.commandCompleted?.Invoke();
                return;
            }
        }

        // Whether the engine already holds an embedded raster is passed to the dialog as its
        // initial persistCustomLayer setting.
        bool persistCustomLayer = this.tinService.HasEmbeddedRaster(this.Engine);
        ViewTin3dDialogViewModel dialogViewModel = new ViewTin3dDialogViewModel(surfaceOptions, persistCustomLayer, this.PickTinDrapeImageFileAsync);
        ViewTin3dDialogResult? dialogResult = await this.ShowViewTin3dDialogAsync(dialogViewModel);
        // A dialog closed without a result is handled the same way as an explicit Cancel.
        if (dialogResult == null || dialogResult.Action == ViewTin3dDialogAction.Cancel)
        {
            this.CommandLineService.Record(global::Localization.StringTable.FLf());
            this.commandCompleted?.Invoke();
            return;
        }

        ViewTin3dRequest request = dialogResult.Request;
        // The id returned by the dialog is looked up again in the engine. If no surface matches,
        // the command reports an error and ends.
        ScTinSurface? selectedTin = this.tinService.FindSurface(this.Engine, request.SelectedTinId);
        if (selectedTin == null)
        {
            this.CommandLineService.Record(global::Localization.StringTable.bNe());
            await this.ShowMessageAsync(global::Localization.StringTable.bbZ(), global::Localization.StringTable.bNe());
            this.commandCompleted?.Invoke();
            return;
        }

        List<string> builderMessages = new List<string>();
        // BuildRasterDrape writes its notes into builderMessages. They are logged only after the
        // scene build, so drape messages always come before the scene builder's messages.
        var drapeOptions = this.tinService.BuildRasterDrape(this.Engine, request, builderMessages);
        // The background build works on this clone rather than on selectedTin.Surface.
        var tinSurface = selectedTin.Surface.Clone();

        this.CommandLineService.Record(global::Localization.StringTable.FLG());
        ViewTin3dBuildResult buildResult = await Task.Run(() => this.tinService.BuildSceneFromSurface(tinSurface, drapeOptions, request.Exaggeration));
        foreach (string message in builderMessages)
        {
            this.CommandLineService.Record(message);
        }

        foreach (string message in buildResult.Messages)
        {
            this.CommandLineService.Record(message);
        }

        if (!buildResult.Success || buildResult.Scene == null)
        {
            // The dialog shows the last build message, or the no-TIN message when the build
            // produced none.
            string failureMessage = buildResult.Messages.LastOrDefault() ?? global::Localization.StringTable.FLF();
            await this.ShowMessageAsync(global::Localization.StringTable.bbZ(), failureMessage);
            this.commandCompleted?.Invoke();
            return;
        }

        await this.ShowViewTin3dViewerAsync(buildResult.Scene);
        this.CommandLineService.Record(global::Localization.StringTable.FLg());
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// <c>VOLUMEMANAGER</c> コマンドを実行して土量管理テーブルを表示します。
    /// </summary>
    public async Task ExecuteVolumeManagerCommandAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.FLH());

        // Stops before reading ActiveDocument when no document is open.
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.FLh());
            this.commandCompleted?.Invoke();
            return;
        }

        // The volume manager gets FilePath, or BridgeSourceFilePath when FilePath is null,
        // together with the document's command line and sidecar data.
        VolumeManagerDialogViewModel dialogViewModel = new VolumeManagerDialogViewModel(this.Engine,
            this.documentService.ActiveDocument.CommandLine,
            this.documentService.ActiveDocument.FilePath ?? this.documentService.ActiveDocument.BridgeSourceFilePath,
            this.documentService.ActiveDocument.NodSidecarData);
        await this.ShowVolumeManagerDialogAsync(dialogViewModel);

        this.CommandLineService.Record(global::Localization.StringTable.FLI());
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// <c>XDATALIST</c> コマンドを実行して、アクティブ図面の XData 一覧を表示・編集するサブウィンドウを開きます。
    /// 単一選択時は選択エンティティ、0/複数選択時はオブジェクト選択付きで開きます。
    /// </summary>
    public async Task ExecuteXDataListCommandAsync()
    {
        XDataListViewModel listViewModel = new XDataListViewModel(null)
        {
            GetRegisteredApplications = this.GetRegisteredApplications
        };

        // With exactly one selected entity, its XData is shown at once. With zero or several, the
        // display is cleared and the dialog asks for an object on open. The logged message differs
        // between zero and more than one.
        if (this.Engine.Selection.SelectedEntities.Count == 1)
        {
            this.CommandLineService.Record(global::Localization.StringTable.FLi());
            listViewModel.ShowEntityData(this.Engine.Selection.SelectedEntities[0]);
        }
        else
        {
            this.CommandLineService.Record(this.Engine.Selection.SelectedEntities.Count > 1 ? global::Localization.StringTable.FLj() : global::Localization.StringTable.FLJ());
            listViewModel.ResetDisplay();
            listViewModel.ShouldPickObjectOnOpen = true;
        }

        await this.ShowXDataListDialogAsync(listViewModel);
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// DWG / DXF プレビューコマンドを実行し、プレビュー結果をログへ出します。
    /// </summary>
    public async Task ExecuteCadDwgDxfPreviewCommandAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.FLK());

        // A cancelled file picker gives null, which becomes an empty path that is still passed to
        // the preview. The preview is rendered at 520 by 300. Only the PNG byte count and the
        // summary are logged, and the image bytes are not kept.
        string filePath = await this.PickImportDwgDxfFileAsync(Path.Combine(Path.GetTempPath(), global::Localization.StringTable.aqg())) ?? string.Empty;
        CadDwgDxfPreviewResult previewResult = await this.cadEntityImporter.RenderPreviewResultAsync(filePath, 520, 300, default(CancellationToken));
        this.CommandLineService.Record(global::Localization.StringTable.FLk() + Path.GetFileName(filePath) + global::Localization.StringTable.bIz() + previewResult.PngBytes.Length.ToString() + global::Localization.StringTable.FLL() + previewResult.Summary);
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// <c>CADEXPORT</c> コマンド用。アクティブ図面の XData・登録済みアプリケーションを DWG または DXF に書き出します。
    /// </summary>
    public async Task ExecuteCadExportCommandAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.FLl());

        // Output goes into a folder under the system temp path. CreateDirectory does nothing if
        // the folder already exists. The file name is the drawing name plus a fixed suffix from
        // the string table.
        string outDir = Path.Combine(Path.GetTempPath(), global::Localization.StringTable.aqg());
        Directory.CreateDirectory(outDir);
        string filePath = Path.Combine(outDir, this.documentService.ActiveDocument.DrawingName + global::Localization.StringTable.FLM());
        CadOpenDocument doc = this.documentService.ActiveDocument;
        // Exports the engine's entities together with the active document's sidecar data,
        // registered application names and app metadata. No cancellation token is given.
        CadDwgDxfExportResult result = await this.cadEntityImporter.ExportDwgDxfWithSidecarAsync(
            filePath,
            this.Engine,
            doc.DrawingName,
            doc.NodSidecarData,
            (IEnumerable<string>)doc.RegisteredApplications,
            doc.AppMetadata,
            false,
            default(CancellationToken));

        // The log line reports the chosen format, the path, and the counts of entities, XData and
        // registered apps. The carrier flag picks one of two table strings.
        this.CommandLineService.Record(global::Localization.StringTable.FLm() + result.Format + global::Localization.StringTable.bIz() + result.FilePath + global::Localization.StringTable.bKD() + result.EntityCount.ToString() + global::Localization.StringTable.FLN() + result.ExportedXDataCount.ToString() + global::Localization.StringTable.FLn() + result.ExportedRegisteredAppCount.ToString() + global::Localization.StringTable.FLO() + (result.MetadataCarrierUsed ? global::Localization.StringTable.buD() : global::Localization.StringTable.GetString16681()) + global::Localization.StringTable.FLo());
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// <c>CADIMPORT</c> コマンド用。外部 DWG / DXF をC#の読込経路で取り込みます。
    /// </summary>
    public async Task ExecuteCadImportCommandAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.FLP());

        // Same picking rule as the preview: a cancelled dialog still reaches the importer with an
        // empty path. No progress reporter or cancellation is used.
        string filePath = await this.PickImportDwgDxfFileAsync(Path.Combine(Path.GetTempPath(), global::Localization.StringTable.aqg())) ?? string.Empty;
        CadDwgDxfImportResult importResult = await this.cadEntityImporter.ImportDwgDxfAsync(filePath, default(CancellationToken), (IProgress<ProgressReport>?)null);
        this.CommandLineService.Record(global::Localization.StringTable.FLp() + Path.GetFileName(filePath) + global::Localization.StringTable.aRG() + importResult.Summary);
        this.commandCompleted?.Invoke();
    }

    public async Task ExecuteLocationPanelCommandAsync()
    {
        // When the panel is already visible, the current provider is applied again. Otherwise the
        // overlay is reset first; an Android provider then has its settings applied, and any other
        // provider only records a message. Unlike the other commands, this one never invokes
        // commandCompleted.
        if (this.IsLocationPanelVisible)
        {
            await this.ApplyLocationProviderAsync();
            return;
        }

        await this.ResetLocationOverlayAsync(false);
        if (this.IsAndroidLocationProviderSelected)
        {
            await this.ApplyLocationSettingsAsync();
            return;
        }

        this.CommandLineService.Record(global::Localization.StringTable.FLQ());
    }
}
