namespace GalriNor.App.Services.Gnss;

/// <summary>
/// Outcome of opening a file or folder path from the GNSS tools; the message is logged or shown
/// whether the open succeeded or not.
/// </summary>
public sealed record GnssPathOpenResult(bool Succeeded, string Message)
{
    public static GnssPathOpenResult Success(string message) => new(true, message);

    public static GnssPathOpenResult Failure(string message) => new(false, message);
}
