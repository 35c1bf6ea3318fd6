using System.Globalization;

namespace GalriNor.App.CAD.Models;

/// <summary>
/// Values stored in the traverse record of the drawing's sidecar data.
/// </summary>
public static class CadTraverseValueCodes
{
    /// <summary>
    /// These are stored as literal text. Changing a string stops it matching values already saved.
    /// </summary>
    public const string ByTraverse = "ByTraverse";
    public const string Canceled = "Canceled";
    public const string CompassAdjustment = "CompassAdjustment";
    public const string Encoding = "Encoding";
    public const string Failure = "Failure";
    public const string ModelSpaceTraverseEditor = "ModelSpaceTraverseEditor";
    public const string NotModeled = "NotModeled";
    public const string PickAStationOnScreen = "PickAStationOnScreen";
    public const string PickAnObservationOnScreen = "PickAnObservationOnScreen";
    public const string PickOnScreen = "PickOnScreen";
    public const string SetAlongBoundary = "SetAlongBoundary";
    public const string Success = "Success";
    public const string TransitAdjustment = "TransitAdjustment";
    public const string UseManualEntries = "UseManualEntries";

    /// <summary>
    /// The insertion scale is stored as its numeric code.
    /// </summary>
    public static string InsertionScale(CadInsertionScale scale) => ((int)scale).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Like InsertionScale, this stores the enum's underlying number in invariant culture. Renaming
    /// a member leaves stored values intact, but renumbering members changes what existing records
    /// mean.
    /// </summary>
    public static string ObservationOffsetActionValue(ObservationOffsetAction action) => ((int)action).ToString(CultureInfo.InvariantCulture);
}
