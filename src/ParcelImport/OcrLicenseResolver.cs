/*
 * Finds the API key for OCR requests and picks the authorization state. Keys are tried in order:
 * the caller's stored key, a profile callback, then environment variables. Only the async path
 * then asks a licensing backend, using a device token and hardware hash read from a
 * DPAPI-protected file in the user's roaming app data. The backend base URL comes from that file,
 * an environment variable, a machine-wide file, or a built-in default. Errors while reading the
 * licence or calling the backend end as an empty string, not an exception.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GalriNor.App.Services.Parcel;

namespace ParcelImport;

public sealed class OcrLicenseResolver
{
    /// <summary>
    /// Extra entropy for ProtectedData.Unprotect. It must match the bytes used when the file was
    /// protected, or Unprotect throws and the read returns false.
    /// </summary>
    private static readonly byte[] EntropyBytes = Encoding.UTF8.GetBytes("GalriNorLicensing.v1");
    /// <summary>
    /// Read in this order by ResolveFirstNonEmptyApiKey, where the first non-blank value wins.
    /// </summary>
    private static readonly string[] BackendEnvironmentVariableNames =
    {
        "SELTANO_BACKEND_URL",
        "SELTANO_LICENSING_BACKEND_URL"
    };

    private const int DefaultMonthlyUploadLimit = 2;
    private const string DefaultBackendBaseUrl = "https://licensing-service.example";

    /// <summary>
    /// Shape of the decrypted JSON, bound with case-insensitive property names. A Kind of 2 is the
    /// only value that leads to a backend request.
    /// </summary>
    private sealed class StoredLicense
    {
        public int Kind { get; set; }
        public string? HardwareIdHash { get; set; }
        public string? DeviceToken { get; set; }
        public string? BackendBaseUrl { get; set; }
    }

    /// <summary>
    /// Always false here, so GetAuthorizationState always returns StandaloneWorkerManaged.
    /// </summary>
    public bool IsDevelopmentOverrideEnabled => false;

    public OcrAuthorizationState GetAuthorizationState(bool isEntitled)
    {
        if (IsDevelopmentOverrideEnabled)
        {
            return OcrAuthorizationState.DevelopmentEnabled;
        }

        return OcrAuthorizationState.StandaloneWorkerManaged;
    }

    /// <summary>
    /// Uses only local sources and never calls the network. It returns an empty string when nothing
    /// is found.
    /// </summary>
    public string ResolveApiKey(string? storedKey, Func<string?>? profileResolver)
    {
        string? apiKey = ResolveFirstNonEmptyApiKey(storedKey, profileResolver);
        return string.IsNullOrWhiteSpace(apiKey) ? string.Empty : apiKey!;
    }

    /// <summary>
    /// The backend is contacted only when every local source is empty, so a usable stored key
    /// avoids any HTTP call.
    /// </summary>
    public async Task<string> ResolveApiKeyAsync(string? storedKey, Func<string?>? profileResolver, HttpClient httpClient, int reportType, System.Threading.CancellationToken cancellationToken = default)
    {
        string? apiKey = ResolveFirstNonEmptyApiKey(storedKey, profileResolver);
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            return apiKey!;
        }

        string? standaloneKey = await TryResolveStandaloneWorkerApiKeyAsync(httpClient, reportType, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(standaloneKey))
        {
            return standaloneKey!;
        }

        return string.Empty;
    }

    /// <summary>
    /// Stored and profile values are trimmed and skipped if they are placeholders. For example, "
    /// your_api_key_here " falls through to the profile. The profile callback runs only when the
    /// stored key fails. Environment values are not checked against placeholders.
    /// </summary>
    private static string ResolveFirstNonEmptyApiKey(string? storedKey, Func<string?>? profileResolver)
    {
        string storedCandidate = (storedKey ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(storedCandidate) && !IsPlaceholderApiKey(storedCandidate))
        {
            return storedCandidate!;
        }

        string? profileKey = profileResolver?.Invoke();
        string profileCandidate = (profileKey ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(profileCandidate) && !IsPlaceholderApiKey(profileCandidate))
        {
            return profileCandidate!;
        }

        foreach (string envName in BackendEnvironmentVariableNames)
        {
            string? envKey = Environment.GetEnvironmentVariable(envName);
            if (!string.IsNullOrWhiteSpace(envKey))
            {
                // Trimmed on return, while the blank check above looks at the raw value.
                return envKey!.Trim();
            }
        }

        return string.Empty;
    }

    private static async Task<string> TryResolveStandaloneWorkerApiKeyAsync(HttpClient httpClient, int reportType, System.Threading.CancellationToken cancellationToken)
    {
        if (!TryReadStoredLicenseState(out StoredLicense? storedState) || storedState == null)
        {
            return string.Empty;
        }

        // The request needs Kind 2 plus a non-blank token and hash; otherwise it is skipped
        // without any HTTP call.
        if (storedState.Kind != 2 ||
            string.IsNullOrWhiteSpace(storedState.DeviceToken) ||
            string.IsNullOrWhiteSpace(storedState.HardwareIdHash))
        {
            return string.Empty;
        }

        string baseUrl = ResolveStoredBackendBaseUrl(storedState);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return string.Empty;
        }

        try
        {
            // TrimEnd('/') keeps a base URL ending in '/' from producing a double slash before
            // "api".
            Uri endpoint = new Uri(baseUrl.TrimEnd('/') + "/api/aged-ai/key");
            // reportType is clamped to at least 1, so 0 or -3 is sent as 1.
            string payload = JsonSerializer.Serialize(new
            {
                accessToken = storedState.DeviceToken,
                hardwareIdHash = storedState.HardwareIdHash,
                reportType = Math.Max(1, reportType)
            });
            using StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await httpClient.PostAsync(endpoint, content, cancellationToken).ConfigureAwait(false);
            // The body is read before the status is checked. A non-success status or a blank body
            // gives an empty string.
            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(json))
            {
                return string.Empty;
            }

            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // Property names are tried in this order. A missing, non-string or blank value moves
            // on to the next name.
            return TryGetTrimmedString(root, "apiKey") ?? TryGetTrimmedString(root, "key") ?? TryGetTrimmedString(root, "OPENAI_API_KEY") ?? string.Empty;
        }
        catch
        {
        }

        // Reached after any exception, including an invalid URI, a network error, malformed JSON
        // or cancellation, because the bare catch swallows them all.
        return string.Empty;
    }

    /// <summary>
    /// DPAPI is Windows-only, so on other systems this returns false at once.
    /// </summary>
    private static bool TryReadStoredLicenseState(out StoredLicense? state)
    {
        state = null;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GalriNorLicensingSettingsNames.FolderName, GalriNorLicensingSettingsNames.StateFileName);
            if (!File.Exists(path))
            {
                return false;
            }

            string encodedPayload = File.ReadAllText(path).Trim();
            if (string.IsNullOrWhiteSpace(encodedPayload))
            {
                return false;
            }

            // Invalid Base64 throws FormatException, which the catch turns into false.
            byte[] protectedPayload = Convert.FromBase64String(encodedPayload);
            // CurrentUser scope means only the same Windows user account can decrypt the file.
            byte[] payloadBytes = ProtectedData.Unprotect(protectedPayload, EntropyBytes, DataProtectionScope.CurrentUser);
            string json = Encoding.UTF8.GetString(payloadBytes);
            state = JsonSerializer.Deserialize<StoredLicense>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // A JSON body of null deserializes to null and yields false.
            return state != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Precedence is the licence's own URL, the environment variable, the machine-wide file under
    /// CommonApplicationData, then DefaultBackendBaseUrl. Errors reading the file are ignored and
    /// fall through to the default.
    /// </summary>
    private static string ResolveStoredBackendBaseUrl(StoredLicense state)
    {
        if (!string.IsNullOrWhiteSpace(state.BackendBaseUrl))
        {
            return state.BackendBaseUrl!.Trim();
        }

        string? environmentValue = Environment.GetEnvironmentVariable(GalriNorLicensingSettingsNames.BackendBaseUrlEnvironmentVariableName);
        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return environmentValue!.Trim();
        }

        try
        {
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GalriNorLicensingSettingsNames.FolderName, GalriNorLicensingSettingsNames.DirectoryName, GalriNorLicensingSettingsNames.BackendBaseUrlFileName);
            if (File.Exists(filePath))
            {
                string fileValue = File.ReadAllText(filePath).Trim();
                if (!string.IsNullOrWhiteSpace(fileValue))
                {
                    return fileValue;
                }
            }
        }
        catch
        {
        }

        return DefaultBackendBaseUrl;
    }

    /// <summary>
    /// Returning null instead of an empty string lets the caller's ?? chain try the next name.
    /// </summary>
    private static string? TryGetTrimmedString(JsonElement root, string propertyName)
    {
        if (root.TryGetProperty(propertyName, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String)
        {
            string text = value.GetString() ?? string.Empty;
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        return null;
    }

    /// <summary>
    /// Blank input is not a placeholder. The match ignores case and surrounding whitespace. The
    /// last entry equals DevelopmentEnabled's ApiKeyStatus text, so that text is never taken as a
    /// key.
    /// </summary>
    private static bool IsPlaceholderApiKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string candidate = value.Trim();
        return string.Equals(candidate, "your_api_key_here", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(candidate, "your-api-key-here", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(candidate, "your api key here", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(candidate, "Environment API key will be used if present", StringComparison.OrdinalIgnoreCase);
    }
}
