/*
 * Works out where the Google Drive OAuth client credentials come from and reports the outcome as a
 * ConnectionSettings status. GetCurrentStatus tries sources in a fixed order: a file path named by
 * an environment variable, then the client id and secret from injected cloud sync settings, then a
 * Config file under each support root, then fixed paths beside the user data directory and the app
 * base directory. The first source that returns a non-null result wins. A file that exists but
 * fails validation still ends the search, with an unavailable status. Every location tried is
 * added to a list that is logged and kept in the Details of the final "missing" status.
 */
#nullable enable annotations

using System.Text.Json;
using Alignment;
using CloudSync2;
using GalriNor.App.Models;

namespace CloudSync;

public sealed class CloudCredentialLocator : IWorkspaceProvider
{
    public const string FileName = "google-drive-oauth.json";
    /// <summary>
    /// Holds a path to the JSON file, not the JSON itself; %NAME% references in it are expanded
    /// before use.
    /// </summary>
    public const string CredentialEnvironmentVariable = "SELTANO_GOOGLE_DRIVE_OAUTH_JSON";

    private const string CloudSettingsDirectoryName = "Cloud";
    private const string ConfigDirectoryName = "Config";
    private const string UnavailableMessage = "Cloud Sync is not available in this build. Please update or reinstall SeltaNo.";

    private readonly SupportFileLocator _supportFileLocator;
    /// <summary>
    /// Defaults to Environment.GetEnvironmentVariable, but a caller can pass its own lookup to
    /// control this source.
    /// </summary>
    private readonly Func<string, string?> _getEnvironmentVariable;
    private readonly string _userDataDirectory;
    /// <summary>
    /// When this is null, the settings source is skipped entirely.
    /// </summary>
    private readonly Func<CloudSyncSettings>? _getCloudSyncSettings;

    public CloudCredentialLocator(
        SupportFileLocator? supportFileLocator = null,
        string? userDataDirectory = null,
        Func<string, string?>? getEnvironmentVariable = null,
        Func<CloudSyncSettings>? getCloudSyncSettings = null)
    {
        _supportFileLocator = supportFileLocator ?? SupportFileLocator.Shared;
        // A null, empty or whitespace argument falls back to the Config folder under
        // AppLogger.UserDataDirectory.
        _userDataDirectory = string.IsNullOrWhiteSpace(userDataDirectory)
            ? Path.Combine(AppLogger.UserDataDirectory, ConfigDirectoryName)
            : userDataDirectory;
        _getEnvironmentVariable = getEnvironmentVariable ?? Environment.GetEnvironmentVariable;
        _getCloudSyncSettings = getCloudSyncSettings;
    }

    public ConnectionSettings GetCurrentStatus()
    {
        var searchedPaths = new List<string>();

        var environmentPath = _getEnvironmentVariable(CredentialEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environmentPath))
        {
            var expandedEnvironmentPath = Environment.ExpandEnvironmentVariables(environmentPath);
            // The "Env:" prefix tells this entry apart from the plain file paths in the searched
            // list.
            searchedPaths.Add($"Env:{expandedEnvironmentPath}");
            var environmentCredentials = TryLoadFileBackedCredentials(
                expandedEnvironmentPath,
                "environment variable credentials",
                "environment");
            if (environmentCredentials is not null)
            {
                return environmentCredentials;
            }
        }

        // Reached only when the variable is blank or its file does not exist, because an existing
        // file returns even if it is invalid.
        var settingsCredentials = TryLoadSettingsCredentials(searchedPaths);
        if (settingsCredentials is not null)
        {
            return settingsCredentials;
        }

        foreach (var userDataCandidate in GetCandidateUserDataPaths())
        {
            searchedPaths.Add(userDataCandidate);
            var userDataCredentials = TryLoadFileBackedCredentials(
                userDataCandidate,
                "user-data credentials",
                "local");
            if (userDataCredentials is not null)
            {
                return userDataCredentials;
            }
        }

        foreach (var bundledCandidate in GetCandidateBundledPaths())
        {
            searchedPaths.Add(bundledCandidate);
            var bundledCredentials = TryLoadFileBackedCredentials(
                bundledCandidate,
                "bundled credentials",
                "bundled");
            if (bundledCredentials is not null)
            {
                return bundledCredentials;
            }
        }

        // Reached only when no source produced a result. The joined list then shows every path and
        // settings outcome that was tried.
        var details = "No Google Drive OAuth client configuration was found because the app is missing the required OAuth client metadata. Searched: " + string.Join(", ", searchedPaths);
        AppLogger.WriteLog(details);
        return new ConnectionSettings(false, UnavailableMessage, null, null, null)
        {
            Details = details,
            SourceKind = "missing"
        };
    }

    /// <summary>
    /// Returns null on every failure so that the caller goes on to the file sources, and records
    /// the outcome in searchedPaths.
    /// </summary>
    private ConnectionSettings? TryLoadSettingsCredentials(List<string> searchedPaths)
    {
        if (_getCloudSyncSettings is null)
        {
            return null;
        }

        CloudSyncSettings settings;
        try
        {
            settings = _getCloudSyncSettings();
        }
        catch (Exception ex)
        {
            // A throwing settings getter does not stop the search; it is logged and treated like
            // any other missing source.
            AppLogger.LogException(ex, "Failed to load Google Drive OAuth settings from cloud-sync-settings.json");
            searchedPaths.Add("Settings:LoadFailed");
            return null;
        }

        // The null-conditional operator lets a null settings object count as incomplete. Trimming
        // keeps surrounding whitespace out of the returned id and secret.
        var clientId = settings?.OAuthClientId?.Trim();
        var clientSecret = settings?.OAuthClientSecret?.Trim();
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            searchedPaths.Add("Settings:Incomplete");
            return null;
        }

        var details = "Loaded Google Drive OAuth credentials from cloud-sync-settings.json";
        AppLogger.WriteLog(details);
        searchedPaths.Add("Settings:Available");
        // Unlike the file-backed results, this one carries the id and secret and leaves the path
        // null.
        return new ConnectionSettings(true, string.Empty, null, clientId, clientSecret)
        {
            Details = details,
            SourceKind = "settings"
        };
    }

    private IEnumerable<string> GetCandidateUserDataPaths()
    {
        // The case-insensitive set stops two support roots that differ only in letter case from
        // checking the same file twice.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var supportRoot in _supportFileLocator.SupportRoots())
        {
            var candidate = Path.Combine(supportRoot, ConfigDirectoryName, FileName);
            if (seenPaths.Add(candidate))
            {
                // The iterator is lazy, so the support roots are enumerated only when the earlier
                // sources failed, and it stops at the first hit.
                yield return candidate;
            }
        }
    }

    private IEnumerable<string> GetCandidateBundledPaths()
    {
        // The order is: the configured user data directory, then Config beside the executable,
        // then Config one directory above it.
        yield return Path.Combine(_userDataDirectory, FileName);
        yield return Path.Combine(AppContext.BaseDirectory, ConfigDirectoryName, FileName);
        yield return Path.Combine(AppContext.BaseDirectory, "..", ConfigDirectoryName, FileName);
    }

    /// <summary>
    /// The source value becomes both SourceKind and part of the log text; readyMessage becomes the
    /// status message only on success.
    /// </summary>
    private static ConnectionSettings? TryLoadFileBackedCredentials(string path, string source, string readyMessage)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var validation = TryReadOAuthClientJson(path);
        if (!validation.IsValid)
        {
            // The status stays unavailable, but the log and Details keep the path and the
            // validation reason for diagnosis.
            var invalidDetails = "Found Google Drive OAuth client file but could not read usable credentials from " + path + ": " + validation.Message;
            AppLogger.WriteLog(invalidDetails);
            return new ConnectionSettings(false, UnavailableMessage, null, null, null)
            {
                Details = invalidDetails,
                SourceKind = source
            };
        }

        var details = "Loaded Google Drive OAuth credentials from " + source + " " + path;
        AppLogger.WriteLog(details);
        return new ConnectionSettings(true, readyMessage, path, null, null)
        {
            Details = details,
            SourceKind = source
        };
    }

    private static CredentialValidation TryReadOAuthClientJson(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            // A service-account file is rejected either by its type field or by a top-level
            // client_email, even if it also has an installed or web section.
            if (root.TryGetProperty("type", out var typeProperty)
                && string.Equals(typeProperty.GetString(), "service_account", StringComparison.OrdinalIgnoreCase))
            {
                return new CredentialValidation(false, "service-account credentials are not supported for Cloud Sync.");
            }

            if (root.TryGetProperty("client_email", out _))
            {
                return new CredentialValidation(false, "top-level service-account client_email is not supported for Cloud Sync.");
            }

            // An installed section is checked first; a web section counts only if installed is
            // missing or incomplete.
            if (HasValidOAuthSection(root, "installed") || HasValidOAuthSection(root, "web"))
            {
                return new CredentialValidation(true, string.Empty);
            }

            return new CredentialValidation(false, "missing a usable native or web OAuth client configuration.");
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            return new CredentialValidation(false, ex.Message);
        }
    }

    private static bool HasValidOAuthSection(JsonElement root, string sectionName)
    {
        // The section has to be a JSON object. For example, "installed": "text" fails here without
        // throwing.
        if (!root.TryGetProperty(sectionName, out var section) || section.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Both values must be non-blank. A JSON null gives a null string and fails, so
        // {"client_id":"a","client_secret":""} is rejected.
        return section.TryGetProperty("client_id", out var clientId)
            && !string.IsNullOrWhiteSpace(clientId.GetString())
            && section.TryGetProperty("client_secret", out var clientSecret)
            && !string.IsNullOrWhiteSpace(clientSecret.GetString());
    }

    private sealed record CredentialValidation(bool IsValid, string Message);
}
