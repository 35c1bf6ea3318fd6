using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Project;

namespace GalriNor.App.ViewModels;

public enum SaveAsFileTypeKind
{
    ProjectWorkingFile,
    PdfFile,
    DxfFile,
    ExcelFile,
    CsvFile,
    KmlFile,
    DwgFile,
    PngFile,
    JpegFile,
    AsaFile,
    OcrParameterFile,
    TiePartitionCsvFile,
    TiePartitionExcelFile,
    CurveToCurveSketchReport,
    ParcelReport,
    TraverseReport
}
