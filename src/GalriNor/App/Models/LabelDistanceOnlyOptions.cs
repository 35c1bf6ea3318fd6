namespace GalriNor.App.Models;

public enum LabelDistanceOnlyMethod
{
    InteractiveLineSelection,
    PointToPoint,
    MostProbable
}

public enum LabelDistanceOnlyStyle
{
    DefaultStyle,
    BoxedText,
    LikeAreaLabeling
}
