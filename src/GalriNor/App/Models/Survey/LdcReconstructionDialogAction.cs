/*
 * Lists the actions the Ldc reconstruction dialog can return, from boundary selection and
 * computing to drawing, preview and batch mode.
 */
namespace GalriNor.App.Models.Survey;

public enum LdcReconstructionDialogAction
{
    Close,
    SelectBoundary,
    PickPoints,
    Compute,
    Export,
    Import,
    SelectTiePoint,
    LoadTraverseData,
    SaveTraverseData,
    SaveCoordinates,
    DrawParcel,
    BatchMode,
    CommandLineDraw,
    CommandLinePreview,
    Draw,
    Preview,
    PreviewDraw
}
