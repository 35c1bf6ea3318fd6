using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Loaded state for the title technical description dialog; SelectedLotNumber is a plain string,
/// not checked against LotNumbers.
/// </summary>
public sealed record TitleTechDescLoadState(
    IReadOnlyList<string> LotNumbers,
    string SelectedLotNumber,
    double Area,
    string OctNo,
    string Owner,
    string DateOct,
    IReadOnlyList<TitleTechDescLineRequest> Lines,
    string StatusMessage);
