namespace Subdivision;

/// <summary>
/// Dictionary names and row keys of the custom data kept in the drawing's sidecar data.
/// </summary>
public static class SeltaNoSidecarDictionaryNames
{
    public const string AisNd = "AisNd";
    public const string AisNod = "AisNod";
    public const string AxeLotWS = "AxeLotWS";
    public const string Claimant = "Claimant";
    public const string Feature = "Feature";
    public const string Handle = "Handle";
    public const string Id = "Id";
    public const string IdFormat = "D";
    public const string LN = "LN";
    public const string WidProp = "WidProp";
}
