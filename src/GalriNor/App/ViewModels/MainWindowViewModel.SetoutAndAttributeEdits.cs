/*
 * Runs several main-window actions that show a dialog and then either start a drawing command or
 * write the dialog's values into the active document's sidecar data. Most actions record progress
 * to the command line and invoke commandCompleted on each exit path, including cancel, so
 * listeners learn the action ended. Dialogs are reached through async delegate properties, and the
 * internal overloads take that delegate as a parameter so a caller can supply its own. The two
 * attribute edits store their values and then call MarkDirty, RefreshActiveDocument and
 * RefreshViewState in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alignment;
using App.LotAdjustment;
using CadImport;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using PolylineEntity = GalriNor.App.CAD.Entities.ScPolyline;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Both creation methods end in a CreateSetoutPointsCommand built from the dialog's starting
    /// point number and marker size. For any method other than PickPoints, an object-selection
    /// command runs first and its callback starts the setout command, so commandCompleted fires
    /// once when selection starts and again when the callback runs.
    /// </summary>
    private async Task CreateSetoutPointsAsync()
    {
        // Guards the ActiveDocument read below, which needs at least one open document.
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(StringTable.FgU());
            this.commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument document = this.documentService.ActiveDocument;
        Dictionary<string, string> dictionary = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axY());
        // The table size pre-fills the dialog's actual marker sizes (circle diameter, text at half);
        // the starting point number comes from the saved values or the dialog's default.
        double tableSize = new SetoutPointCreator().ReadTableSize(document.NodSidecarData);
        // The drawing's insertion scale is turned into a unit label that the dialog receives
        // alongside the table size.
        string text = MainWindowViewModel.GetInsertionScaleUnit(this.Engine.DrawingUnits.InsertionScale);
        CreateSetoutPointsDialogViewModel dialogViewModel = new CreateSetoutPointsDialogViewModel(this.Engine, dictionary, tableSize, text);
        CreateSetoutPointsDialogResult? result = await this.ShowCreateSetoutPointsDialogAsync.Invoke(dialogViewModel);
        // A null result, such as a dialog closed without a choice, is handled the same as an
        // explicit Cancel.
        if (result == null || result.Action == CreateSetoutPointsDialogAction.Cancel)
        {
            this.CommandLineService.Record(StringTable.eLG());
            this.commandCompleted?.Invoke();
            return;
        }

        if (result.CreationMethod == CreateSetoutPointsCreationMethod.PickPoints)
        {
            this.CommandManager.StartCommand(new CreateSetoutPointsCommand(this.Engine, this.CommandLineService, document.NodSidecarData, null, result.StartingPointNumber, result.MarkerSize), CadToolKind.Readonly, false);
            this.commandCompleted?.Invoke();
            return;
        }

        this.CommandLineService.Record(StringTable.eLD());
        // The callback captures document and result, so it uses the dialog values chosen before
        // selection began.
        this.CommandManager.StartCommand(new ApmObjectSelectionCommand(this.Engine, this.CommandLineService, ApmObjectSelectionKind.SecondAlt, delegate(IReadOnlyList<ScEntity> entities)
        {
            this.CommandManager.StartCommand(new CreateSetoutPointsCommand(this.Engine, this.CommandLineService, document.NodSidecarData, null, result.StartingPointNumber, result.MarkerSize), CadToolKind.Readonly, false);
            this.commandCompleted?.Invoke();
        }), CadToolKind.Text, false);
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// Records its start message before checking for open documents, then hands the dialog's
    /// options to a command started through cadInputController rather than CommandManager.
    /// </summary>
    private async Task CreateSurveyPointAsync()
    {
        this.CommandLineService.Record(StringTable.eLj());
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(StringTable.Fgu());
            this.commandCompleted?.Invoke();
            return;
        }

        CreateSurveyPointDialogViewModel dialogViewModel = new CreateSurveyPointDialogViewModel(this.Engine);
        CreateSurveyPointDialogResult? createSurveyPointDialogResult = await this.ShowCreateSurveyPointDialogAsync.Invoke(dialogViewModel);
        if (createSurveyPointDialogResult == null)
        {
            this.CommandLineService.Record(StringTable.eLL());
            this.commandCompleted?.Invoke();
            return;
        }

        this.cadInputController.StartCommand(new CreateSurveyPointCommand(this.CommandLineService, createSurveyPointDialogResult.Options), CadToolKind.Pan, false);
        this.RefreshViewState();
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// The loop only repeats after the Preferences action, so the dialog reopens with sidecar
    /// values and layer counts read again after the preferences change; every other outcome breaks
    /// out.
    /// </summary>
    private async Task CreateTdTableComplexAsync()
    {
        this.CommandLineService.Record(StringTable.FgV());
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(StringTable.Fgv());
            this.commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument document = this.documentService.ActiveDocument;
        while (true)
        {
            // Merges two sidecar value sets; on a duplicate key the second set wins, e.g. a key
            // holding "A" in the first and "B" in the second ends as "B".
            Dictionary<string, string> dictionary = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.pl());
            foreach (KeyValuePair<string, string> item in SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.GetString16869()))
            {
                dictionary[item.Key] = item.Value;
            }

            // Starts all six fixed layer names at zero so the dialog always receives every key,
            // even for layers with no polylines; the comparer makes "Abc" and "ABC" count toward
            // one entry.
            Dictionary<string, int> dictionary2 = new string[6]
                {
                    StringTable.jq(),
                    StringTable.jG(),
                    StringTable.jH(),
                    StringTable.jF(),
                    StringTable.jI(),
                    StringTable.jJ()
                }.ToDictionary(layerName => layerName, layerName => 0, StringComparer.OrdinalIgnoreCase);
            // Only ScPolyline entities are counted; other entity kinds on these layers are not.
            foreach (PolylineEntity item2 in this.Engine.Entities.OfType<PolylineEntity>())
            {
                if (dictionary2.ContainsKey(item2.LayerName))
                {
                    dictionary2[item2.LayerName]++;
                }
            }

            CreateTdTableComplexDialogViewModel dialogViewModel = new CreateTdTableComplexDialogViewModel(dictionary, dictionary2);
            CreateTdTableComplexDialogResult? createTdTableComplexDialogResult = await this.ShowCreateTdTableComplexDialogAsync.Invoke(dialogViewModel);
            if (createTdTableComplexDialogResult == null || createTdTableComplexDialogResult.Action == CreateTdTableComplexDialogAction.Cancel)
            {
                this.CommandLineService.Record(StringTable.FgW());
                this.commandCompleted?.Invoke();
                break;
            }

            if (createTdTableComplexDialogResult.Action == CreateTdTableComplexDialogAction.Preferences)
            {
                await this.ShowPreferencesAsync(PreferencesPage.PlottingScale);
                continue;
            }

            // The table is written for every action that is neither Cancel nor Preferences; the
            // switch below only chooses the message to record.
            this.WriteTdTableComplex(document, createTdTableComplexDialogResult);
            CommandHistory history = this.CommandLineService;
            string text2;
            switch (createTdTableComplexDialogResult.Action)
            {
                case CreateTdTableComplexDialogAction.Generate:
                    text2 = StringTable.Fgw();
                    break;
                case CreateTdTableComplexDialogAction.InsertTable:
                    text2 = StringTable.FgX();
                    break;
                case CreateTdTableComplexDialogAction.Apply:
                    text2 = StringTable.Fgx();
                    break;
                case CreateTdTableComplexDialogAction.Export:
                    text2 = StringTable.FgY();
                    break;
                default:
                    // Any action value without its own case gets a general message.
                    text2 = StringTable.Fgy();
                    break;
            }

            history.Record(text2);
            this.RefreshViewState();
            this.commandCompleted?.Invoke();
            break;
        }
    }

    /// <summary>
    /// A null or blank choice counts as cancel. Unlike the dialog actions above, this one does not
    /// invoke commandCompleted, but it requests a redraw after a change.
    /// </summary>
    private async Task SelectCurrentLayerAsync()
    {
        string text = await this.ShowOptionSelectorDialogAsync.Invoke(StringTable.Eex(), this.Layers, this.SelectedLayerName);
        if (string.IsNullOrWhiteSpace(text))
        {
            this.CommandLineService.Record(StringTable.FgZ());
            return;
        }

        this.SelectedLayerName = text;
        // The message reads the engine's current layer after SelectedLayerName is set, so it
        // reports the layer the engine now holds.
        this.CommandLineService.Record(StringTable.ELD() + this.Engine.CurrentLayerName);
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
    }

    private async Task EditPlotStyleAsync()
    {
        // Falls back to a default table name when none is set, so the editor always opens with a
        // name.
        string text = (string.IsNullOrWhiteSpace(this.plotStyleTableName) ? StringTable.bHn() : this.plotStyleTableName);
        string text2 = await this.ShowPlotStyleEditorDialogAsync.Invoke(text);
        // A blank result leaves the plot style table unchanged and records nothing.
        if (!string.IsNullOrWhiteSpace(text2))
        {
            this.SetPlotStyleTable(text2);
            this.CommandLineService.Record(StringTable.Fgz() + text2);
        }
    }

    private async Task EditCustomAttributesAsync()
    {
        await this.EditCustomAttributesAsync(this.ShowSeltaNoCustomAttributesDialogAsync);
    }

    /// <summary>
    /// confirmChange receives the dialog view model and returns whether to save; the rows are then
    /// read back from that same view model, so edits must be made on it in place. Only non-empty
    /// rows are written, replacing the stored set.
    /// </summary>
    internal async Task EditCustomAttributesAsync(Func<SeltaNoCustomAttributesDialogViewModel, Task<bool>> confirmChange)
    {
        CadOpenDocument document = this.documentService.ActiveDocument;
        SeltaNoCustomAttributesDialogViewModel dialogViewModel = new SeltaNoCustomAttributesDialogViewModel(SidecarStore.LoadCustomAttributeRows(document.NodSidecarData));
        if (!(await confirmChange(dialogViewModel)))
        {
            this.CommandLineService.Record(StringTable.FHA());
            this.commandCompleted?.Invoke();
            return;
        }

        SidecarStore.SaveCustomAttributeRows(document.NodSidecarData, dialogViewModel.GetNonEmptyRows());
        this.Engine.MarkDirty();
        this.documentService.RefreshActiveDocument();
        this.CommandLineService.Record(StringTable.FHa());
        this.RefreshViewState();
        this.commandCompleted?.Invoke();
    }

    private async Task EditDarSignatoryAsync()
    {
        await this.EditDarSignatoryAsync(this.ShowDarSignatoryDialogAsync);
    }

    /// <summary>
    /// queue receives the prefilled record and returns the edited one, or null to cancel.
    /// </summary>
    internal async Task EditDarSignatoryAsync(Func<DarSignatoryRecord, Task<DarSignatoryRecord?>> queue)
    {
        CadOpenDocument document = this.documentService.ActiveDocument;
        // Builds the starting record from the document's stored values, then merges in the record
        // kept by picker, so the dialog opens prefilled from both sources.
        DarSignatoryRecord initial = DarSignatoryRecord.FromDictionary(SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.FHB())).Merge(this.picker.LoadRecord());
        DarSignatoryRecord? darSignatoryRecord = await queue(initial);
        if (darSignatoryRecord == null)
        {
            this.CommandLineService.Record(StringTable.FHb());
            this.commandCompleted?.Invoke();
            return;
        }

        Dictionary<string, string> dictionary = darSignatoryRecord.ToDictionary();
        // Two extra entries are added beside the record's own fields: a fixed value and the
        // current UTC time, formatted by DateTimeOffset.ToString under the current culture.
        dictionary[StringTable.boR()] = StringTable.FHC();
        dictionary[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
        // Written back under the same sidecar key it was read from, so the next edit starts from
        // these values.
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.FHB(), dictionary, true);
        // The record is also saved to picker, so the merge above includes it the next time this
        // dialog opens.
        this.picker.SaveRecord(darSignatoryRecord);
        this.Engine.MarkDirty();
        this.documentService.RefreshActiveDocument();
        this.CommandLineService.Record(StringTable.FHc());
        this.RefreshViewState();
        this.commandCompleted?.Invoke();
    }
}
