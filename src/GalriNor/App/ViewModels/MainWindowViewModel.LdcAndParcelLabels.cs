/*
 * Handles the survey-tool check, the parcel-number labelling dialog and the reconstruction
 * dialog's file and entity actions. Labelling runs as a loop. The dialog result either starts a
 * pick command, whose callback queues a reopened dialog with the picked value, or stores the
 * settings in the document's sidecar. It then labels at once from definitions or starts one of
 * three interactive commands, and each of those commands persists its options when it calls back.
 * Each action reports through CommandLineService and raises commandCompleted. Most actions then
 * refresh the document before requesting a redraw.
 */
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using BaselineProcessing;
using Boundary;
using Collections;
using Geometry;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Calls the checker with null and a default cancellation token, then logs one line per
    /// finding: the root, each executable's on-disk presence and version, four presence flags,
    /// every checker message and the final verdict with status. Reset runs after the last line.
    /// </summary>
    private async Task RunLdcEnvironmentCheckAsync()
    {
        CommandLineService.Record(StringTable.Fez());
        CommandLineService.Record(StringTable.FFA());
        RtklibInstallation result = await rtklibInstallChecker.CheckAsync(null, default);
        CommandLineService.Record(StringTable.FFa() + GetDisplayPath(result.RtklibRoot));
        // Presence is tested with File.Exists on the returned path while the line is logged. A
        // path that was resolved but has no file on disk therefore shows the second entry.
        CommandLineService.Record(StringTable.FFB() + (File.Exists(result.Rnx2RtkpPath) ? StringTable.FFC() : StringTable.FFb()) + StringTable.bEL() + GetDisplayPath(result.Rnx2RtkpPath));
        CommandLineService.Record(StringTable.FFc() + (File.Exists(result.ConvbinPath) ? StringTable.FFC() : StringTable.FFb()) + StringTable.bEL() + GetDisplayPath(result.ConvbinPath));
        CommandLineService.Record(StringTable.FFD() + GetPathOrPlaceholder(result.Rnx2RtkpVersion));
        CommandLineService.Record(StringTable.FFd() + GetPathOrPlaceholder(result.ConvbinVersion));
        CommandLineService.Record(StringTable.FFE() + (result.StaticConfigExists ? StringTable.FFC() : StringTable.FFb()));
        CommandLineService.Record(StringTable.FFe() + (result.StaticNetworkConfigExists ? StringTable.FFC() : StringTable.FFb()));
        CommandLineService.Record(StringTable.FFF() + (result.LicenseExists ? StringTable.FFC() : StringTable.FFb()));
        CommandLineService.Record(StringTable.FFf() + (result.ReadmeExists ? StringTable.FFC() : StringTable.FFb()));
        foreach (string message in result.Messages)
        {
            CommandLineService.Record(StringTable.DbJ() + message);
        }

        CommandLineService.Record(StringTable.FFG() + (result.Passed ? StringTable.bsh() : StringTable.bsH()) + StringTable.bEL() + result.Status);
        CommandLineService.Reset();
    }

    /// <summary>
    /// A queued labelling command hands back the options it used; they are stored as the label
    /// header, the same way the definition path stores them, and the drawing is redrawn.
    /// </summary>
    private void PersistLabelParcelNoOptions(CadOpenDocument doc, LabelParcelNoOptions options)
    {
        WriteSidecarHeader(doc, options.ToAttributes());
        documentService.RefreshActiveDocument();
        redrawRequested?.Invoke();
        RefreshViewState();
    }

    /// <summary>
    /// Text picked on the drawing becomes the parcel number, and the dialog opens again on the UI
    /// thread with it; a cancelled pick reopens it unchanged.
    /// </summary>
    private void ApplyLabelParcelNoText(CadOpenDocument doc, string? value)
    {
        // The reopen is queued onto the UI thread and its task is discarded, so this callback
        // returns at once. The dialog shows again after the pick command has handed back control.
        Dispatcher.UIThread.Post(() => _ = ReopenLabelParcelNoDialogAsync(doc, vm =>
        {
            // A null, empty or whitespace-only pick leaves the stored value alone. Otherwise the
            // text is trimmed, so " 12 " becomes "12".
            if (!string.IsNullOrWhiteSpace(value))
                vm.ParcelNumber = value.Trim();
        }));
    }

    /// <summary>
    /// The angle taken from the aligned text goes into the dialog, which then opens again.
    /// </summary>
    private void ApplyLabelParcelNoAlignment(CadOpenDocument doc, string? value)
    {
        Dispatcher.UIThread.Post(() => _ = ReopenLabelParcelNoDialogAsync(doc, vm =>
        {
            if (!string.IsNullOrWhiteSpace(value))
                vm.Angle = value.Trim();
        }));
    }

    /// <summary>
    /// Builds a fresh dialog model from the values stored under the parcel-number settings key, so
    /// earlier settings reappear. The caller's delegate then overwrites one field before the dialog
    /// goes through the normal apply path.
    /// </summary>
    private Task ReopenLabelParcelNoDialogAsync(CadOpenDocument doc, Action<LabelParcelNoDialogViewModel> apply)
    {
        var vm = new LabelParcelNoDialogViewModel(SidecarStore.CollectStringValues(doc.NodSidecarData, StringTable.ParcelNoSettingsKey()));
        apply(vm);
        return ApplyLabelParcelNoDialogAsync(doc, vm);
    }

    /// <summary>
    /// A null result means the dialog was cancelled. GetText and AlignText start a pick command and
    /// return, and their callbacks reopen the dialog. Any other action stores the values, parses
    /// options and labels in one of four ways.
    /// </summary>
    private async Task ApplyLabelParcelNoDialogAsync(CadOpenDocument doc, LabelParcelNoDialogViewModel vm)
    {
        LabelParcelNoDialogResult? result =
            await ShowLabelParcelNoDialogAsync(vm);
        if (result is null)
        {
            CommandLineService.Record(StringTable.FFg());
            commandCompleted?.Invoke();
            return;
        }

        if (result.Action == LabelParcelNoDialogAction.GetText)
        {
            // commandCompleted is raised here even though the pick command is still running. The
            // flow resumes only through ApplyLabelParcelNoText.
            cadInputController.StartCommand(new LabelParcelNoGetTextCommand(Engine, CommandLineService, value => ApplyLabelParcelNoText(doc, value)), CadToolKind.Toggle, false);
            RefreshViewState();
            commandCompleted?.Invoke();

            return;
        }

        if (result.Action == LabelParcelNoDialogAction.AlignText)
        {
            // The flag is true only when the key is present and its value parses as true,
            // case-insensitively. For example "TRUE" gives true, while a missing key, "False" or
            // "yes" give false.
            bool wasVertical =
                result.Values.TryGetValue(StringTable.EbX(), out string? wasVerticalText)
                && bool.TryParse(wasVerticalText, out bool parsedWasVertical)
                && parsedWasVertical;

            cadInputController.StartCommand(new LabelParcelNoAlignTextCommand(Engine, CommandLineService, wasVertical, value => ApplyLabelParcelNoAlignment(doc, value)), CadToolKind.Toggle, false);
            RefreshViewState();
            commandCompleted?.Invoke();

            return;
        }

        // The raw dialog values are stored before options are parsed, so they are kept even if
        // labelling later finds nothing.
        WriteSidecarHeader(doc, result.Values);

        IReadOnlyDictionary<string, string> labelMetadata =
            SidecarStore.CollectStringValues(doc.NodSidecarData, StringTable.pl());

        // Options are read from the dialog values together with metadata collected under a
        // separate sidecar key.
        LabelParcelNoOptions options =
            ParcelNoLabeler.ReadOptions(
                result.Values,
                labelMetadata);

        ParcelNoLabeler service = new();

        // Branch order decides the mode. FromDefinition beats IsComplex, IsComplex beats
        // AutoLotLabel, and manual point picking is the fallback. With both IsComplex and
        // AutoLotLabel set, the complex fence command starts.
        if (options.FromDefinition)
        {
            LabelParcelNoResult fromDefinitionResult =
                service.LabelParcelNos(Engine, options);

            int visualParcelCount =
                0;

            // With block/lot on, a second pass labels every closed polyline in the engine using
            // fixed options whose mode is Off. Open polylines are filtered out by IsClosed, and
            // this pass is counted separately.
            if (options.BlockLot)
            {
                LabelBlockParcelOptions visualOptions =
                    new(
                        BlockParcelLabelMode.Off,
                        1,
                        string.Empty,
                        1f,
                        StringTable.WJ(),
                        Engine.TextStyles.CurrentStyleName,
                        StringTable.dge(),
                        false,
                        false,
                        StringTable.KC(),
                        StringTable.KD());

                ParcelLabeler visualService = new();

                visualParcelCount =
                    visualService.LabelPolylinesWithOptions(
                        Engine,
                        Engine.Entities.OfType<ScPolyline>().Where(entity => entity.IsClosed),
                        visualOptions);
            }

            // The header is rewritten from the parsed options, so it reflects them and not only
            // the raw dialog values stored earlier.
            WriteSidecarHeader(doc, options.ToAttributes());

            CommandLineService.Record(StringTable.emq() + fromDefinitionResult.ParcelLabelCount + StringTable.emR());

            if (visualParcelCount > 0)
            {
                CommandLineService.Record(StringTable.FFH() + visualParcelCount + StringTable.FFh());
            }

            // The summary prints only when both counts are zero. Configured definition layers are
            // joined with the table's separator, so ["A","B"] gives A, separator, B. With no
            // layers, a fixed entry is used instead.
            if (fromDefinitionResult.ParcelLabelCount == 0 && visualParcelCount == 0)
            {
                string definitionSummary =
                    options.ParcelDefinitionLayers.Count > 0
                        ? string.Join(StringTable.iR(), options.ParcelDefinitionLayers)
                        : StringTable.jH();

                CommandLineService.Record(StringTable.FFI() + definitionSummary + StringTable.FFi());
            }

            documentService.RefreshActiveDocument();
            redrawRequested?.Invoke();
        }
        else if (options.IsComplex)
        {
            // The interactive commands do not save anything here. Their parsed options reach the
            // header only when the command calls PersistLabelParcelNoOptions.
            cadInputController.StartCommand(
                new LabelParcelNoComplexFenceCommand(
                    Engine,
                    CommandLineService,
                    options,
                    value => PersistLabelParcelNoOptions(doc, value)),
                CadToolKind.Toggle,
                false);
        }
        else if (options.AutoLotLabel)
        {
            cadInputController.StartCommand(
                new LabelParcelNoPolylineSelectionCommand(
                    Engine,
                    CommandLineService,
                    options,
                    value => PersistLabelParcelNoOptions(doc, value)),
                CadToolKind.Toggle,
                false);
        }
        else
        {
            cadInputController.StartCommand(
                new LabelParcelNoManualPointCommand(
                    Engine,
                    CommandLineService,
                    options,
                    value => PersistLabelParcelNoOptions(doc, value)),
                CadToolKind.Toggle,
                false);
        }

        // Every non-returning branch reaches this point, so commandCompleted fires while an
        // interactive labelling command may still be active.
        RefreshViewState();

        commandCompleted?.Invoke();
    }

    private async Task CreateLdcParcelEntitiesAsync(LdcReconstructionDialogViewModel vm, CadOpenDocument doc)
    {
        // The model is recalculated before any request is built. The sidecar records the attempt
        // whether it succeeds or fails, with a status entry chosen by the outcome.
        vm.Calculate(false);

        LdcParcelCreationResult result =
            new LdcReconstructor().CreateParcelEntities(
                Engine,
                vm.BuildRequest());

        WriteLdcReconstructionSidecar(doc, vm.BuildRequest(), result.Success ? StringTable.FFj() : StringTable.FFJ());

        // On failure, the message goes to both the command line and a dialog. The document is not
        // refreshed and no redraw is requested.
        if (!result.Success)
        {
            CommandLineService.Record(StringTable.FFK() + result.Message);

            await ShowMessageAsync(StringTable.aOG(), result.Message);

            commandCompleted?.Invoke();

            return;
        }

        // The success record uses case-insensitive keys. The entity count is formatted with the
        // invariant culture, so 1234 is stored as "1234" with no group separator.
        SidecarStore.StoreValueSet(
            doc.NodSidecarData,
            StringTable.FFk(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] =
                    StringTable.awA(),
                [StringTable.EHN()] =
                    StringTable.bhK(),
                [StringTable.EHn()] =
                    StringTable.bhk(),
                [StringTable.bPC()] =
                    result.Entities.Count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture),
                [StringTable.bYB()] =
                    StringTable.bLc(),
                [StringTable.bor()] =
                    DateTimeOffset.UtcNow.ToString()
            },
            true);

        documentService.RefreshActiveDocument();
        RefreshViewState();

        redrawRequested?.Invoke();

        CommandLineService.Record(result.Message);

        commandCompleted?.Invoke();
    }

    private async Task LoadLdcTraverseDataAsync(LdcReconstructionDialogViewModel vm)
    {
        // A null, empty or whitespace-only path is treated as a cancelled pick and ends the
        // command before any file access.
        string? path =
            await PickLdcTdOpenFileAsync();

        if (string.IsNullOrWhiteSpace(path))
        {
            CommandLineService.Record(StringTable.FFL());
            commandCompleted?.Invoke();
            return;
        }

        // Errors from reading the file and from the model's parsing land in the same catch. Both
        // are shown on the command line and in a dialog, and commandCompleted is raised either
        // way.
        try
        {
            vm.LoadTraverseData(
                await File.ReadAllTextAsync(path));

            CommandLineService.Record(StringTable.FFl() + Path.GetFileName(path) + StringTable.aRH());
        }
        catch (Exception exception)
        {
            CommandLineService.Record(StringTable.FFM() + exception.Message);

            await ShowMessageAsync(
                StringTable.aOG(),
                StringTable.FFm() + exception.Message);
        }

        commandCompleted?.Invoke();
    }

    private async Task SaveLdcCoordinatesAsync(LdcReconstructionDialogViewModel vm, CadOpenDocument doc)
    {
        // The picker is given the document's backup path from GetBackupPath.
        string? path =
            await PickLdcCoordinatesSaveFileAsync(GetBackupPath(doc));

        if (string.IsNullOrWhiteSpace(path))
        {
            CommandLineService.Record(StringTable.FFN());
            commandCompleted?.Invoke();
            return;
        }

        // The sidecar is written only after the file write finishes, because an exception from the
        // write or the export jumps straight to the catch.
        try
        {
            await File.WriteAllTextAsync(
                path,
                vm.CalculateAndExportCoordinates());

            WriteLdcReconstructionSidecar(doc, vm.BuildRequest(), StringTable.FFn());

            CommandLineService.Record(StringTable.FFO() + Path.GetFileName(path) + StringTable.aRH());
        }
        catch (Exception exception)
        {
            CommandLineService.Record(StringTable.FFo() + exception.Message);

            await ShowMessageAsync(
                StringTable.aOG(),
                StringTable.FFP() + exception.Message);
        }

        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Returns whether the rows were written. commandCompleted is raised only on the cancel path,
    /// not after a successful or failed save.
    /// </summary>
    private async Task<bool> TrySaveLdcTraverseDataAsync(LdcReconstructionDialogViewModel vm, CadOpenDocument doc)
    {
        string? path =
            await PickLdcTdSaveFileAsync(GetReportPath(doc));

        if (string.IsNullOrWhiteSpace(path))
        {
            CommandLineService.Record(StringTable.FFp());
            commandCompleted?.Invoke();
            return false;
        }

        try
        {
            // The exported rows are written first. The sidecar update and success message follow
            // only when that write does not throw.
            await File.WriteAllTextAsync(
                path,
                vm.ExportRows());

            WriteLdcReconstructionSidecar(doc, vm.BuildRequest(), StringTable.FFQ());

            CommandLineService.Record(StringTable.FFq() + Path.GetFileName(path) + StringTable.aRH());
            return true;
        }
        catch (Exception exception)
        {
            CommandLineService.Record(StringTable.FFR() + exception.Message);

            await ShowMessageAsync(
                StringTable.aOG(),
                StringTable.FFr() + exception.Message);

            return false;
        }
    }
}
