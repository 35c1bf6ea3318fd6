using System;
using System.Collections.Generic;
using System.Windows.Input;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Dialog state for the lot description. The fields load from the lot description record stored in
/// the drawing, under the keys the main window writes it with, so the dialog reopens with the last
/// answers. A field is handed on to the request member of its own name; fields whose names no
/// request member shares are not handed on. OK hands back a Close result and Cancel a Cancel
/// result, both carrying the request built from the current values.
/// </summary>
public sealed class LotDescriptionDialogViewModel : ViewModelBase
{
    public LotDescriptionDialogViewModel(CadNodSidecarData sidecarData)
    {
        var values = SidecarStore.CollectStringValues(sidecarData, NodDocSidecarRegistry.WriteLotDescriptionSheet);
        TerrainMunicipality = GetValue(values, CadXDataAppIds.LotDescriptionMunicipalityCity);
        CheckedByPosition = GetValue(values, CadXDataAppIds.LotDescriptionCheckedByPosition);
        LotNumberLines = GetValue(values, CadXDataAppIds.LotNumberLineLimit);
        LotNumberTextHeight = GetValue(values, CadXDataAppIds.LotNumberTextHeight);
        ClaimantLines = GetValue(values, CadXDataAppIds.ClaimantLineLimit);
        ClaimantTextHeight = GetValue(values, CadXDataAppIds.ClaimantTextHeight);

        // The complex procedure is kept only when it was stored; the simple one is the default.
        CompileTransferRatioValues = GetValue(values, CadXDataAppIds.TdDescribableProcedure).Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
        CompileTransferRatioAreas = !CompileTransferRatioValues;
        // Only the alternate form is remembered; any other stored value means the standard form.
        IsTransferEqually = GetValue(values, CadXDataAppIds.LotDescriptionFormType).Trim().Equals(StringTable.AlternateFormType(), StringComparison.OrdinalIgnoreCase);

        OkCommand = new RelayCommand(_ => Close(LotDescriptionDialogAction.Close));
        CloseCommand = new RelayCommand(_ => Close(LotDescriptionDialogAction.Cancel));
    }

    public event Action<LotDescriptionDialogResult>? RequestClose;

    public ICommand OkCommand { get; }

    public ICommand CloseCommand { get; }

    public string TerrainLotNumber { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainPostalCode { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainAddress { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainMunicipality { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainLotNumberInGroup { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainPropertyId { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainCounty { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainLotAreaHectares { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string TerrainLotAreaSquareMeters { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string CompileTransferPlace { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string CompileTransferReason { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string CheckedByPosition { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string CompileMergedParcelsRatio { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string CompileContributories { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string LotNumberLines { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string LotNumberTextHeight { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string ClaimantLines { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    public string ClaimantTextHeight { get; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;

    /// <summary>
    /// The simple procedure. Only turning an option on clears the other one.
    /// </summary>
    public bool CompileTransferRatioAreas
    {
        get;
        set
        {
            if (SetProperty(ref field, value) && value)
            {
                CompileTransferRatioValues = false;
            }
        }
    }

    /// <summary>
    /// The complex procedure.
    /// </summary>
    public bool CompileTransferRatioValues
    {
        get;
        set
        {
            if (SetProperty(ref field, value) && value)
            {
                CompileTransferRatioAreas = false;
            }
        }
    }

    /// <summary>
    /// True selects the alternate form.
    /// </summary>
    public bool IsTransferEqually { get; set => SetProperty(ref field, value); }

    private LotDescriptionRequest CreateRequest()
    {
        return new LotDescriptionRequest
        {
            MunicipalityCity = TerrainMunicipality,
            CheckedByPosition = CheckedByPosition,
            Procedure = CompileTransferRatioValues ? StringTable.WI() : StringTable.Wg(),
            FormType = IsTransferEqually ? StringTable.AlternateFormType() : string.Empty,
            LotNumberLines = LotNumberLines,
            LotNumberTextHeight = LotNumberTextHeight,
            ClaimantLines = ClaimantLines,
            ClaimantTextHeight = ClaimantTextHeight
        };
    }

    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
    {
        return values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;
    }

    private void Close(LotDescriptionDialogAction action)
    {
        RequestClose?.Invoke(new LotDescriptionDialogResult(action, CreateRequest()));
    }
}
