/*
 * Runs several editor commands from the main window view model, and most of them follow the same
 * path. Each one records a prompt, shows its dialog through an injected delegate, and on a null
 * result records a message and raises commandCompleted. Otherwise it writes a case-insensitive
 * key/value record into the active document's NodSidecarData through SidecarStore. It then calls
 * Engine.MarkDirty, RefreshActiveDocument and RefreshViewState in that order, so the view reads
 * the updated data. Some commands then hand an interactive command to cadInputController, and the
 * title-description command keeps its dialog open across repeated actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task RunTinSectionAsync()
    {
        CommandLineService.Record(StringTable.Fks());
        CadOpenDocument cadOpenDocument = documentService.ActiveDocument;
        // FilePath wins when it is not null, and BridgeSourceFilePath is used only in its place.
        // The same string goes to the dialog and to whichever command the switch below starts.
        string selectedMainPointLayer = cadOpenDocument.FilePath ?? cadOpenDocument.BridgeSourceFilePath;
        TinSectionDialogViewModel request = new TinSectionDialogViewModel(Engine, selectedMainPointLayer);
        TinSectionDialogResult result = await ShowTinSectionDialogAsync.Invoke(request);
        if (result == null)
        {
            CommandLineService.Record(StringTable.FkT());
            commandCompleted?.Invoke();
            return;
        }

        // The record is written before the switch, so every non-null dialog result is stored, even
        // one that falls to the default case. The numbers use the invariant culture, so a sample
        // interval of 0.5 is always stored as "0.5" and never as "0,5". Only Generate gets its own
        // action string; every other action stores the second one.
        SidecarStore.StoreValueSet(
            cadOpenDocument.NodSidecarData,
            StringTable.Fkt(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] = StringTable.aWR(),
                [StringTable.bWe()] = StringTable.FkU(),
                [StringTable.ESq()] = result.ActivePanel,
                [StringTable.ETe()] = result.BaseSurfaceName ?? string.Empty,
                [StringTable.bAa()] = result.SingleSampleInterval.ToString(CultureInfo.InvariantCulture),
                [StringTable.bAf()] = result.StationInterval.ToString(CultureInfo.InvariantCulture),
                [StringTable.bAg()] = result.SectionLength.ToString(CultureInfo.InvariantCulture),
                [StringTable.bAi()] = result.MultiSampleInterval.ToString(CultureInfo.InvariantCulture),
                [StringTable.bAI()] = result.VerticalExaggeration.ToString(CultureInfo.InvariantCulture),
                [StringTable.bAu()] = result.ProfileVerticalExaggeration.ToString(CultureInfo.InvariantCulture),
                [StringTable.ETh()] = result.Action == TinSectionDialogAction.Generate ? StringTable.FkV() : StringTable.Fku(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
            },
            true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        // Every case passes the same dialog result, path and sidecar data, with CadToolKind.Unpin
        // and false. Only the command type differs between cases.
        switch (result.Action)
        {
            case TinSectionDialogAction.PickSectionLine:
                cadInputController.StartCommand(new TinSectionPickLineCommand(Engine, CommandLineService, result, selectedMainPointLayer, cadOpenDocument.NodSidecarData), CadToolKind.Unpin, false);
                break;
            case TinSectionDialogAction.SelectObject:
                cadInputController.StartCommand(new TinSectionSelectObjectCommand(Engine, CommandLineService, result, selectedMainPointLayer, cadOpenDocument.NodSidecarData), CadToolKind.Unpin, false);
                break;
            case TinSectionDialogAction.PickAlignment:
                cadInputController.StartCommand(new TinSectionPickAlignmentCommand(Engine, CommandLineService, result, selectedMainPointLayer, cadOpenDocument.NodSidecarData), CadToolKind.Unpin, false);
                break;
            case TinSectionDialogAction.GenerateSections:
                cadInputController.StartCommand(new TinSectionMultipleAlignmentCommand(Engine, CommandLineService, result, selectedMainPointLayer, cadOpenDocument.NodSidecarData), CadToolKind.Unpin, false);
                break;
            case TinSectionDialogAction.CreateCadDrawings:
                cadInputController.StartCommand(new TinSectionCreateCadDrawingsCommand(Engine, CommandLineService, result, selectedMainPointLayer, cadOpenDocument.NodSidecarData), CadToolKind.Unpin, false);
                break;
            case TinSectionDialogAction.PickProfileAlignment:
                cadInputController.StartCommand(new TinSectionProfileAlignmentCommand(Engine, CommandLineService, result, selectedMainPointLayer, cadOpenDocument.NodSidecarData), CadToolKind.Unpin, false);
                break;
            case TinSectionDialogAction.UseSection:
                cadInputController.StartCommand(new TinSectionSelectSavedCommand(Engine, CommandLineService, result, selectedMainPointLayer, cadOpenDocument.NodSidecarData), CadToolKind.Unpin, false);
                break;
            // TinSectionDialogAction.Generate has no case of its own, so a Generate result ends up
            // here. It is still stored as a generate record by the block above, but no command
            // starts.
            default:
                CommandLineService.Record(StringTable.Fkv());
                break;
        }
        // This runs as soon as StartCommand returns, because the started command is not awaited
        // here.
        commandCompleted?.Invoke();
    }

    private async Task RunTitleTechDescAsync()
    {
        // This returns without raising commandCompleted, unlike the other empty-document checks in
        // this class.
        if (documentService.OpenDocuments.Count == 0)
        {
            await ShowMessageAsync.Invoke(StringTable.bAW(), StringTable.FkW());
            return;
        }

        CadOpenDocument activeDocument = documentService.ActiveDocument;
        // The service is created once outside the loop, so every reopening of the dialog shares
        // it, and it shares the document captured just above.
        TitleTechDescService workflow = new TitleTechDescService();
        string selectedLot = null;
        // The dialog reopens until it is closed or cancelled, or until Generate or Save runs without
        // throwing. The refresh, Print, Preview and failed actions all come back here.
        while (true)
        {
            // A new view model is built on each pass, so only the lot number carries over from the
            // previous pass, through selectedLot.
            TitleTechDescDialogViewModel request = new TitleTechDescDialogViewModel(activeDocument, workflow);
            if (!string.IsNullOrWhiteSpace(selectedLot))
                request.SelectedLotNumber = selectedLot;
            TitleTechDescDialogResult result = await ShowTitleTechDescDialogAsync.Invoke(request);
            if (result == null || result.Action == TitleTechDescDialogAction.Close)
            {
                CommandLineService.Record(StringTable.Fkw());
                return;
            }

            // The lot is captured before the action runs, so it is kept even when the action
            // throws.
            selectedLot = result.Request.SelectedLotNumber;
            try
            {
                string summary;
                switch (result.Action)
                {
                    case TitleTechDescDialogAction.Generate:
                    case TitleTechDescDialogAction.Save:
                        // Generate and Save take the same save path. They differ only in nothing,
                        // since the check below treats both as finishing the command.
                        summary = workflow.SaveTitleTechDescRequest(activeDocument, result.Request);
                        break;
                    case TitleTechDescDialogAction.Preview:
                    case TitleTechDescDialogAction.Print:
                    case TitleTechDescDialogAction.RefreshBoundary:
                        summary = workflow.BuildSummary(activeDocument);
                        break;
                    case TitleTechDescDialogAction.RefreshOct:
                        // RefreshOct clears the stored title data and shows whatever summary that
                        // call returns.
                        summary = workflow.ClearTitleData(activeDocument);
                        break;
                    default:
                        summary = string.Empty;
                        break;
                }
                // An empty summary shows no message box, which is always the case for an unlisted
                // action.
                if (!string.IsNullOrWhiteSpace(summary))
                {
                    CommandLineService.Record(summary);
                    await ShowMessageAsync.Invoke(StringTable.bAW(), summary);
                }
                // Only these two actions leave the loop. A Preview, Print or refresh action
                // reopens the dialog instead, and so does an action that throws before reaching
                // this line.
                if (result.Action is TitleTechDescDialogAction.Generate or TitleTechDescDialogAction.Save)
                {
                    RefreshViewState();
                    commandCompleted?.Invoke();
                    return;
                }
            }
            catch (Exception ex)
            {
                // The error is both recorded and shown, and then the loop reopens the dialog so
                // the user can retry with the same lot.
                CommandLineService.Record(StringTable.FkX() + ex.Message);
                await ShowMessageAsync.Invoke(StringTable.eQ(), StringTable.Fkx() + ex.Message);
            }
            // After Preview or RefreshOct the next dialog starts with no preselected lot.
            if (result.Action is TitleTechDescDialogAction.Preview or TitleTechDescDialogAction.RefreshOct)
                selectedLot = null;
        }
    }

    private async Task RunTrackElevationAsync()
    {
        CommandLineService.Record(StringTable.FkY());
        CommandLineService.Record(StringTable.Fky());
        CommandLineService.Record(StringTable.FkZ());
        TrackElevationDialogViewModel request = new TrackElevationDialogViewModel(Engine);
        // The dialog's return value is ignored, so the record below is stored however the dialog
        // closes.
        await ShowTrackElevationDialogAsync.Invoke(request);
        // The surface count is read from the view model after the dialog closes, so it reflects
        // any surfaces added or removed while it was open.
        SidecarStore.StoreValueSet(
            documentService.ActiveDocument.NodSidecarData,
            StringTable.Fkz(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] = StringTable.aWN(),
                [StringTable.bWe()] = StringTable.FLA(),
                [StringTable.FLa()] = request.TinSurfaces.Count.ToString(CultureInfo.InvariantCulture),
                [StringTable.ETh()] = StringTable.FLB(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
            },
            true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task RunTransmittalAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            // With no document open, this only records a message and signals completion, without
            // showing a dialog.
            CommandLineService.Record(StringTable.FLb());
            commandCompleted?.Invoke();
            return;
        }

        try
        {
            // The definition is loaded before anything is read from the document. If it throws, no
            // command starts and the catch block records the message.
            TransmittalInfo lotResult = await transmittalBuilder.LoadDefinitionAsync();
            CadOpenDocument activeDocument = documentService.ActiveDocument;
            // Unlike the other commands here, this one takes the engine and command line from the
            // active document itself rather than from the view model's Engine and
            // CommandLineService.
            cadInputController.StartCommand(new TransmittalCommand(activeDocument.Engine, activeDocument.CommandLine, activeDocument.NodSidecarData, transmittalBuilder, lotResult), CadToolKind.Deprecated, false);
            RefreshViewState();
            commandCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            CommandLineService.Record(StringTable.FLC() + ex.Message);
            RefreshViewState();
            commandCompleted?.Invoke();
        }
    }

    private async Task RunWorkflowAsync(OneProcessWorkflowTraverseState traverseState)
    {
        CommandLineService.Record(StringTable.eUZ());
        // The document is captured before the dialog opens, so the save targets the document that
        // was active when the command began.
        CadOpenDocument document = documentService.ActiveDocument;
        // The dialog starts from an empty value set. When a traverse state is supplied, it is
        // filled from that state instead.
        TraverseEditorDialogViewModel dialog = CreateTraverseDialogModel(new Dictionary<string, string>());
        if (traverseState != null)
            FillDialogFromWorkflow(dialog, traverseState);
        TraverseEditorDialogResult result = await ShowTraverseEditorDialogAsync.Invoke(dialog);
        // The result is passed on even when it is null, so SaveTraverseDialogAsync is left to
        // handle a cancelled dialog.
        await SaveTraverseDialogAsync(document, dialog, result);
    }

    private async Task RunUpdateCornerNoLabelsAsync()
    {
        CommandLineService.Record(StringTable.eOf());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FLc());
            commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument activeDocument = documentService.ActiveDocument;
        // The dialog is seeded with the values already stored under the same key that is later
        // used as the command name.
        UpdateCornerNoLabelsDialogViewModel request = new UpdateCornerNoLabelsDialogViewModel(SidecarStore.CollectStringValues(activeDocument.NodSidecarData, StringTable.GetString16737()));
        UpdateCornerNoLabelsDialogResult result = await ShowUpdateCornerNoLabelsDialogAsync.Invoke(request);
        if (result == null)
        {
            CommandLineService.Record(StringTable.FLD());
            commandCompleted?.Invoke();
            return;
        }

        // The options are written before the default check and before the command runs, so the
        // named command reads them.
        WriteCornerNoLabels(activeDocument, result.Options);

        // The selection counts as default only when every listed option matches. That means all
        // six lot kinds are on, no prefix, suffix or custom height is used, and the layer and
        // style names match case-insensitively. A single difference, such as UsePrefix being true,
        // makes the extra message below get recorded.
        bool isDefaultSelection = result.Options.Mode == Models.UpdateCornerNoLabelsMode.AllLabels
            && result.Options.SelectionMode == Models.CornerLabelSelectionMode.ExistingEditableLabels
            && result.Options.MotherLot
            && result.Options.ResultantLot
            && result.Options.ConsolidationBoundary
            && result.Options.BlockLot
            && result.Options.RoadLot
            && result.Options.Alley
            && !result.Options.UsePrefix
            && !result.Options.UseSuffix
            && !result.Options.UseCustomTextHeight
            && result.Options.LabelLayer.Equals(StringTable.aIR(), StringComparison.OrdinalIgnoreCase)
            && result.Options.TextStyle.Equals(StringTable.bTL(), StringComparison.OrdinalIgnoreCase);
        if (!isDefaultSelection)
        {
            CommandLineService.Record(StringTable.FLd());
        }
        // The document is refreshed and a redraw is requested only when the named command is found
        // and run. Otherwise a message is recorded instead.
        if (cadInputController.TryRunCommandName(StringTable.GetString16737()))
        {
            documentService.RefreshActiveDocument();
            redrawRequested?.Invoke();
        }
        else
        {
            CommandLineService.Record(StringTable.FLE());
        }
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task RunUserDefinedPlotScaleAsync()
    {
        CadOpenDocument activeDocument = documentService.ActiveDocument;
        UserDefinedPlotScaleDialogViewModel request = new UserDefinedPlotScaleDialogViewModel(SidecarStore.GetPrimaryLabel(activeDocument.NodSidecarData));
        UserDefinedPlotScaleDialogResult result = await ShowUserDefinedPlotScaleDialogAsync.Invoke(request);
        if (result == null)
        {
            CommandLineService.Record(StringTable.eiH());
            commandCompleted?.Invoke();
            return;
        }

        // The existing values are read first and only three entries are overwritten, so any other
        // keys already stored under this record survive the write.
        Dictionary<string, string> dictionary = SidecarStore.CollectStringValues(activeDocument.NodSidecarData, StringTable.pl());
        dictionary[StringTable.cp()] = result.PlottingScaleText;
        dictionary[StringTable.boR()] = StringTable.aXl();
        dictionary[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(activeDocument.NodSidecarData, StringTable.pl(), dictionary, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        // The entered scale text is appended to the message exactly as the dialog returned it.
        CommandLineService.Record(StringTable.ema() + result.PlottingScaleText);
        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
