namespace GalriNor.App.CAD.Models;

/// <summary>
/// Schema versions and roles stamped into sidecar records.
/// </summary>
public static class NodDocSchema
{
    public const string CenterParcelLabelRole = "CenterParcelLabelRole";
    public const string CreateTdTableSchemaVersion = "1";
    public const string DefaultSchemaVersion = "1";
    public const string StampedSidecarRole = "StampedSidecarRole";
    public const string StampedSidecarSchemaVersion = "1";
}
