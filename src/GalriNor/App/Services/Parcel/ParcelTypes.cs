namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Parcel type names an import dialog may select.
/// </summary>
public static class ParcelTypes
{
    public const string Parcel = "Parcel";
    public const string Path = "Path";
    public const string Control = "Control";
    public const string Topo = "Topo";
    public const string TieLine = "TieLine";
    public const string Site = "Site";
}
