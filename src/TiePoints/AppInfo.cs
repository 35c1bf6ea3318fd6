/*
 * Builds the application's user-agent string once, at type initialisation, from the displayed
 * version, and falls back to a fixed string-table value when the version is blank or loading it
 * throws.
 */
using System;
using Localization;
using Platform;

namespace TiePoints;

public static class AppInfo
{
    public const string ContactAddress = "+support@seltano.example";
    public const string UserAgentValue = "GalriNor/6.0 (SeltaNo CAD; +support@seltano.example)";
    // Round-trip ISO 8601, used for the saved-at stamps in the drawing's sidecar data.
    public const string DefaultTimestampFormat = "O";
    private static readonly string userAgent = BuildUserAgent();

    public static string UserAgent => userAgent;

    private static string BuildUserAgent()
    {
        try
        {
            string version = AppInfoProvider.Load().EffectiveDisplayVersion;
            if (string.IsNullOrWhiteSpace(version))
            {
                return StringTable.ceQ();
            }

            // The version is trimmed and its spaces turned into hyphens, so "6.1 beta" becomes
            // "6.1-beta".
            version = version.Trim().Replace(' ', '-');
            return string.Concat(StringTable.ceq(), version, StringTable.ceR(), StringTable.cer(), StringTable.Bbb());
        }
        catch
        {
            return StringTable.ceQ();
        }
    }
}
