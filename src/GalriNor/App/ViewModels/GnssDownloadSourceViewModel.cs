/*
 * Holds one download source row as three strings (source name, file kinds, status), set once in
 * the constructor and exposed as read-only properties.
 */
namespace GalriNor.App.ViewModels;

public sealed class GnssDownloadSourceViewModel
{
    private readonly string sourceName;

    private readonly string fileKinds;

    private readonly string status;

    public string SourceName => sourceName;

    public string FileKinds => fileKinds;

    public string Status => status;

    public GnssDownloadSourceViewModel(string sourceName, string fileKinds, string status)
    {
        this.sourceName = sourceName;
        this.fileKinds = fileKinds;
        this.status = status;
    }
}
