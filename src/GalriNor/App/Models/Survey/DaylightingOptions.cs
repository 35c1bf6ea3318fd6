namespace GalriNor.App.Models.Survey;

public enum DaylightingDialogAction
{
    Close,
    Apply,
    Preview
}

public enum DaylightingSlopeSegmentType
{
    Cut,
    Fill
}
