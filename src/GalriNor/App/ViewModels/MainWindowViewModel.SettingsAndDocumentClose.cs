/*
 * Runs several main-window commands: editing tie-point and plot-scale values in a document's
 * sidecar data, saving a canvas screenshot, picking a cloud sync root, closing documents with a
 * save prompt, applying location-provider settings, and running the parcel-to-monument alignment
 * dialog. Most commands show a dialog or picker, record the outcome through CommandLineService,
 * and return early when the user backs out. Both sidecar edits follow one sequence: collect the
 * stored string values for a key, overwrite entries, copy them back, store the set, then mark the
 * engine dirty and refresh the active document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CloudSync2;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task EditTiePointDatabaseAsync(CadOpenDocument document)
    {
        // The dialog opens on the selection already stored under the StringTable.axp() value set.
        SurveyTiePointSelection current = SurveyTiePointSelection.FromValues(SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axp()));
        SurveyTiePointSelection selected = null;
        // The callback only captures the choice in a local; the dialog itself writes nothing to
        // the document.
        TiePointDatabaseDialogViewModel dialog = new TiePointDatabaseDialogViewModel(tiePointStore, current, selection =>
        {
            selected = selection;
            return Task.CompletedTask;
        }, ShowConfirmationAsync, ShowMessageAsync);
        // A confirmed dialog whose callback never ran leaves selected null, so it is handled like
        // a cancel.
        if (!(await ShowTiePointDatabaseDialogAsync(dialog)) || selected == null)
        {
            CommandLineService.Record(StringTable.Fbn());
            return;
        }
        // A fresh dictionary is collected so that keys not produced by ToValues are kept as
        // stored.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axp());
        foreach (KeyValuePair<string, string> pair in selected.ToValues())
        {
            values[pair.Key] = pair.Value;
        }
        // These four fields are assigned after ToValues, so they win if ToValues emits the same
        // keys.
        values[StringTable.Brs()] = selected.Bearing;
        values[StringTable.BrT()] = selected.Northing;
        values[StringTable.Brt()] = selected.Easting;
        values[StringTable.BrU()] = selected.Description;
        values[StringTable.boR()] = StringTable.axp();
        values[StringTable.EGS()] = StringTable.Bmw();
        // DateTimeOffset.ToString() formats with the current culture, so the stored text depends
        // on machine settings.
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.CopyAllValuesInto(document.NodSidecarData, values);
        // The same merged dictionary is stored under two keys, axp() and Cdf().
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.axp(), values, true);
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.Cdf(), values, true);
        // Marks the edit as unsaved before the view is refreshed.
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.FbO());
    }

    private async Task EditUserDefinedPlotScaleAsync(CadOpenDocument document)
    {
        // Values are read before the dialog opens, and the dialog starts from the sidecar's
        // primary label.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axp());
        UserDefinedPlotScaleDialogViewModel dialog = new UserDefinedPlotScaleDialogViewModel(SidecarStore.GetPrimaryLabel(document.NodSidecarData));
        UserDefinedPlotScaleDialogResult result = await ShowUserDefinedPlotScaleDialogAsync(dialog);
        // A null result means the dialog was cancelled; nothing is written.
        if (result == null)
        {
            CommandLineService.Record(StringTable.Fbo());
            return;
        }
        values[StringTable.cp()] = result.PlottingScaleText;
        values[StringTable.boR()] = StringTable.axp();
        values[StringTable.EGS()] = StringTable.BrV();
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.CopyAllValuesInto(document.NodSidecarData, values);
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.axp(), values, true);
        // The scale text is also written into the pl() value set, keeping that set's other
        // entries.
        Dictionary<string, string> plotValues = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.pl());
        plotValues[StringTable.cp()] = result.PlottingScaleText;
        SidecarStore.CopyAllValuesInto(document.NodSidecarData, plotValues);
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.pl(), plotValues, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.FbP() + result.PlottingScaleText);
    }

    private async Task CaptureScreenshotAsync()
    {
        // Name = sanitized drawing name + the StringTable.Fbp() suffix, passed as the suggested
        // file name.
        string text = SanitizeFileName(documentService.ActiveDocument.DrawingName) + StringTable.Fbp();
        string text2 = await SaveCanvasScreenshotAsync(text);
        // A blank path counts as no screenshot; RefreshViewState runs only on success, but
        // commandCompleted fires on both paths.
        if (string.IsNullOrWhiteSpace(text2))
        {
            CommandLineService.Record(StringTable.FbQ());
            commandCompleted?.Invoke();
            return;
        }
        // Only the file name is logged, not the full path.
        CommandLineService.Record(StringTable.Fbq() + Path.GetFileName(text2));
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task SelectCloudSyncRootAsync()
    {
        string text = GetCloudSyncRoot();
        string text2 = await PickCloudSyncRootFolderAsync(text);
        if (string.IsNullOrWhiteSpace(text2))
        {
            CommandLineService.Record(StringTable.FbR());
            return;
        }
        (appSettings.CloudSync ?? (appSettings.CloudSync = new CloudSyncSettings())).SyncRootPath = Path.GetFullPath(text2);
        // Settings are saved before validation, so an invalid folder stays stored; the user only
        // sees a warning.
        settingsStore.Save(appSettings);
        SyncStatus input = cloudProjectService.ResolveProject(appSettings.CloudSync.SyncRootPath);
        CommandLineService.Record(StringTable.Fbr() + input.SyncRootPath);
        if (!input.FolderValidation.IsValid)
        {
            await ShowMessageAsync(StringTable.LA(), input.FolderValidation.WarningText);
        }
        RefreshCloudSyncStatus();
    }

    private async Task CloseActiveDocumentAsync()
    {
        await CloseDocumentAsync(documentService.ActiveDocument);
    }

    private async Task CloseDocumentAsync(CadOpenDocument document)
    {
        if (document.IsDirtyAfterOptionalSave(true))
        {
            SaveChangesChoice saveChangesChoice = await ConfirmSaveChangesAsync(document);
            if (saveChangesChoice == SaveChangesChoice.Cancel)
            {
                CommandLineService.Record(StringTable.FCa());
                return;
            }
            // The document closes only on Don't Save, or on Save when TrySaveDocumentAsync
            // succeeds; a failed save aborts the close and is logged the same way as Cancel.
            bool flag = saveChangesChoice == SaveChangesChoice.Save;
            if (flag)
            {
                flag = !(await TrySaveDocumentAsync(document));
            }
            if (flag)
            {
                CommandLineService.Record(StringTable.FCa());
                return;
            }
        }
        // The pending command is reset only when the closed document is the active one, checked
        // before CloseDocument runs.
        if (documentService.ActiveDocument == document)
        {
            cadInputController.ResetCommand(false, true);
        }
        documentService.CloseDocument(document);
        // The document object is still read for its name after it has been closed.
        StatusText = StringTable.FCB() + document.DisplayName;
        CommandLineService.Record(StatusText);
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private async Task ApplyLocationSettingsAsync()
    {
        if (!IsLocationPanelVisible)
        {
            IsLocationPanelVisible = true;
        }
        LocationOverlay.SelectProvider(SelectedLocationProvider);
        LocationOverlay.SetBluetoothPort(SelectedLocationComPort, SelectedLocationBaudRate);
        // One parsed port feeds the overlay, the saved settings and the message, so all three
        // agree.
        int num = ParseWifiPort();
        LocationOverlay.SetWifiEndpoint(LocationWifiHost, num);
        SaveLocationSettings(num);
        if (IsBluetoothLocationProviderSelected)
        {
            CommandLineService.Record(StringTable.Eff());
        }
        else if (IsWifiLocationProviderSelected)
        {
            // A port below 1 gets its own message; otherwise, for host "  gnss " and port 5000 the
            // message embeds "gnss" and 5000 between table strings.
            CommandLineService.Record((num < 1) ? StringTable.eCX() : $"{StringTable.FCb()}{LocationWifiHost.Trim()}{StringTable.Bbe()}{num}{StringTable.IR()}");
        }
        else if (IsAndroidLocationProviderSelected)
        {
            CommandLineService.Record(StringTable.Efg());
        }
        else
        {
            CommandLineService.Record(StringTable.eCu());
        }
        // Tracking starts after settings are applied and saved, whichever provider is selected.
        await LocationOverlay.StartTrackingAsync();
        RefreshLocationState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private async Task RunAlignParcelToMonumentsAsync(AlignParcelToMonumentsDialogViewModel dialog)
    {
        // Settings are saved on both cancel and confirm, so dialog edits persist even when the
        // user backs out.
        if (!(await ShowAlignParcelToMonumentsDialogAsync(dialog)))
        {
            SaveAlignParcelSettings(dialog);
            CommandLineService.Record(StringTable.FCC());
            commandCompleted?.Invoke();
            return;
        }
        SaveAlignParcelSettings(dialog);
        // When the action returns true, this method records nothing and does not invoke
        // commandCompleted.
        if (!(await HandleAlignParcelToMonumentsActionAsync(dialog)))
        {
            CommandLineService.Record(StringTable.FCc());
            commandCompleted?.Invoke();
        }
    }
}
