namespace Subdivision;

/// <summary>
/// Names of the settings sections kept in the drawing's sidecar data.
/// </summary>
public static class SidecarDocumentSupport
{
    public const string FixLoopClosureNamespace = "FixLoopClosureNamespace";
    public const string MetesumNamespace = "MetesumNamespace";
    public const string ProjectManagementNamespace = "ProjectManagementNamespace";
    public const string SeedSettingsNamespace = "SeedSettingsNamespace";
    public const string SuperMapperNamespace = "SuperMapperNamespace";
    public const string TDSettingsNamespace = "TDSettingsNamespace";
}
