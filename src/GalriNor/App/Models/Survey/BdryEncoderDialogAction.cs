/*
 * Lists the actions the BdryEncoder dialog can report. Close is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum BdryEncoderDialogAction
{
    Close,
    SelectPolyline,
    PickPoints,
    SegmentLabeler,
    SelectTiePoint,
    DrawParcel,
    FromPolyline,
    Cancel,
    EditHeader,
    PickEntity,
    Write
}
