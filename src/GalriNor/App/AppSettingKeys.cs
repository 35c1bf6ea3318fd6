namespace GalriNor.App;

/// <summary>
/// Keys under which the file pickers remember their last folder. A picker writes and reads the
/// same key, so each value only has to be unique.
/// </summary>
internal static class AppSettingKeys
{
    public const string ImportDataSourceLastFolder = nameof(ImportDataSourceLastFolder);
    public const string ImportImageLastFolder = nameof(ImportImageLastFolder);
    public const string ImportStakePointLastFolder = nameof(ImportStakePointLastFolder);
}
