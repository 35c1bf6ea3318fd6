/*
 * Runs dialog-driven drawing commands for the main window. Each method shows a dialog, treats a
 * null or Cancel result as cancellation, and records progress through CommandLineService. Some
 * then start a CAD command through cadInputController. The migration and traverse flows instead
 * save the dialog choices to the active document's sidecar data and hand off to their apply or
 * back-sight-pick helpers. Settings for several dialogs and commands are read from named sidecar
 * sections of the active document beforehand.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Collections;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task PickCadColorOptionAsync()
    {
        var selectedColor = await ShowOptionSelectorDialogAsync(
            "Entity Color",
            ColorNames,
            SelectedColorName);

        // A blank or whitespace selection, including a dismissed dialog, leaves the current colour
        // in place.
        if (string.IsNullOrWhiteSpace(selectedColor))
        {
            CommandLineService.Record("Color unchanged.");
            return;
        }

        SelectedColorName = selectedColor;
        // The message reports the engine's current colour name after the assignment, not the raw
        // selected string.
        CommandLineService.Record($"Color: {Engine.CurrentColorName}");
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private async Task ShowCommandHelpAsync(string? commandText)
    {
        // Blank input becomes null so the help dialog opens with no specific command; otherwise
        // the text is trimmed, so "  LINE " is passed as "LINE".
        var normalizedCommand = string.IsNullOrWhiteSpace(commandText)
            ? null
            : commandText.Trim();

        await ShowCommandHelpDialogAsync(commandHelpIndex, normalizedCommand);
        commandCompleted?.Invoke();
    }

    private async Task ShowCommandHistoryAsync()
    {
        CommandLineService.Record("History.");
        await ShowTextViewerDialogAsync("Command History", CommandLineService.HistoryText, null);
    }

    private async Task CreateConformanceReportAsync()
    {
        CommandLineService.Record("Conf.");

        // The report needs at least one open drawing; with none, the command ends here before any
        // dialog is shown.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("No open drawings are available.");
            commandCompleted?.Invoke();
            return;
        }

        // Report generation runs through the GenerateRequested callback while the dialog is open,
        // so the loop below only handles layer picks that close the dialog.
        var dialog = new ConformanceReportDialogViewModel
        {
            GenerateRequested = runRequest => RunConformanceReportAsync(runRequest)
        };

        dialog.PopulateLayerNames(GetLayerNames());

        // The same dialog instance is shown again after each pick, so its layer list, chosen
        // layers and status carry over; only a null result (cancel) leaves the loop.
        while (true)
        {
            var dialogResult = await ShowConformanceReportDialogAsync(dialog);
            if (dialogResult is null)
            {
                CommandLineService.Record("Cancelled.");
                commandCompleted?.Invoke();
                return;
            }

            var pickedLayer = await PickConformanceReportLayerAsync(dialogResult.PickTarget);
            // An empty pick returns to the dialog with a ready status and changes no layer.
            if (string.IsNullOrWhiteSpace(pickedLayer))
            {
                dialog.SetStatusMessage("Conf. ready.");
                continue;
            }

            // The case-insensitive match stops duplicates, so picking "STAKE" when "stake" is
            // listed adds nothing.
            if (!dialog.LayerNames.Any(name => string.Equals(name, pickedLayer, StringComparison.OrdinalIgnoreCase)))
            {
                dialog.LayerNames.Add(pickedLayer);
            }

            // Any pick target other than Setout is treated as the stake layer.
            if (dialogResult.PickTarget == ConformanceReportLayerPickTarget.Setout)
            {
                dialog.SetoutLayer = pickedLayer;
                dialog.SetStatusMessage($"Conf. set to point layer {pickedLayer}.");
            }
            else
            {
                dialog.StakeLayer = pickedLayer;
                dialog.SetStatusMessage($"Conf. set to point layer {pickedLayer}.");
            }
        }
    }

    private async Task CreateConformityNamesAsync()
    {
        CommandLineService.Record("Conformity.");

        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("No open drawings are available.");
            commandCompleted?.Invoke();
            return;
        }

        var dialog = new ConformityDialogViewModel();
        var dialogResult = await ShowConformityDialogAsync(dialog);
        if (dialogResult is null)
        {
            CommandLineService.Record("Cancelled.");
            commandCompleted?.Invoke();
            return;
        }

        // Point radius and gap come from the active document's "Conformity" sidecar section, with
        // 1000 and 2 passed as the fallbacks.
        var sidecarProperties = SidecarStore.CollectStringValues(documentService.ActiveDocument.NodSidecarData, "Conformity");
        var pointRadius = ReadDoubleSetting2(sidecarProperties, ConformityNamesCommand.PointRadiusDocumentPropertyKey, 1000d);
        var pointGap = ReadDoubleSetting2(sidecarProperties, ConformityNamesCommand.PointGapDocumentPropertyKey, 2d);

        cadInputController.StartCommand(new ConformityNamesCommand(Engine, CommandLineService, dialogResult.Name, dialogResult.Relationship, pointRadius, pointGap), CadToolKind.Extra, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task CreateConvertLayerAsync()
    {
        CommandLineService.Record("ConvertLayer.");

        var dialog = new ConvertLayerDialogViewModel(Engine);
        var dialogResult = await ShowConvertLayerDialogAsync(dialog);
        // Only a Create action with a non-blank destination layer starts the command; a null
        // result, any other action or a blank layer takes the cancel branch.
        if (dialogResult?.Action == ConvertLayerDialogAction.Create &&
            !string.IsNullOrWhiteSpace(dialogResult.DestinationLayer))
        {
            cadInputController.StartCommand(new ConvertLayerCommand(
                    Engine,
                    CommandLineService,
                    dialogResult.DestinationLayer,
                    true),
                CadToolKind.Encode,
                false);
        }
        else
        {
            CommandLineService.Record("Cancelled.");
            CommandLineService.Clear();
        }

        // Both branches refresh, redraw and signal completion.
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private async Task MigrateExistingDrawingAsync()
    {
        var document = documentService.ActiveDocument;
        var sidecarProperties = SidecarStore.CollectStringValues(document.NodSidecarData, "MigrateToSeltaNo");
        var dialog = CreateMigrationDialogViewModel(sidecarProperties);
        var dialogResult = await ShowMigrateToSeltaNoDialogAsync(dialog);

        if (dialogResult is null || dialogResult.Action == MigrateToSeltaNoDialogAction.Cancel)
        {
            CommandLineService.Record("Cancelled.");
            commandCompleted?.Invoke();
            return;
        }

        // The dialog choices are saved to the sidecar, tagged "Dialog", before branching, so they
        // are stored even when the user only applies presets.
        WriteMigrationSidecar(document, dialogResult, "Dialog");

        // Applying presets starts a back-sight pick instead of migrating now, and completion is
        // signalled as soon as the pick begins.
        if (dialogResult.Action == MigrateToSeltaNoDialogAction.ApplyPresets)
        {
            BeginMigrationBackSightPick(dialogResult);
            commandCompleted?.Invoke();
            return;
        }

        // The OldData source tab applies the migration directly; any other tab goes through
        // ProcessMigrationAsync.
        if (dialogResult.SourceTab == MigrateToSeltaNoSourceTab.OldData)
        {
            await ApplyMigrationAsync(document, dialogResult);
        }
        else
        {
            await ProcessMigrationAsync(document, dialogResult);
        }
    }

    private async Task ConvertOldDataTraverseAsync()
    {
        var document = documentService.ActiveDocument;
        var sidecarProperties = SidecarStore.CollectStringValues(document.NodSidecarData, "ConvertTraverse");
        // The back-sight flag is preset from the document's "ConvertTraverse" sidecar values.
        var dialog = new ConvertTraverseDialogViewModel
        {
            HasBackSightPoint = ReadBoolSetting(sidecarProperties, ConvertTraverseDocumentPropertyKeys.BackSightPoint)
        };
        var dialogResult = await ShowConvertTraverseDialogAsync(dialog);

        if (dialogResult is null || dialogResult.Action == ConvertTraverseDialogAction.Cancel)
        {
            CommandLineService.Record("Cancelled.");
            commandCompleted?.Invoke();
            return;
        }

        // As with migration, the choices are saved before the presets branch, so a back-sight pick
        // still leaves them on the document.
        WriteTraverseConversionSidecar(document, dialogResult, "Dialog");

        if (dialogResult.Action == ConvertTraverseDialogAction.ApplyPresets)
        {
            BeginTraverseBackSightPick(dialogResult);
            commandCompleted?.Invoke();
            return;
        }

        await ApplyTraverseConversionAsync(document, dialogResult);
    }

    private async Task CreateCornerTreatmentAsync()
    {
        // Corner treatment needs at least one open drawing before its dialog is shown.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record("No open drawings are available.");
            commandCompleted?.Invoke();
            return;
        }

        var dialog = new CornerTreatmentDialogViewModel();
        var dialogResult = await ShowCornerTreatmentDialogAsync(dialog);
        if (dialogResult is null)
        {
            CommandLineService.Record("Cancelled.");
            commandCompleted?.Invoke();
            return;
        }

        // The options chosen in the dialog go to the command unchanged, and the command starts
        // under CadToolKind.Left.
        cadInputController.StartCommand(new CornerTreatmentCommand(Engine, CommandLineService, dialogResult.Options), CadToolKind.Left, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
