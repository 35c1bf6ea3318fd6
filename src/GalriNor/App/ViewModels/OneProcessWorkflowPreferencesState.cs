/*
 * Three immutable positional records each hold one snapshot of a workflow's form values.
 * Numeric-looking entries such as scale, precisions, factors and coordinates are kept as strings,
 * so any parsing must happen where they are read.
 */
namespace GalriNor.App.ViewModels;

public sealed record OneProcessWorkflowPreferencesState(
    string TitleBlockName,
    string FieldNotesCover,
    string PlottingScale,
    string LinearPrecision,
    string CoordinatePrecision,
    string AreaPrecision,
    string LotNoFactor,
    string AdjoiningLotFactor,
    string AreaFactor,
    string MonumentSize,
    string OffsetDistance);

public sealed record OneProcessWorkflowLocationProjectionState(
    string Region,
    string Province,
    string CityMunicipality,
    string Barangay,
    string Datum,
    string ProjectionZone,
    string Northing,
    string Easting);

/// <summary>
/// Mixes text parts of a parcel label with boolean switches. Record equality compares every member,
/// so two states that differ in one flag are unequal.
/// </summary>
public sealed record OneProcessWorkflowLabelParcelNoState(
    string ParcelNumber,
    string Prefix,
    string SurveyNumber,
    bool ConcatenateSurvey,
    bool FromDefinition,
    bool MotherLot,
    bool ResultantLot,
    string SuffixType,
    string AlphabeticSuffix,
    string NumericSuffix,
    string Increment);
