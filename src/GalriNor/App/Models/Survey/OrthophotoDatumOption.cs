namespace GalriNor.App.Models.Survey;

/// <summary>
/// Системы координат, доступные для вставки ортофотопланов.
/// </summary>
public sealed record OrthophotoDatumOption(
    string Key,
    string DisplayName,
    double CentralMeridian)
{
    /// <summary>
    /// Lists show only the display name; Key and CentralMeridian stay hidden.
    /// </summary>
    public override string ToString() => DisplayName;
}
