namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Parcel type labels that an import state may hold.
/// </summary>
public static class ParcelTypeLabels
{
    public const string Control = "Control";
    public const string Parcel = "Parcel";
    public const string Path = "Path";
    public const string TieLine = "TieLine";
    public const string Topo = "Topo";
}
