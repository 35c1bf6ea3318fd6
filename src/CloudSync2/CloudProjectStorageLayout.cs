namespace CloudSync2;

/// <summary>
/// Name of the root folder that holds the synced projects in cloud storage.
/// </summary>
public static class CloudProjectStorageLayout
{
    public const string RootName = "SeltaNo";
}
