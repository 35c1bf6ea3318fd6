namespace TiePoints;

/// <summary>
/// Normalized XDATA value read from a CAD entity.
/// </summary>
/// <param name="Index">Zero-based value index within the XDATA payload.</param>
/// <param name="TypeCode">AutoCAD XDATA group code.</param>
/// <param name="Description">Human-readable data type description.</param>
/// <param name="Value">Raw picked value returned by the active CAD backend.</param>
public sealed record XDataValue(
    int Index,
    int TypeCode,
    string Description,
    object? Value);
