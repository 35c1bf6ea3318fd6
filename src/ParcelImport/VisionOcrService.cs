/*
 * Turns scanned lot documents (PDF, TIFF, PNG, JPEG) into lot records by running OCR on each file
 * and parsing the returned text. ParseFilesAsync first requires either a resolvable API key or a
 * license gate that allows cloud commands. It then calls RecognizeTextAsync for each file, which
 * goes straight to Google Vision when a key resolves and a Vision HttpClient was injected, and
 * otherwise goes through LicenseService. Recognized text is tried with LotFileImporter first and
 * ParcelTextParser second. The API key lives in one file under the data folder, DPAPI-protected
 * for the current user on Windows and as prefixed Base64 elsewhere, so LoadApiKey and SaveApiKey
 * must agree on both formats.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Checks;
using CloudSync2;
using CloudSyncDialogs;
using Core;
using LicenseGuard;
using Platform;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Models.Licensing;
using GalriNor.App.Services;
using GalriNor.App.Services.Licensing;
using GalriNor.App.Services.Parcel;

namespace ParcelImport;

public sealed class VisionOcrService
{
    /// <summary>
    /// Extra DPAPI entropy that SaveApiKey and LoadApiKey must both pass; changing these bytes
    /// makes every previously saved Windows key unreadable, and LoadApiKey then returns empty.
    /// </summary>
    private static readonly byte[] ProtectedKeyEntropy = Encoding.UTF8.GetBytes("GalriNor.GoogleVisionApiKey.v1");
    /// <summary>
    /// Case-insensitive, so "SCAN.PDF" passes. GetMimeType lowercases the extension itself, so the
    /// two stay in step; an extension added here without a GetMimeType case is sent as
    /// octet-stream.
    /// </summary>
    public static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
        ".tif",
        ".tiff",
        ".png",
        ".jpg",
        ".jpeg"
    };

    private readonly LotFileImporter _lotFileImporter;
    private readonly ParcelTextParser _parcelTextParser;
    /// <summary>
    /// May stay null; when it is, RecognizeTextAsync never calls Google directly even with a key,
    /// and every request goes through LicenseService.
    /// </summary>
    private readonly HttpClient? _visionHttpClient;
    private readonly OcrLicenseResolver _ocrLicenseResolver;
    private readonly LicenseService _licenseService;
    private readonly ILicenseGate _licenseGate;
    private readonly IPathProvider _pathProvider;

    /// <summary>
    /// Every dependency except ParcelTextParser is optional and defaulted here; the parser is
    /// always created fresh. The default LicenseGate is built on the same LicenseService instance,
    /// so both share its state.
    /// </summary>
    public VisionOcrService(
        LotFileImporter? lotFileImporter = null,
        HttpClient? visionHttpClient = null,
        OcrLicenseResolver? ocrLicenseResolver = null,
        LicenseService? licenseService = null,
        ILicenseGate? licenseGate = null,
        IPathProvider? pathProvider = null)
    {
        _lotFileImporter = lotFileImporter ?? new LotFileImporter();
        _parcelTextParser = new ParcelTextParser();
        _visionHttpClient = visionHttpClient;
        _ocrLicenseResolver = ocrLicenseResolver ?? new OcrLicenseResolver();
        _licenseService = licenseService ?? new LicenseService(null, null, null, null, null, null);
        _licenseGate = licenseGate ?? new LicenseGate(_licenseService, null, null);
        _pathProvider = pathProvider ?? new DataFolderLocator();
    }

    public OcrAuthorizationState GetAuthorizationState()
    {
        // The resolver learns only whether a non-blank key is saved on disk; a key passed to
        // ParseFilesAsync does not affect this result.
        return _ocrLicenseResolver.GetAuthorizationState(!string.IsNullOrWhiteSpace(LoadApiKey()));
    }

    /// <summary>
    /// Recomputed on each access, so a path provider that changes its folder also moves the key
    /// file.
    /// </summary>
    public string ApiKeyPath => Path.Combine(_pathProvider.GetPath(), AppConfig.GoogleVisionApiKeyFileName);

    public bool IsSupportedImage(string? path)
    {
        return !string.IsNullOrWhiteSpace(path)
            && SupportedExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// Blank entries are dropped silently and appear in neither list; a path that is missing or has
    /// an unsupported extension goes to rejectedPaths.
    /// </summary>
    public IReadOnlyList<string> FilterSupportedFiles(IEnumerable<string> paths, out IReadOnlyList<string> rejectedPaths)
    {
        List<string> accepted = [];
        List<string> rejected = [];

        foreach (string path in paths.Where(item => !string.IsNullOrWhiteSpace(item)))
        {
            if (File.Exists(path) && IsSupportedImage(path))
            {
                accepted.Add(path);
            }
            else
            {
                rejected.Add(path);
            }
        }

        rejectedPaths = rejected;
        // Only accepted paths are de-duplicated, ignoring case: ["a.png", "A.PNG"] yields one
        // accepted entry, while rejected keeps duplicates and their original order.
        return accepted.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns empty rather than throwing for every failure: no file, a blank file, a non-prefixed
    /// file on a non-Windows system, bad Base64, or DPAPI refusing to unprotect (for example data
    /// saved by another Windows user); exceptions are logged.
    /// </summary>
    public string LoadApiKey()
    {
        try
        {
            if (!File.Exists(ApiKeyPath))
            {
                return string.Empty;
            }

            string encoded = File.ReadAllText(ApiKeyPath).Trim();
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return string.Empty;
            }

            // Checked before the OS test, so a portable-format key still loads on Windows. This
            // branch does not trim the decoded key, unlike the DPAPI branch.
            if (encoded.StartsWith(AppConfig.GoogleVisionApiKeyPortablePrefix, StringComparison.Ordinal))
            {
                string portableEncoded = encoded[AppConfig.GoogleVisionApiKeyPortablePrefix.Length..];
                return Encoding.UTF8.GetString(Convert.FromBase64String(portableEncoded));
            }

            // ProtectedData works only on Windows, so a DPAPI-format file cannot be read here.
            if (!OperatingSystem.IsWindows())
            {
                return string.Empty;
            }

            byte[] protectedBytes = Convert.FromBase64String(encoded);
            byte[] utf8 = ProtectedData.Unprotect(protectedBytes, ProtectedKeyEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(utf8).Trim();
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "Unable to read the saved Google Vision API key.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Blank or null input deletes the key file instead of writing an empty one. The directory is
    /// created before either branch. Errors from creating it or deleting the file are outside the
    /// try and propagate unwrapped, while write errors are logged and rethrown as
    /// InvalidOperationException.
    /// </summary>
    public void SaveApiKey(string? value)
    {
        string normalized = (value ?? string.Empty).Trim();
        string? directory = Path.GetDirectoryName(ApiKeyPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            if (File.Exists(ApiKeyPath))
            {
                File.Delete(ApiKeyPath);
            }

            AppLogger.WriteLog("Cleared the saved Google Vision API key.");
            return;
        }

        try
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(normalized);
            // The format chosen here must match what LoadApiKey detects: on Windows the DPAPI
            // output as plain Base64, otherwise the portable prefix followed by Base64 of the
            // UTF-8 key.
            if (OperatingSystem.IsWindows())
            {
                byte[] protectedBytes = ProtectedData.Protect(inputBytes, ProtectedKeyEntropy, DataProtectionScope.CurrentUser);
                File.WriteAllText(ApiKeyPath, Convert.ToBase64String(protectedBytes));
            }
            else
            {
                File.WriteAllText(ApiKeyPath, AppConfig.GoogleVisionApiKeyPortablePrefix + Convert.ToBase64String(inputBytes));
            }

            AppLogger.WriteLog("Saved the Google Vision API key.");
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "Unable to save the Google Vision API key.");
            throw new InvalidOperationException("Unable to save the Google Vision API key to this device.", ex);
        }
    }

    /// <summary>
    /// Returns Failure without reading any file when the list is empty, or when no key resolves and
    /// the license state is uninitialized or blocks commands. Otherwise each file is processed on
    /// its own: per-file problems become warnings, and the overall result fails only if no records
    /// were recovered.
    /// </summary>
    public async Task<ImportFileParseResult> ParseFilesAsync(
        IReadOnlyList<string> filePaths,
        string? apiKey,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (filePaths.Count == 0)
        {
            return ImportFileParseResult.Failure("Choose at least one file before processing.", null);
        }

        // With no key, OCR has to go through the licensed service, so the license gate is
        // consulted before any file is read; when a key resolves, the gate is not checked at all.
        if (string.IsNullOrWhiteSpace(_ocrLicenseResolver.ResolveApiKey(apiKey, LoadApiKey)))
        {
            LicenseState licenseState = _licenseGate.CurrentState;
            if (!licenseState.IsInitialized || !licenseState.CanRunCommands)
            {
                // Falls back to a generic reason when the gate gives none, so the message always
                // carries an activation status line.
                string reason = string.IsNullOrWhiteSpace(licenseState.Reason)
                    ? "Licensed cloud services are not active."
                    : licenseState.Reason;
                string message = (OperatingSystem.IsAndroid() ? AppConfig.VisionApiKeyRequiredMessage : AppConfig.MobileApiKeyRequiredMessage)
                    + Environment.NewLine
                    + "Activation status: "
                    + reason
                    + Environment.NewLine
                    + "Use Settings to register this app again for this Android device.";
                AppLogger.WriteLog("OCR licensed proxy skipped because no licensed cloud state is active. Reason: " + reason);
                return ImportFileParseResult.Failure(message, null);
            }
        }
        List<ImportFileLotRecord> records = [];
        List<string> warnings = [];
        int index = 0;

        foreach (string sourcePath in filePaths)
        {
            // Checked before each file and outside the try, so cancellation between files escapes
            // as an exception instead of becoming a warning.
            cancellationToken.ThrowIfCancellationRequested();
            index++;
            progress?.Report($"Processing file {index} of {filePaths.Count}");

            if (!File.Exists(sourcePath))
            {
                warnings.Add(Path.GetFileName(sourcePath) + " was skipped because the file could not be found.");
                continue;
            }

            if (!IsSupportedImage(sourcePath))
            {
                warnings.Add(Path.GetFileName(sourcePath) + " was skipped because the file type is not supported for OCR.");
                continue;
            }

            try
            {
                // apiKey is passed through unchanged, and RecognizeTextAsync resolves it again
                // against the saved key for each file.
                OcrVisionResult ocrResult = await RecognizeTextAsync(sourcePath, apiKey, cancellationToken)
                    .ConfigureAwait(false);
                AppLogger.WriteLog($"OCR response received. source={sourcePath}; fullTextChars={ocrResult.Text?.Length ?? 0}; wordAnnotations={ocrResult.Words.Count}");
                // Plain-text lot formats are tried first on the full OCR text. Only if that fails
                // does ParcelTextParser get the whole result, including word boxes; those are
                // empty on the direct Google path, so the parser then has only text.
                ImportFileParseResult nonMdResult = _lotFileImporter.ParseText(ocrResult.Text ?? string.Empty, sourcePath);
                if (!nonMdResult.Succeeded)
                {
                    nonMdResult = _parcelTextParser.ParseLotDocument(ocrResult, sourcePath);
                }

                if (nonMdResult.Succeeded)
                {
                    records.AddRange(nonMdResult.Records.Select(record =>
                    {
                        // Records are cloned before SourcePath is set, so the parser's returned
                        // objects are left unmodified and each record names the file it came from.
                        ImportFileLotRecord updated = record.Clone();
                        updated.SourcePath = sourcePath;
                        return updated;
                    }));
                    warnings.AddRange(nonMdResult.Warnings);
                }
                else
                {
                    warnings.Add(Path.GetFileName(sourcePath) + " did not contain readable non-MD coordinate data: " + nonMdResult.Message);
                }
            }
            catch (HttpRequestException ex)
            {
                AppLogger.LogException(ex, $"OCR request failed before response validation: {sourcePath}");
                warnings.Add(Path.GetFileName(sourcePath) + " failed during OCR: " + ex.Message);
            }
            catch (TaskCanceledException)
            {
                // Also reached on HttpClient timeouts. The file is recorded as a warning and the
                // loop moves on; if the token itself was cancelled, the check at the top of the
                // next iteration ends the run.
                AppLogger.WriteLog($"OCR was cancelled or timed out: {sourcePath}");
                warnings.Add(Path.GetFileName(sourcePath) + " OCR was cancelled or timed out before completion.");
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, $"OCR processing failed: {sourcePath}");
                warnings.Add(Path.GetFileName(sourcePath) + " could not be read by OCR: " + ex.Message);
            }
        }

        return records.Count == 0
            ? ImportFileParseResult.Failure("OCR could not recover any lot records.", warnings)
            : ImportFileParseResult.FromRecords(records, warnings);
    }

    /// <summary>
    /// Convenience overload: an empty key leaves resolution to the resolver and the saved key.
    /// </summary>
    public Task<OcrVisionResult> RecognizeTextAsync(string filePath, CancellationToken cancellationToken = default)
    {
        return RecognizeTextAsync(filePath, string.Empty, cancellationToken);
    }

    public async Task<OcrVisionResult> RecognizeTextAsync(string filePath, string? apiKey, CancellationToken cancellationToken = default)
    {
        byte[] fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
        string resolvedApiKey = _ocrLicenseResolver.ResolveApiKey(apiKey, LoadApiKey);
        AppLogger.WriteLog(
            "OCR request starting. "
            + $"source={filePath}; bytes={fileBytes.Length}; provider={(string.IsNullOrWhiteSpace(resolvedApiKey) ? "licensed-token-proxy" : "byok-api-key")}."
            + " route="
            + (string.IsNullOrWhiteSpace(resolvedApiKey) ? "license-service" : "google-vision"));

        // Both conditions are needed for the direct route; a resolved key with no injected
        // HttpClient still falls through to the licensed service, which is not given the key.
        if (!string.IsNullOrWhiteSpace(resolvedApiKey) && _visionHttpClient is not null)
        {
            return await ExtractTextWithGoogleVisionAsync(fileBytes, filePath, resolvedApiKey, cancellationToken).ConfigureAwait(false);
        }

        GoogleVisionOcrResponse ocrResponse = await _licenseService.RecognizeTextAsync(
            fileBytes,
            GetMimeType(filePath),
            Path.GetFileName(filePath),
            cancellationToken).ConfigureAwait(false);

        // Copies the service's word boxes into OcrVisionWord, so callers see the same type from
        // both routes.
        return new OcrVisionResult(
            ocrResponse.Text,
            ocrResponse.Words
                .Select(word => new OcrVisionWord(word.Text, word.Left, word.Top, word.Right, word.Bottom))
                .ToList());
    }

    /// <summary>
    /// Sends the whole file inline as Base64 to Vision's files:annotate with document text
    /// detection and an English language hint, then reads only the first response's
    /// fullTextAnnotation.text.
    /// </summary>
    private async Task<OcrVisionResult> ExtractTextWithGoogleVisionAsync(byte[] fileBytes, string filePath, string apiKey, CancellationToken cancellationToken)
    {
        string base64 = Convert.ToBase64String(fileBytes);
        // The key is escaped because it goes into the query string.
        Uri endpoint = new($"https://vision.googleapis.com/v1/files:annotate?key={Uri.EscapeDataString(apiKey)}");

        var payload = new
        {
            requests = new[]
            {
                new
                {
                    inputConfig = new
                    {
                        content = base64
                    },
                    features = new[]
                    {
                        new
                        {
                            type = "DOCUMENT_TEXT_DETECTION"
                        }
                    },
                    imageContext = new
                    {
                        languageHints = new[] { "en" }
                    }
                }
            }
        };

        string requestJson = System.Text.Json.JsonSerializer.Serialize<object>(payload);
        using var content = new StringContent(requestJson, Encoding.UTF8, AppConfig.JsonContentType);

        using HttpResponseMessage response = await _visionHttpClient!.PostAsync(endpoint, content, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which ParseFilesAsync turns into a
        // per-file warning.
        response.EnsureSuccessStatusCode();

        string responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using JsonDocument document = JsonDocument.Parse(responseText);

        // GetProperty throws if "responses" is absent. An empty array yields a default element
        // whose kind is Undefined, so the check below leaves text empty instead of failing.
        var responses = document.RootElement.GetProperty("responses");
        var first = responses.EnumerateArray().FirstOrDefault();

        string text = string.Empty;
        if (first.ValueKind == System.Text.Json.JsonValueKind.Object
            && first.TryGetProperty("fullTextAnnotation", out var fullTextAnnotation)
            && fullTextAnnotation.TryGetProperty("text", out var textNode))
        {
            text = textNode.GetString() ?? string.Empty;
        }

        // Word boxes are not extracted on this route, so Words is always empty here.
        return new OcrVisionResult(text, Array.Empty<OcrVisionWord>());
    }

    /// <summary>
    /// Unknown extensions map to octet-stream. ParseFilesAsync filters with IsSupportedImage first,
    /// so on that path every file matches one of the named cases.
    /// </summary>
    private static string GetMimeType(string filePath)
    {
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => AppConfig.PdfMimeType,
            ".tif" => AppConfig.TiffMimeType,
            ".tiff" => AppConfig.TiffMimeType,
            ".png" => AppConfig.PngMimeType,
            ".jpg" => AppConfig.JpegMimeType,
            ".jpeg" => AppConfig.JpegMimeType,
            _ => AppConfig.OctetStreamMimeType
        };
    }
}
