namespace CloudSyncDialogs;

/// <summary>
/// Status texts of the workspace shutdown looked up by key. Their text is not in the source, so
/// each key answers itself.
/// </summary>
public static class FruiTexts
{
    public static string Get(string key) => key;
}
