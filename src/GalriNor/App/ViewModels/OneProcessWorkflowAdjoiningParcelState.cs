/*
 * Immutable snapshot of adjoining-parcel settings: attach mode, text choices, lot number,
 * automatic-creation and river, water-body and road symbol flags, plus the row list.
 */
using System.Collections.Generic;

namespace GalriNor.App.ViewModels;

public sealed record OneProcessWorkflowAdjoiningParcelState(
    string AttachMode,
    string TextCase,
    string AdjoiningText,
    string PredefinedAdjoiningLabel,
    string SelectedLotNumber,
    bool AutomaticCreation,
    bool CreateRiverSymbol,
    bool CreateWaterBodySymbol,
    bool CreateRoadSymbol,
    IReadOnlyList<OneProcessWorkflowAdjoiningParcelRow> Rows);
