/*
 * Lists the methods and styles for distance-only labels. Calculated and MeasuredOffCalculated
 * appear in both enums as unrelated values: 6 and 7 in the method enum, 8 and 9 in the style enum.
 */
namespace GalriNor.App.Models;

public enum LabelDistanceOnlyMethod
{
    InteractiveLineSelection,
    PointToPoint,
    MostProbable,
    PickPoints,
    Segment,
    Polyline,
    Calculated,
    MeasuredOffCalculated,
    PickedSegment,
    SelectedSegment,
    StationOffset
}

public enum LabelDistanceOnlyStyle
{
    DefaultStyle,
    BoxedText,
    LikeAreaLabeling,
    DistanceOnly,
    BearingDistance,
    AzimuthDistance,
    BracketedArrowAssembly,
    Calculated,
    MeasuredOffCalculated,
    Road
}
