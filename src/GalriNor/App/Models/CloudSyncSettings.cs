/*
 * Holds the sync root folder and the OAuth client ID and secret as settable values. Clone produces
 * a copy that holds no nulls.
 */
namespace GalriNor.App.Models;

/// <summary>Cloud sync root folder and OAuth client configuration.</summary>
public sealed class CloudSyncSettings
{
    public string SyncRootPath { get; set; } = string.Empty;

    public string OAuthClientId { get; set; } = string.Empty;

    public string OAuthClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Each property defaults to empty, but a setter can still store null, so the copy turns any
    /// null into an empty string.
    /// </summary>
    public CloudSyncSettings Clone()
    {
        return new CloudSyncSettings
        {
            SyncRootPath = SyncRootPath ?? string.Empty,
            OAuthClientId = OAuthClientId ?? string.Empty,
            OAuthClientSecret = OAuthClientSecret ?? string.Empty
        };
    }
}
