/*
 * Carries an edit outcome as a success flag plus a message, built through Ok or Fail.
 */
namespace GalriNor.App.Services.Terrain;

public sealed record TinEditResult(bool Success, string Message)
{
    public static TinEditResult Ok(string message) => new(true, message);
    public static TinEditResult Fail(string message) => new(false, message);
}
