/*
 * These methods start the terrain and point creation commands in the CAD editor. Most of them open
 * a dialog, and a null or cancel result records a message on the command line, raises
 * commandCompleted and stops. Otherwise they write settings into the active document's sidecar
 * data, mark the engine dirty, refresh the document and view, and hand a command to
 * cadInputController. The grid method waits for its command's Completion and then writes a second
 * record with counts and corner coordinates. The building-pad and breakline methods instead pass a
 * context whose callback records the created line next to the stored settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using App.Validation;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

/// <summary>
/// 메인 창 ViewModel 이다.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task Create3DPointGridAsync()
    {
        CommandLineService.Record(StringTable.Fgb());
        CommandLineService.Record(StringTable.FgC());
        // The document is captured before the dialog, so both sidecar writes go to the document
        // that was active when the command began, even if another document becomes active while
        // awaiting.
        var document = documentService.ActiveDocument;
        var fouDialog = new Create3DPointGridDialogViewModel(Engine);
        var fouResult = await ShowCreate3DPointGridDialogAsync(fouDialog);
        if (fouResult == null || fouResult.Action == Create3DPointGridDialogAction.Cancel)
        {
            CommandLineService.Record(StringTable.Fgc());
            commandCompleted?.Invoke();
            return;
        }

        // The start record takes the same fixed entries as the result record below, except that
        // key ETh() holds a fixed value here and the command's message later.
        var startValues = BuildCreate3DPointGridMetadata(fouResult, StringTable.FgD());
        startValues[StringTable.bWe()] = StringTable.Fgd();
        startValues[StringTable.FgE()] = StringTable.Fge();
        startValues[StringTable.FgF()] = StringTable.Fgf();
        startValues[StringTable.Egv()] = StringTable.FgG();
        startValues[StringTable.Fgg()] = StringTable.dUw();
        startValues[StringTable.FgH()] = StringTable.aZv();
        startValues[StringTable.ETh()] = StringTable.Fgh();
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.aWT(), startValues, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();

        var command = new Create3DPointGridCommand(Engine, CommandLineService, fouResult);
        // StartCommand does not block. Control returns here at once, so commandCompleted is raised
        // now and again after the awaited Completion finishes.
        cadInputController.StartCommand(command, command.Tool, false);
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();

        // Awaiting Completion suspends this method until the interactive command ends. Success
        // picks bYc(). Otherwise Cancelled picks ERc(). A run with both flags false gets cwA().
        var gridExecution = await command.Completion;
        var resultValues = BuildCreate3DPointGridMetadata(
            fouResult,
            gridExecution.Success
                ? StringTable.bYc()
                : gridExecution.Cancelled ? StringTable.ERc() : StringTable.cwA());
        resultValues[StringTable.bWe()] = StringTable.Fgd();
        resultValues[StringTable.FgE()] = StringTable.Fge();
        resultValues[StringTable.FgF()] = StringTable.Fgf();
        resultValues[StringTable.Egv()] = StringTable.FgG();
        resultValues[StringTable.Fgg()] = StringTable.dUw();
        resultValues[StringTable.FgH()] = StringTable.aZv();
        resultValues[StringTable.ETh()] = gridExecution.Message;
        // The counts are written with the invariant culture, so the stored text does not depend on
        // the user's locale settings.
        resultValues[StringTable.FgI()] = gridExecution.CandidateCount.ToString(CultureInfo.InvariantCulture);
        resultValues[StringTable.Fgi()] = gridExecution.PointsCreated.ToString(CultureInfo.InvariantCulture);
        resultValues[StringTable.FgJ()] = gridExecution.LabelsCreated.ToString(CultureInfo.InvariantCulture);
        resultValues[StringTable.Fgj()] = gridExecution.SkippedOutsideTin.ToString(CultureInfo.InvariantCulture);
        // Coordinate keys are added only for corners that have a value, so a run without corners
        // stores no coordinates from this method.
        if (gridExecution.BottomLeft.HasValue)
        {
            var bottomLeft = gridExecution.BottomLeft.Value;
            // With the invariant culture, a coordinate of 1234.5 is stored as "1234.5", never
            // "1234,5".
            resultValues[StringTable.FgK()] = bottomLeft.PreciseX.ToString(CultureInfo.InvariantCulture);
            resultValues[StringTable.Fgk()] = bottomLeft.PreciseY.ToString(CultureInfo.InvariantCulture);
        }

        if (gridExecution.UpperRight.HasValue)
        {
            var upperRight = gridExecution.UpperRight.Value;
            resultValues[StringTable.FgL()] = upperRight.PreciseX.ToString(CultureInfo.InvariantCulture);
            resultValues[StringTable.Fgl()] = upperRight.PreciseY.ToString(CultureInfo.InvariantCulture);
        }

        // The result record is written under the same name aWT() as the start record, for success,
        // cancel and failure alike.
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.aWT(), resultValues, true);
        // Engine.MarkDirty() runs after a successful grid only. The sidecar write above happens for every
        // outcome.
        if (gridExecution.Success)
        {
            Engine.MarkDirty();
        }

        documentService.RefreshActiveDocument();
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }
    /// <summary>
    /// Carries the stored building-pad settings to the command: the created 3D polyline is
    /// recorded beside them under the same sidecar name.
    /// </summary>
    private sealed class PolylineContext
    {
        /// <summary>
        /// CreateBuildingPadAsync assigns Owner and Document right after construction. The callback
        /// dereferences both, so they must be set before the command can invoke it.
        /// </summary>
        public MainWindowViewModel Owner = null!;
        public CadOpenDocument Document = null!;
        /// <summary>
        /// Replaced with the stored settings once the dialog is accepted. The callback copies it,
        /// so adding result keys never changes this dictionary.
        /// </summary>
        public Dictionary<string, string> BaseMetadata = new(StringComparer.OrdinalIgnoreCase);

        public void WritePolylineTo3DSidecar(PolylineTo3DResult result)
        {
            // The copy keeps case-insensitive keys. A null handle becomes an empty string, and
            // IsClosed is stored in lowercase as "true" or "false".
            var metadata = new Dictionary<string, string>(BaseMetadata, StringComparer.OrdinalIgnoreCase)
            {
                ["Handle"] = result.Polyline.Handle ?? string.Empty,
                ["PointCount"] = result.PointCount.ToString(CultureInfo.InvariantCulture),
                ["IsClosed"] = result.IsClosed.ToString().ToLowerInvariant(),
                ["LayerName"] = result.LayerName
            };
            // The name FbF() matches the settings write in CreateBuildingPadAsync, so the line's
            // details are stored together with the pad settings.
            Owner.StoreCreatedLineSidecar(Document, StringTable.FbF(), metadata);
        }
    }

    /// <summary>
    /// Carries the stored breakline settings to the command: the created breakline is recorded
    /// beside them under the same sidecar name.
    /// </summary>
    private sealed class BreaklineContext
    {
        public MainWindowViewModel Owner = null!;
        public CadOpenDocument Document = null!;
        public Dictionary<string, string> BaseMetadata = new(StringComparer.OrdinalIgnoreCase);

        public void WriteBreaklineSidecar(CreateBreaklineResult result)
        {
            // Same record shape as the building-pad callback. Only the sidecar name aWg() differs.
            var metadata = new Dictionary<string, string>(BaseMetadata, StringComparer.OrdinalIgnoreCase)
            {
                ["Handle"] = result.Polyline.Handle ?? string.Empty,
                ["PointCount"] = result.PointCount.ToString(CultureInfo.InvariantCulture),
                ["IsClosed"] = result.IsClosed.ToString().ToLowerInvariant(),
                ["LayerName"] = result.LayerName
            };
            Owner.StoreCreatedLineSidecar(Document, StringTable.aWg(), metadata);
        }
    }

    /// <summary>
    /// Both context callbacks use this method. It requests a redraw but does not raise
    /// commandCompleted, because the launching method already raised it when the command started.
    /// </summary>
    private void StoreCreatedLineSidecar(CadOpenDocument document, string name, IReadOnlyDictionary<string, string> metadata)
    {
        SidecarStore.StoreValueSet(document.NodSidecarData, name, metadata, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Values already stored under FbF() prefill the dialog, so earlier pad settings are offered
    /// again.
    /// </summary>
    private async Task CreateBuildingPadAsync()
    {
        var context = new PolylineContext();
        context.Owner = this;
        context.Document = documentService.ActiveDocument;
        var dictionary = SidecarStore.CollectStringValues(context.Document.NodSidecarData, StringTable.FbF());
        var viewModel = new BuildingPadDialogViewModel(dictionary);
        var result = await ShowBuildingPadDialogAsync(viewModel);
        if (!result)
        {
            CommandLineService.Record(StringTable.FgM());
            commandCompleted?.Invoke();
            return;
        }

        // ZValue and the boolean are stored in invariant form. The timestamp uses
        // DateTimeOffset.ToString(), which formats with the current culture.
        context.BaseMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.aWP(),
            [StringTable.bWe()] = StringTable.Fgm(),
            [StringTable.dSy()] = viewModel.ZValue.ToString(CultureInfo.InvariantCulture),
            [StringTable.dSZ()] = viewModel.MakeTinable.ToString().ToLowerInvariant(),
            [StringTable.dSz()] = viewModel.LayerName.Trim(),
            [StringTable.boR()] = StringTable.aWP(),
            [StringTable.bSH()] = StringTable.FgN(),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(),
        };
        SidecarStore.StoreValueSet(context.Document.NodSidecarData, StringTable.FbF(), context.BaseMetadata, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        // The options get the same trimmed layer name that was stored in the metadata, so the
        // sidecar and the created polyline agree.
        var command = new Create3DPolylineFromPointsCommand(
            Engine,
            CommandLineService,
            new PolylineTo3DOptions((double)viewModel.ZValue, viewModel.MakeTinable, viewModel.LayerName.Trim()),
            context.WritePolylineTo3DSidecar);
        // The command runs after this method returns. WritePolylineTo3DSidecar is called later
        // from the command with its result.
        cadInputController.StartCommand(command, CadToolKind.Unlock, false);
        commandCompleted?.Invoke();
    }
    /// <summary>
    /// The dialog result supplies the metadata fields, while viewModel.BuildOptions() supplies the
    /// command options.
    /// </summary>
    private async Task CreateBreakLineAsync()
    {
        var context = new BreaklineContext();
        context.Owner = this;
        context.Document = documentService.ActiveDocument;
        var viewModel = new CreateBreakLineDialogViewModel(Engine);
        var result = await ShowCreateBreakLineDialogAsync(viewModel);
        if (result == null)
        {
            CommandLineService.Record(StringTable.DzX());
            commandCompleted?.Invoke();
            return;
        }

        var options = viewModel.BuildOptions();
        context.BaseMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.aWg(),
            [StringTable.bWe()] = StringTable.Fgn(),
            [StringTable.ih()] = result.LayerName,
            [StringTable.Op()] = result.ColorIndex.ToString(CultureInfo.InvariantCulture),
            [StringTable.bLi()] = result.IsTinable.ToString().ToLowerInvariant(),
            [StringTable.boR()] = StringTable.aWg(),
            [StringTable.bSH()] = StringTable.FgN(),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(),
        };
        // This settings write happens before the user draws anything, so it is stored even if the
        // breakline command is later abandoned.
        SidecarStore.StoreValueSet(context.Document.NodSidecarData, StringTable.aWg(), context.BaseMetadata, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();

        var command = new CreateBreaklineCommand(Engine, CommandLineService, options, context.WriteBreaklineSidecar);
        cadInputController.StartCommand(command, CadToolKind.Mirror, false);
        commandCompleted?.Invoke();
    }
    private async Task CreateCornerMonumentsAsync()
    {
        // Only OpenScalePreferences loops back. Each pass re-reads the active document and its
        // sidecar data, so the reopened dialog is built from current data.
        while (true)
        {
            var document = documentService.ActiveDocument;
            var createCornerMonDialogViewModel = new CreateCornerMonDialogViewModel(ReadSidecarData(document));
            var createCornerMonDialogResult = await ShowCreateCornerMonDialogAsync(createCornerMonDialogViewModel);
            if (createCornerMonDialogResult == null || createCornerMonDialogResult.Action == CreateCornerMonDialogAction.Cancel)
            {
                CommandLineService.Record(StringTable.FgO());
                commandCompleted?.Invoke();
                return;
            }

            if (createCornerMonDialogResult.Action == CreateCornerMonDialogAction.OpenScalePreferences)
            {
                await ShowPreferencesAsync(PreferencesPage.PlottingScale);
            }
            else
            {
                // The builder runs synchronously with no interactive command, and this branch
                // calls neither Engine.MarkDirty nor RefreshViewState.
                var createCornerMonResult = new CornerMonumentBuilder().CreateCornerMonuments(Engine, document.NodSidecarData, createCornerMonDialogResult.Options);
                documentService.RefreshActiveDocument();
                redrawRequested?.Invoke();
                // All four counts from the builder result go into one command-line message, each
                // between fixed text pieces.
                CommandLineService.Record($"{StringTable.Fgo()}{createCornerMonResult.CornerMonumentCount}{StringTable.FgP()}{createCornerMonResult.BoundaryCornerMonumentCount}{StringTable.Fgp()}{createCornerMonResult.WipeoutCount}{StringTable.FgQ()}{createCornerMonResult.LabelCount}{StringTable.Fgq()}");
                commandCompleted?.Invoke();
                return;
            }
        }
    }
    private async Task CreatePointsAsync()
    {
        CommandLineService.Record(StringTable.FgR());
        // Of these methods, only this one checks for open documents before using ActiveDocument.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.Fgr());
            commandCompleted?.Invoke();
            return;
        }

        var viewModel = new CreatePointsDialogViewModel(Engine);
        var result = await ShowCreatePointsDialogAsync(viewModel);
        if (result == null)
        {
            CommandLineService.Record(StringTable.FgS());
            commandCompleted?.Invoke();
            return;
        }

        // This method writes no sidecar itself. The sidecar data is passed to CreatePointsCommand
        // instead.
        cadInputController.StartCommand(new CreatePointsCommand(Engine, CommandLineService, result.Options, documentService.ActiveDocument.NodSidecarData), CadToolKind.Pan, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }
    private async Task CreateSectionSquareAsync()
    {
        var document = documentService.ActiveDocument;
        var dictionary = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.pl());
        // Missing or unusable values fall back to the defaults passed here, 1000 for the plot
        // scale and 70 for the display percentage.
        var plotScale = ReadPositiveDouble(dictionary, StringTable.cp(), 1000.0);
        var displayPercentage = ReadPositiveDouble(dictionary, StringTable.Fgs(), 70.0);
        var viewModel = new SectionGuideInputDialogViewModel(plotScale, displayPercentage);
        var maybe = await ShowSectionGuideInputDialogAsync(viewModel);
        if (!maybe.HasValue)
        {
            CommandLineService.Record(StringTable.eiH());
            commandCompleted?.Invoke();
            return;
        }

        // The values are collected again after the dialog, and only four keys are overwritten, so
        // the other entries under pl() are written back unchanged.
        var dictionary2 = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.pl());
        dictionary2[StringTable.cp()] = maybe.Value.PlotScale.ToString(CultureInfo.InvariantCulture);
        dictionary2[StringTable.Fgs()] = maybe.Value.DisplayPercentage.ToString(CultureInfo.InvariantCulture);
        dictionary2[StringTable.boR()] = StringTable.aya();
        dictionary2[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.pl(), dictionary2, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.FgT() + maybe.Value.PlotScale.ToString(CultureInfo.InvariantCulture));
        // Fgt() is a format string that receives the display percentage, for example 70 with the
        // default.
        CommandLineService.Record(string.Format(CultureInfo.InvariantCulture, StringTable.Fgt(), maybe.Value.DisplayPercentage));
        cadInputController.StartCommand(new CreateSectionSquareCommand(Engine, CommandLineService, maybe.Value.PlotScale, maybe.Value.DisplayPercentage), CadToolKind.Email, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
