/*
 * A save outcome that pairs a success flag with a message; Ok and Fail set the flag.
 */
namespace GalriNor.App.Services.Survey.Kml;

public sealed record KmlReferencePointSaveResult(bool Success, string Message)
{
    public static KmlReferencePointSaveResult Ok(string message) => new(true, message);
    public static KmlReferencePointSaveResult Fail(string message) => new(false, message);
}
