namespace GalriNor.App.Models;

public enum LabelDistanceOnlyMethod
{
    InteractiveLineSelection,
    PointToPoint,
    MostProbable,
    PickPoints,
    Segment,
    Polyline
}

public enum LabelDistanceOnlyStyle
{
    DefaultStyle,
    BoxedText,
    LikeAreaLabeling,
    DistanceOnly,
    BearingDistance,
    AzimuthDistance
}
