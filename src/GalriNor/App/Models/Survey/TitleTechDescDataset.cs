/*
 * Plain data holders for the text fields of a survey title and the rows of its technical
 * description. TitleLineData carries one row, and TitleOcrExtractionResult gathers the title-level
 * fields together with lists of rows, warnings and diagnostics. Every string property starts as
 * empty rather than null, so readers can test for empty text without null checks.
 */
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// One row of a technical description. The bearing pieces and the distance stay as raw text, while
/// the endpoint coordinates are doubles that read 0 until set.
/// </summary>
public sealed class TitleLineData
{
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string NS { get; set; } = string.Empty;
    public string Degrees { get; set; } = string.Empty;
    public string Minutes { get; set; } = string.Empty;
    public string EW { get; set; } = string.Empty;
    public string Distance { get; set; } = string.Empty;

    /// <summary>
    /// Coordinates are stored apart from the text columns, so a row can hold numeric positions
    /// whatever Distance or the bearing strings contain.
    /// </summary>
    public double FromY { get; set; }
    public double FromX { get; set; }
    public double ToY { get; set; }
    public double ToX { get; set; }
    public string Adjoining { get; set; } = string.Empty;
}

public sealed class TitleOcrExtractionResult
{
    /// <summary>
    /// The three lists are created once with the object and exposed only through getters, so
    /// callers can add to or clear them but cannot replace them or set them to null.
    /// </summary>
    private readonly List<string> _parserDiagnostics = new();
    private readonly List<TitleLineData> _technicalDescriptionLines = new();
    private readonly List<TitleFieldWarning> _warnings = new();

    public string MotherLotNo { get; set; } = string.Empty;
    public string SurveyNo { get; set; } = string.Empty;
    public string MotherLotClaimant { get; set; } = string.Empty;
    public string SurveyorMotherLot { get; set; } = string.Empty;
    public string DateSurveyMotherLot { get; set; } = string.Empty;
    public string DateApprovedMotherLot { get; set; } = string.Empty;
    public string AreaMotherLot { get; set; } = string.Empty;
    public string IslandMotherLot { get; set; } = string.Empty;
    public string RegionMotherLot { get; set; } = string.Empty;
    public string ProvinceMotherLot { get; set; } = string.Empty;
    public string MunicipalityMotherLot { get; set; } = string.Empty;
    public string BrgyMotherLot { get; set; } = string.Empty;
    public string BearingMotherLot { get; set; } = string.Empty;
    public string ProjectionMotherLot { get; set; } = string.Empty;
    public string TpDescription { get; set; } = string.Empty;
    public string TpEasting { get; set; } = string.Empty;
    public string TpNorthing { get; set; } = string.Empty;
    public string LandUse { get; set; } = string.Empty;
    public string LandCond { get; set; } = string.Empty;
    public string OctNo { get; set; } = string.Empty;
    public string DateOct { get; set; } = string.Empty;
    public string IssuedOct { get; set; } = string.Empty;
    public string PatentNo { get; set; } = string.Empty;
    public string DatePatent { get; set; } = string.Empty;
    public string CombinedText { get; set; } = string.Empty;
    public string CombinedDebugPath { get; set; } = string.Empty;
    public string OcrDebugLogPath { get; set; } = string.Empty;
    public List<string> ParserDiagnostics => _parserDiagnostics;
    public List<TitleLineData> TechnicalDescriptionLines => _technicalDescriptionLines;
    public List<TitleFieldWarning> Warnings => _warnings;
}
