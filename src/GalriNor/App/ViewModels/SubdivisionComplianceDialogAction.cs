/*
 * Lists the actions the subdivision compliance dialog can return, covering boundary selection,
 * calculation, report generation and export, help, reset and facility creation.
 */
using GalriNor.App.Models;
namespace GalriNor.App.ViewModels;

public enum SubdivisionComplianceDialogAction
{
    Close,
    AutoFill,
    GeneratePreliminaryReport,
    GenerateFinalReport,
    SelectBoundary,
    Help,
    ExportReport,
    Reset,
    Calculate,
    SelectedBoundary,
    CreateParkPlayground,
    CreateCommunityFacilities,
    CalculateRequirements,
    CalculateFromDrawing,
    GenerateReport,
    RetracementNeatenBoundaryBySurveyComplianceTool,
    ProposedSubdivisionPartitionBoundariesBySurveyComplianceTool
}
