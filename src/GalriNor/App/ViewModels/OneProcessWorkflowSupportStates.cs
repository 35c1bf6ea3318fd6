/*
 * Immutable records hold the text and flag values of several workflow steps, with boundary rows
 * kept in a read-only list.
 */
using System.Collections.Generic;

namespace GalriNor.App.ViewModels;

public sealed record OneProcessWorkflowLotInfoState(
    string Procedure,
    string ParcelClass,
    string LotNumber,
    string SurveyNumber,
    string Claimant);

public sealed record OneProcessWorkflowImportFileState(
    string TextFilePath,
    string DataSource,
    bool LabelParcelNumber,
    bool LabelSurveyNumber,
    bool LabelClaimant,
    bool DefineParcel,
    string ParcelType);

public sealed record OneProcessWorkflowSurveyReturnsState(
    string ReportFilesLocation,
    string ProcedureType);

/// <summary>
/// Record equality compares Rows by list reference, not by contents, so two states with equal rows
/// can still be unequal.
/// </summary>
public sealed record OneProcessWorkflowBoundaryTdState(
    string SelectedLotNumber,
    bool ApplyConformance,
    IReadOnlyList<OneProcessWorkflowBoundaryTdRow> Rows);

/// <summary>
/// Angle and distance parts stay strings, so nothing is parsed or range-checked here.
/// </summary>
public sealed record OneProcessWorkflowBoundaryTdRow(
    string From,
    string To,
    string Ns,
    string Degrees,
    string Minutes,
    string Ew,
    string Distance);
