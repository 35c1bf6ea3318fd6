/*
 * Declares the daylighting dialog actions and slope segment types. Close and Cut are the defaults.
 */
namespace GalriNor.App.Models.Survey;

public enum DaylightingDialogAction
{
    Close,
    Apply,
    Preview,
    Select,
    Generate,
    Cancel,
    PickReferencePolyline
}

public enum DaylightingSlopeSegmentType
{
    Cut,
    Fill,
    Slope,
    Berm
}
