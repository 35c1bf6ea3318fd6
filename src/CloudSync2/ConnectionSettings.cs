/*
 * Immutable record holding client credentials, their source path and configuration status.
 */
namespace CloudSync2;

public sealed record ConnectionSettings(
    bool IsConfigured,
    string Message,
    string SourcePath,
    string ClientId,
    string ClientSecret)
{
    /// <summary>
    /// Empty rather than null when an initializer omits it.
    /// </summary>
    public string Details { get; init; } = string.Empty;

    public string SourceKind { get; init; } = string.Empty;
}
