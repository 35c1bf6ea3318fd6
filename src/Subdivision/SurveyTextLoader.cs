/*
 * Reads survey support text through the shared support-file locator, turning a missing file into
 * null instead of an exception; other exception types still propagate.
 */
using Alignment;

namespace Subdivision;

public static class SurveyTextLoader
{
    public static string? ReadTextOrNull(string path)
    {
        try
        {
            return SupportFileLocator.Shared.ResolveWithFallback(path, true);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// ReadFallback returns null, so a missing file makes this method return null as well.
    /// </summary>
    public static string? ReadText(string path)
    {
        try
        {
            return SupportFileLocator.Shared.ReadSupportText(path);
        }
        catch (FileNotFoundException)
        {
            return ReadFallback(path);
        }
    }

    public static string? ReadFallback(string path)
    {
        return null;
    }
}
