/*
 * Lists the actions the sideshot encoder dialog can return.
 */
namespace GalriNor.App.Models.Survey;

public enum SideshotEncoderDialogAction
{
    Close,
    InitiatePoint,
    SegmentLabeler,
    PickStation,
    Ok,
    Cancel,
    InsertLabelType
}
