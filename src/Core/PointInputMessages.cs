namespace Core;

/// <summary>
/// Messages of the point input parser.
/// </summary>
public static class PointInputMessages
{
    /// <summary>
    /// Each value is its constant's name written as a literal, so renaming a constant leaves its
    /// text unchanged.
    /// </summary>
    public const string CadPointBadMove = "CadPointBadMove";
    public const string MfPointBadDelta = "MfPointBadDelta";
    public const string MfPointBadInput = "MfPointBadInput";
    public const string MfPointBadPolar = "MfPointBadPolar";
    public const string MfPointInputCancelled = "MfPointInputCancelled";
    public const string MfPointNoBase = "MfPointNoBase";
}
