namespace ParcelImport;

/// <summary>
/// Where the licence state and the licensing server address are kept: the folder and file names and the environment variable that points at the server.
/// </summary>
public static class GalriNorLicensingSettingsNames
{
    public const string BackendBaseUrlEnvironmentVariableName = "GALRINOR_LICENSING_BACKEND_URL";
    public const string BackendBaseUrlFileName = "BackendBaseUrl.txt";
    public const string DirectoryName = "Licensing";
    public const string FolderName = "GalriNor";
    public const string StateFileName = "LicenseState.json";
}
