namespace GalriNor.App.Models.Report;

/// <summary>
/// Section names of the sidecar records of the report tasks.
/// </summary>
public static class TaskTypes
{
    public const string ConvertTraverse = "ConvertTraverse";
    public const string LdcReconstruction = "LdcReconstruction";
    public const string MigrateToSeltaNo = "MigrateToSeltaNo";
    public const string Partition = "Partition";
    public const string Subdivision = "Subdivision";
}
