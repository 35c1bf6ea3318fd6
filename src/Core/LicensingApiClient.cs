/*
 * Sends licensing, subscription and OCR requests from the app to an HTTP backend as JSON and turns
 * the replies into typed response objects. The constructor fixes one HttpClient and one base URL,
 * and every call shares them. Each public method builds a request object from its arguments, posts
 * it to a path under that base URL, checks the status, then reads the JSON body. Failure statuses
 * go to EnsureSuccessOrBackendMessageAsync, which pulls an "error" or "code" string from the body,
 * maps it to readable text and throws InvalidOperationException. The license calls let 403
 * through, and activation also lets 409 through, so those bodies come back as results rather than
 * exceptions.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalriNor.App.Services.Licensing;

namespace Core;

public sealed class LicensingApiClient
{
    private const string ProductionWorkerBaseUrl = "https://api-prod.licensing.example";
    private const string DevelopmentWorkerBaseUrl = "https://api-dev.licensing.example";

    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, though the JsonPropertyName
    /// attributes below fix the written names anyway. The options are static so every call uses the
    /// same settings and cached metadata.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly string _backendBaseUrl;

    public LicensingApiClient(HttpClient? httpClient = null, string? explicitBackendBaseUrl = null)
    {
        // A caller-supplied client is used as is, keeping its own timeout and handlers; otherwise
        // a new one with a 120-second timeout is created.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        // Resolved once here; every request URL is formed by appending a path to this value.
        _backendBaseUrl = ResolveBackendBaseUrl(explicitBackendBaseUrl);
    }

    /// <summary>
    /// Exposes the resolved base URL so callers can see which backend the requests go to.
    /// </summary>
    public string BackendBaseUrl => _backendBaseUrl;

    /// <summary>
    /// Sends the email plus the device identity to /license/validate and returns the backend's
    /// answer as a LicenseRecoveryResponse.
    /// </summary>
    public async Task<LicenseRecoveryResponse> LookupLicenseAsync(
        string email,
        string deviceIdHash,
        string platform,
        string appVersion,
        HardwareProfile? hardwareSignals = null,
        CancellationToken cancellationToken = default)
    {
        var request = new DeviceLookupRequest
        {
            Email = email,
            DeviceIdHash = deviceIdHash,
            Platform = platform,
            AppVersion = appVersion,
            HardwareSignals = HardwareSignalsDto.FromSignals(hardwareSignals)
        };

        using var response = await _httpClient.PostAsJsonAsync(
            $"{_backendBaseUrl}/license/validate",
            request,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        // A 403 is treated as a normal answer whose body is read below, so a refused license
        // reaches the caller as data. Any other non-success status goes to the error helper, which
        // throws.
        if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Forbidden)
        {
            await EnsureSuccessOrBackendMessageAsync(response, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("License validation returned an empty response.");
        }

        // The body being the JSON literal null makes this return null, and that case becomes an
        // inactive result with error "invalid_response".
        var payload = await response.Content.ReadFromJsonAsync<LicenseRecoveryResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return payload ?? new LicenseRecoveryResponse
        {
            Active = false,
            Message = "License validation returned an empty response.",
            Error = "invalid_response",
        };
    }

    /// <summary>
    /// Same endpoint and status handling as LookupLicenseAsync, but it also sends the stored device
    /// token and reads the reply as a ValidateLicenseResponse.
    /// </summary>
    public async Task<ValidateLicenseResponse> ValidateLicenseAsync(
        string deviceIdHash,
        string platform,
        string? deviceToken,
        string email,
        string appVersion,
        HardwareProfile? hardwareSignals = null,
        CancellationToken cancellationToken = default)
    {
        var request = new ValidateLicenseRequest
        {
            DeviceIdHash = deviceIdHash,
            Platform = platform,
            DeviceToken = deviceToken,
            Email = email,
            AppVersion = appVersion,
            HardwareSignals = HardwareSignalsDto.FromSignals(hardwareSignals)
        };

        using var response = await _httpClient.PostAsJsonAsync(
            $"{_backendBaseUrl}/license/validate",
            request,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Forbidden)
        {
            await EnsureSuccessOrBackendMessageAsync(response, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("License validation returned an empty response.");
        }

        var payload = await response.Content.ReadFromJsonAsync<ValidateLicenseResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return payload ?? new ValidateLicenseResponse
        {
            Active = false,
            Message = "License validation returned an empty response.",
            Error = "invalid_response",
        };
    }

    /// <summary>
    /// Posts a proof document to /license/standalone/proof to activate this device and returns the
    /// backend's verdict.
    /// </summary>
    public async Task<LicenseRecoveryResponse> ActivateDeviceAsync(
        string deviceIdHash,
        string platform,
        string appVersion,
        HardwareProfile hardwareSignals,
        string proofJson,
        string? deviceToken = null,
        CancellationToken cancellationToken = default)
    {
        JsonElement proofElement;
        // The proof is parsed first so that it is embedded in the request as a JSON value rather
        // than as an escaped string.
        try
        {
            using var proofDocument = JsonDocument.Parse(proofJson);
            // Clone is required because the document is disposed when the using block ends, after
            // which its RootElement can no longer be read.
            proofElement = proofDocument.RootElement.Clone();
        }
        catch (JsonException)
        {
            // An unparseable proof never reaches the network; the caller gets a failure result
            // instead of an exception.
            return new LicenseRecoveryResponse
            {
                Active = false,
                Recover = "already_active",
                Error = "missing_or_invalid_proof",
                Message = "The activation proof could not be parsed."
            };
        }

        var request = new DeviceActivationRequest
        {
            DeviceIdHash = deviceIdHash,
            Platform = platform,
            AppVersion = appVersion,
            HardwareSignals = HardwareSignalsDto.FromSignals(hardwareSignals),
            Proof = proofElement,
            DeviceToken = string.IsNullOrWhiteSpace(deviceToken) ? null : deviceToken
        };

        using var response = await _httpClient.PostAsJsonAsync(
            $"{_backendBaseUrl}/license/standalone/proof",
            request,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        // Besides 403, a 409 is also read as a response body, so conflict outcomes reach the
        // caller as data.
        if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Forbidden && response.StatusCode != System.Net.HttpStatusCode.Conflict)
        {
            await EnsureSuccessOrBackendMessageAsync(response, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("License validation failed.");
        }

        var payload = await response.Content.ReadFromJsonAsync<LicenseRecoveryResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        // Covers a body that is the JSON literal null.
        return payload ?? new LicenseRecoveryResponse
        {
            Active = false,
            Recover = "already_active",
            Error = "invalid_response"
        };
    }

    /// <summary>
    /// Posts to /subscription/void_conflict. Unlike the license calls, every non-success status
    /// throws here, 403 included.
    /// </summary>
    public async Task<SubscriptionActionResponse> DeactivateSubscriptionAsync(
        string deviceIdHash,
        string platform,
        string? deviceToken,
        string email,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var request = new SubscriptionActionRequest
        {
            DeviceIdHash = deviceIdHash,
            Platform = platform,
            DeviceToken = deviceToken,
            Email = email,
            AppVersion = appVersion
        };

        using var response = await _httpClient.PostAsJsonAsync(
            $"{_backendBaseUrl}/subscription/void_conflict",
            request,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        // Returns only on a 2xx status; otherwise throws with the backend's mapped message.
        await EnsureSuccessOrBackendMessageAsync(response, cancellationToken).ConfigureAwait(false);

        var payload = await response.Content.ReadFromJsonAsync<SubscriptionActionResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return payload!;
    }

    /// <summary>
    /// Sends the same request shape to the same path as DeactivateSubscriptionAsync, with the same
    /// status handling.
    /// </summary>
    public async Task<SubscriptionActionResponse> RequestSubscriptionActionAsync(
        string deviceIdHash,
        string platform,
        string? deviceToken,
        string email,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var request = new SubscriptionActionRequest
        {
            DeviceIdHash = deviceIdHash,
            Platform = platform,
            DeviceToken = deviceToken,
            Email = email,
            AppVersion = appVersion
        };

        using var response = await _httpClient.PostAsJsonAsync(
            $"{_backendBaseUrl}/subscription/void_conflict",
            request,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        await EnsureSuccessOrBackendMessageAsync(response, cancellationToken).ConfigureAwait(false);

        var payload = await response.Content.ReadFromJsonAsync<SubscriptionActionResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return payload!;
    }

    /// <summary>
    /// Creates a subscription for a license key and plan, tagging each call with a fresh request id
    /// and timestamp.
    /// </summary>
    public async Task<CreateSubscriptionResponse> CreateSubscriptionAsync(
        string licenseKey,
        string machineId,
        string platform,
        string planCode,
        string appVersion,
        string? organization = null,
        CancellationToken cancellationToken = default)
    {
        // A new GUID per call in "D" form (hyphenated hex). The same id goes in the body and in
        // the mutationRequestId query parameter.
        var requestId = Guid.NewGuid().ToString("D");
        // Round-trip "O" format of the UTC time, which carries a +00:00 offset.
        var requestTimestampUtc = DateTimeOffset.UtcNow.ToString("O");

        var request = new CreateSubscriptionRequest
        {
            LicenseKey = licenseKey,
            MachineId = machineId,
            Platform = platform,
            PlanCode = planCode,
            AppVersion = appVersion,
            Organization = string.IsNullOrWhiteSpace(organization) ? null : organization.Trim(),
            RequestId = requestId,
            RequestTimestampUtc = requestTimestampUtc
        };

        // The ts value is a second clock read in Unix milliseconds, so it can differ slightly from
        // requestTimestampUtc. Both query values are URL-escaped.
        var mutationUrl = $"{_backendBaseUrl}/license/subscription/create?mutationRequestId={Uri.EscapeDataString(requestId)}&ts={Uri.EscapeDataString(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString())}";
        // A request message is built by hand so headers can be set for this call alone without
        // changing the shared client's defaults.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, mutationUrl);
        httpRequest.Content = JsonContent.Create(request, options: JsonOptions);
        httpRequest.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
        };
        httpRequest.Headers.Pragma.ParseAdd("no-cache");

        using var response = await _httpClient.SendAsync(
            httpRequest,
            cancellationToken).ConfigureAwait(false);

        await EnsureSuccessOrBackendMessageAsync(response, cancellationToken).ConfigureAwait(false);

        var payload = await response.Content.ReadFromJsonAsync<CreateSubscriptionResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return payload!;
    }

    /// <summary>
    /// Sends an image for text recognition through the backend's /license/google-vision/ocr path
    /// and returns the parsed result.
    /// </summary>
    public async Task<GoogleVisionOcrResponse> ReadTextWithGoogleVisionAsync(
        string deviceIdHash,
        string platform,
        string? deviceToken,
        string imageBase64,
        string mimeType,
        string fileName,
        IReadOnlyList<string>? languageHints = null,
        CancellationToken cancellationToken = default)
    {
        // The image travels as base64 text inside the JSON body, so the payload is about a third
        // larger than the raw bytes.
        var request = new GoogleVisionOcrRequest
        {
            DeviceIdHash = deviceIdHash,
            Platform = platform,
            DeviceToken = deviceToken,
            Email = null,
            AppVersion = null,
            ImageBase64 = imageBase64,
            MimeType = mimeType,
            FileName = fileName,
            LanguageHints = languageHints ?? Array.Empty<string>()
        };

        using var response = await _httpClient.PostAsJsonAsync(
            $"{_backendBaseUrl}/license/google-vision/ocr",
            request,
            JsonOptions,
            cancellationToken).ConfigureAwait(false);

        await EnsureSuccessOrBackendMessageAsync(response, cancellationToken).ConfigureAwait(false);

        var payload = await response.Content.ReadFromJsonAsync<GoogleVisionOcrResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return payload!;
    }

    /// <summary>
    /// Returns true only for a 2xx reply from /health; a non-success status gives false, but
    /// network failures and timeouts from GetAsync propagate as exceptions.
    /// </summary>
    public async Task<bool> IsServiceReachableAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{_backendBaseUrl}/health", cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Returns silently on 2xx and throws on every other status. The message is the mapped backend
    /// code if there is one, else the raw body, else the reason phrase. For example, a 400 with
    /// {"error":"invalid_key"} throws "The license key is invalid.", and a 502 with an empty body
    /// throws "Backend request failed with HTTP 502: " followed by the server's reason phrase.
    /// </summary>
    private static async Task EnsureSuccessOrBackendMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var message = TryExtractBackendMessage(body);
        if (!string.IsNullOrWhiteSpace(message))
        {
            throw new InvalidOperationException(message);
        }

        var fallback = string.IsNullOrWhiteSpace(body)
            ? response.ReasonPhrase
            : body;

        throw new InvalidOperationException($"Backend request failed with HTTP {(int)response.StatusCode}: {fallback}");
    }

    /// <summary>
    /// Returns null for a blank body, a body that is not a JSON object, or a body that is not valid
    /// JSON, such as an HTML error page, which makes the caller fall back to the raw text.
    /// </summary>
    private static string? TryExtractBackendMessage(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // "error" wins over "code". An "error" property that is missing, not a string or blank
            // falls through to "code".
            if (TryGetStringProperty(document.RootElement, "error", out var errorValue))
            {
                return MapBackendError(errorValue);
            }

            if (TryGetStringProperty(document.RootElement, "code", out var codeValue))
            {
                return MapBackendError(codeValue);
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Trims the value and turns the four known codes into sentences. Any other code is returned
    /// trimmed but otherwise unchanged, so "rate_limited" stays "rate_limited".
    /// </summary>
    private static string MapBackendError(string? value) =>
        (value?.Trim() ?? string.Empty) switch
        {
            "missing_proof_payload" => "The proof payload was missing.",
            "missing_or_invalid_proof" => "The proof verification failed.",
            "invalid_key" => "The license key is invalid.",
            "email_required" => "An email address is required.",
            var other => other
        };

    /// <summary>
    /// True only when the property exists, is a JSON string and is not blank, with the value
    /// trimmed. The name lookup is case-sensitive, so "Error" does not match "error".
    /// </summary>
    private static bool TryGetStringProperty(JsonElement element, string propertyName, out string value)
    {
        // An out parameter must be assigned on every path; null! satisfies the compiler, and
        // callers read the value only after a true result.
        value = null!;

        if (!element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        if (property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var candidate = property.GetString();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        value = candidate.Trim();
        return true;
    }

    private static string ResolveBackendBaseUrl(string? explicitBackendBaseUrl)
    {
        if (!string.IsNullOrWhiteSpace(explicitBackendBaseUrl))
        {
            return explicitBackendBaseUrl.Trim().TrimEnd('/');
        }

        return ProductionWorkerBaseUrl;
    }

    /// <summary>
    /// Wire shape for /license/validate with a device token. DeviceToken and AppVersion default to
    /// empty strings, but assigning null writes JSON null.
    /// </summary>
    public sealed class ValidateLicenseRequest
    {
        [JsonPropertyName("deviceIdHash")]
        public string DeviceIdHash { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("deviceToken")]
        public string? DeviceToken { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("appVersion")]
        public string? AppVersion { get; set; } = string.Empty;

        [JsonPropertyName("hardwareSignals")]
        public HardwareSignalsDto? HardwareSignals { get; set; }
    }

    /// <summary>
    /// Wire shape for the email-based lookup; it posts to the same path as ValidateLicenseRequest.
    /// </summary>
    public sealed class DeviceLookupRequest
    {
        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("deviceIdHash")]
        public string DeviceIdHash { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;

        [JsonPropertyName("hardwareSignals")]
        public HardwareSignalsDto? HardwareSignals { get; set; }
    }

    /// <summary>
    /// Proof is a JsonElement, so it is written as the raw JSON value parsed in ActivateDeviceAsync
    /// rather than as a quoted string.
    /// </summary>
    public sealed class DeviceActivationRequest
    {
        [JsonPropertyName("deviceIdHash")]
        public string DeviceIdHash { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("deviceToken")]
        public string? DeviceToken { get; set; }

        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;

        [JsonPropertyName("hardwareSignals")]
        public HardwareSignalsDto? HardwareSignals { get; set; }

        [JsonPropertyName("proof")]
        public JsonElement Proof { get; set; }
    }

    /// <summary>
    /// Shared wire shape for both subscription calls that post to /subscription/void_conflict.
    /// </summary>
    public sealed class SubscriptionActionRequest
    {
        [JsonPropertyName("deviceIdHash")]
        public string DeviceIdHash { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("deviceToken")]
        public string? DeviceToken { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// RequestId and RequestTimestampUtc are filled per call by CreateSubscriptionAsync.
    /// </summary>
    public sealed class CreateSubscriptionRequest
    {
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("machineId")]
        public string MachineId { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("planCode")]
        public string PlanCode { get; set; } = string.Empty;

        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;

        [JsonPropertyName("organization")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Organization { get; set; }

        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = string.Empty;

        [JsonPropertyName("requestTimestampUtc")]
        public string RequestTimestampUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Wire form of the hardware profile, sent only when FromSignals finds at least one signal.
    /// </summary>
    public sealed class HardwareSignalsDto
    {
        [JsonPropertyName("uuid")]
        public string? Uuid { get; set; }

        [JsonPropertyName("board")]
        public string? Board { get; set; }

        [JsonPropertyName("disk")]
        public string? Disk { get; set; }

        public static HardwareSignalsDto? FromSignals(HardwareProfile? signals)
        {
            // A profile with only some signals set is still sent, with the missing ones as null.
            // An empty string counts as present, because only null is tested.
            if (signals is null || (signals.Uuid is null && signals.Board is null && signals.Disk is null))
            {
                return null;
            }

            return new HardwareSignalsDto
            {
                Uuid = signals.Uuid,
                Board = signals.Board,
                Disk = signals.Disk
            };
        }
    }

    /// <summary>
    /// Wire shape for the OCR request; it carries device identity alongside the encoded image.
    /// </summary>
    public sealed class GoogleVisionOcrRequest
    {
        [JsonPropertyName("deviceIdHash")]
        public string DeviceIdHash { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("deviceToken")]
        public string? DeviceToken { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("appVersion")]
        public string? AppVersion { get; set; }

        [JsonPropertyName("imageBase64")]
        public string ImageBase64 { get; set; } = string.Empty;

        [JsonPropertyName("mimeType")]
        public string MimeType { get; set; } = string.Empty;

        [JsonPropertyName("fileName")]
        public string FileName { get; set; } = string.Empty;

        [JsonPropertyName("languageHints")]
        public IReadOnlyList<string> LanguageHints { get; set; } = Array.Empty<string>();
    }
}
