namespace Subdivision;

/// <summary>
/// Keys of the land use and owner tables kept in the drawing's sidecar data.
/// </summary>
public static class SupportTablePersistenceService
{
    public const string LanduseDataKey = "LanduseDataKey";
    public const string LanduseRawKey = "LanduseRawKey";
    public const string LanduseSummaryRawKey = "LanduseSummaryRawKey";
    public const string OwnerDataKey = "OwnerDataKey";
}
