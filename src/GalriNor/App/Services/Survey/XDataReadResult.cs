using TiePoints;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Normalized XDATA payload read from a CAD entity.
/// </summary>
/// <param name="ApplicationName">AutoCAD XDATA application name.</param>
/// <param name="Values">Values stored under the application.</param>
public sealed record XDataReadResult(
    string ApplicationName,
    IReadOnlyList<XDataValue> Values)
{
    /// <summary>
    /// Gets a value indicating whether entity XDATA was present.
    /// </summary>
    public bool HasValues => Values.Count > 0;
}
