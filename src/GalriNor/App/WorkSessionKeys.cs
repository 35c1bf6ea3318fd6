namespace GalriNor.App;

/// <summary>
/// Keys of the folders that the GNSS network dialog remembers for the work session.
/// </summary>
internal static class WorkSessionKeys
{
    public const string GnssProjectFolder = nameof(GnssProjectFolder);
    public const string GnssRinexFolder = nameof(GnssRinexFolder);
    public const string GnssStationCsvFolder = nameof(GnssStationCsvFolder);
}
