/*
 * Lists the actions the simple sketch dialog can return, from polyline and point picking to area
 * handling and DXF, SVG and KMZ export.
 */
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Input;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.UI;

namespace GalriNor.App.ViewModels;

public enum SimpleSketchDialogAction
{
    Close,
    SelectPolyline,
    PickPoints,
    SegmentLabeler,
    UserScale,
    Location,
    GeodeticEngineer,
    TiePoint,
    GetArea,
    AddArea,
    Generate,
    ExportDxf,
    ExportSvg,
    ExportKmz
}
