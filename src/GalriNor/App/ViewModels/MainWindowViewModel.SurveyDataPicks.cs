/*
 * These methods let the user choose or pick survey data and write it into the open document's
 * sidecar data under named value sets. Both tie-point flows follow one pattern: seed a database
 * dialog from the stored selection, capture the pick through a callback, merge it with dialog
 * fields into a per-tool set, and store that set plus the shared selection set. Area picking and
 * location loading update the survey-info set the same way. Every flow records its outcome on the
 * command line, and cancelling records a message and returns before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    public async Task RunBoundaryEncoderForDocumentAsync(CadOpenDocument document, BdryEncoderDialogViewModel dialog)
    {
        // The dialog opens seeded from the values already stored under the shared selection set,
        // so a previous pick is shown again.
        SurveyTiePointSelection current = SurveyTiePointSelection.A(SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.Cdf()));
        SurveyTiePointSelection? selected = null;
        // The callback is the only place that sets selected, so a closed dialog without a pick
        // leaves it null.
        TiePointDatabaseDialogViewModel databaseDialog = new(
            tiePointStore,
            current,
            selection => { selected = selection; return Task.CompletedTask; },
            ShowConfirmationAsync,
            ShowMessageAsync);

        bool accepted = await ShowTiePointDatabaseDialogAsync(databaseDialog);
        // Both acceptance and a captured selection are required; otherwise the document is left
        // untouched.
        if (!accepted || selected is null)
        {
            CommandLineService.Record(StringTable.Fbg());
            return;
        }

        dialog.ApplyTiePointSelection(selected);
        // Existing values are loaded first so keys this method does not set are kept when the set
        // is stored back.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.aWv());
        foreach (KeyValuePair<string, string> pair in selected.a())
        {
            // The indexer overwrites, so a key already in the stored set takes the selection's
            // value.
            values[pair.Key] = pair.Value;
        }

        // Dialog fields are written after the selection pairs and win if any key collides.
        values[StringTable.hk()] = dialog.TiePointNorthing;
        values[StringTable.hl()] = dialog.TiePointEasting;
        values[StringTable.hm()] = dialog.TiePointDescription;
        values[StringTable.boR()] = StringTable.aWv();
        values[StringTable.FbH()] = StringTable.Fbh();
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();

        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.aWv(), values, true);
        // Writing the pick back to the shared selection set lets either tie-point tool open with
        // it next time.
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.Cdf(), selected.a(), true);
        document.Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.FbI());
    }

    public async Task ReconstructLdcForDocumentAsync(CadOpenDocument document, LdcReconstructionDialogViewModel dialog)
    {
        SurveyTiePointSelection current = SurveyTiePointSelection.A(SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.Cdf()));
        SurveyTiePointSelection? selected = null;
        TiePointDatabaseDialogViewModel databaseDialog = new(
            tiePointStore,
            current,
            selection => { selected = selection; return Task.CompletedTask; },
            ShowConfirmationAsync,
            ShowMessageAsync);

        bool accepted = await ShowTiePointDatabaseDialogAsync(databaseDialog);
        if (!accepted || selected is null)
        {
            CommandLineService.Record(StringTable.Fbi());
            return;
        }

        // Same flow as the encoder, but the reconstruction set is used and a reconstruction
        // sidecar is also written from the dialog's request.
        dialog.SetTiePointFromSelection(selected);
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.awA());
        foreach (KeyValuePair<string, string> pair in selected.a())
        {
            values[pair.Key] = pair.Value;
        }

        values[StringTable.hk()] = dialog.TiePointNorthing;
        values[StringTable.hl()] = dialog.TiePointEasting;
        values[StringTable.hm()] = dialog.TiePointDescription;
        values[StringTable.boR()] = StringTable.awA();
        values[StringTable.FbJ()] = StringTable.Fbh();
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();

        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.awA(), values, true);
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.Cdf(), selected.a(), true);
        WriteLdcReconstructionSidecar(document, dialog.BuildRequest(), StringTable.Fbj());
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.FbK());
    }

    private async Task PickAndStoreAreaAsync(CadOpenDocument document, bool additive)
    {
        // A null result means no closed polyline area was picked.
        double? pickedArea = await PickClosedPolylineAreaAsync();
        if (!pickedArea.HasValue)
        {
            CommandLineService.Record(StringTable.Fbk());
            return;
        }

        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axp());
        double totalArea = pickedArea.Value;
        // In replace mode, or when no total is stored yet, the stored total becomes just the
        // picked area.
        if (additive && values.TryGetValue(StringTable.vw(), out string? existing))
        {
            // Two fixed substrings are stripped so the stored text can be parsed as a number.
            string cleaned = existing
                .Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal)
                .Replace(StringTable.bDQ(), string.Empty, StringComparison.Ordinal);
            // Invariant parsing is tried before the current culture. In a comma-decimal culture
            // "1234,5" fails the invariant parse, because thousands separators are not allowed by
            // NumberStyles.Float, and then reads as 1234.5 in the current culture. If both parses
            // fail, the old value is ignored.
            if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out double previousArea) ||
                double.TryParse(cleaned, NumberStyles.Float, CultureInfo.CurrentCulture, out previousArea))
            {
                // Example: stored 100 plus picked 25.5 gives a total of 125.5.
                totalArea += previousArea;
            }
        }

        // The total is written in the current culture, which the fallback parse above can read
        // back on the next additive pick.
        values[StringTable.vw()] = totalArea.ToString(CultureInfo.CurrentCulture);
        // A display copy of the total is built by appending a fixed suffix to the same text.
        values[StringTable.avC()] = string.Concat(values[StringTable.vw()], StringTable.CHx());
        values[StringTable.boR()] = StringTable.axp();
        // Records whether this pick was added to the total or replaced it.
        values[StringTable.EGS()] = additive ? StringTable.Fbl() : StringTable.FbL();
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();

        // All values are copied into the sidecar before the set itself is stored.
        SidecarStore.CopyAllValuesInto(document.NodSidecarData, values);
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.axp(), values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(string.Concat(StringTable.FbM(), values[StringTable.vw()], StringTable.aRH()));
    }

    public async Task LoadSurveyLocationFromDatabaseAsync(CadOpenDocument document)
    {
        // The dialog is seeded from the survey-info values currently stored in the document.
        SurveyInfoRecord record = SurveyInfoRecord.FromDictionary(SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axp()));
        SurveyLocationSelection? location = await ShowGeographicLocationDialogAsync(record);
        if (location is null)
        {
            CommandLineService.Record(StringTable.Fbm());
            return;
        }

        // The set is re-read after the dialog so the location fields are merged into whatever is
        // stored at that point.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axp());
        values[StringTable.vZ()] = location.Region;
        values[StringTable.WC()] = location.Province;
        values[StringTable.WB()] = location.MunCity;
        values[StringTable.WA()] = location.Brgy;
        values[StringTable.WD()] = location.Island;
        values[StringTable.CVl()] = location.BrgyCode;
        values[StringTable.CVM()] = location.RegionCode;
        values[StringTable.CVm()] = location.ProvCode;
        values[StringTable.CVN()] = location.MunCityCode;
        // The barangay code is stored under two keys, mirrored below by BrgyCodeMotherLot and
        // BarangayId.
        values[StringTable.bug()] = location.BrgyCode;
        values[StringTable.bur()] = location.RegionId;
        values[StringTable.buS()] = location.ProvinceId;
        values[StringTable.bus()] = location.MunicipalityId;
        values[StringTable.bxB()] = location.UrbanCode;
        values[StringTable.boR()] = StringTable.axp();
        values[StringTable.EGS()] = StringTable.aAN();
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();

        // A separate record is loaded from the sidecar and given the mother-lot fields, so both
        // representations carry the new location.
        SurveyInfoRecord info = SurveyInfoSidecar.FromSidecar(document.NodSidecarData);
        info.RegionMotherLot = location.Region;
        info.ProvinceMotherLot = location.Province;
        info.MunicipalityMotherLot = location.MunCity;
        info.BrgyMotherLot = location.Brgy;
        info.IslandMotherLot = location.Island;
        info.BrgyCodeMotherLot = location.BrgyCode;
        info.RegCodeMotherLot = location.RegionCode;
        info.ProvCodeMotherLot = location.ProvCode;
        info.MunCityCodeMotherLot = location.MunCityCode;
        info.BarangayId = location.BrgyCode;
        info.RegionId = location.RegionId;
        info.ProvinceId = location.ProvinceId;
        info.MunicipalityId = location.MunicipalityId;
        info.UrbanCode = location.UrbanCode;

        SurveyInfoSidecar.WriteToSidecar(document.NodSidecarData, info);
        SidecarStore.CopyAllValuesInto(document.NodSidecarData, values);
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.axp(), values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(StringTable.FbN());
    }

    private async Task RunPlotScalePickAsync(PreferencesPlotScalePickMode mode, string message)
    {
        // The result's message is recorded whatever the outcome of the pick.
        PreferencesPlotScalePickResult result = await PickPlotScaleAsync(mode, message);
        CommandLineService.Record(result.Message);
    }
}
