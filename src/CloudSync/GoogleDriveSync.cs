/*
 * Connects the app to Google Drive through the desktop OAuth flow and keeps the resulting token in
 * a local file store. GetAuthState reads the client configuration, and GetCredentialAsync turns it
 * into a GoogleAuthorizationCodeFlow backed by the nested FileDataStore. Both AuthenticateAsync
 * and RefreshAsync check the configuration, obtain a credential and read the account email to
 * build a MailSettings result. AuthenticateAsync only reuses a saved token, while RefreshAsync may
 * open the browser consent flow. RevokeAsync empties the token directory, so the next
 * AuthenticateAsync reports that no token is saved.
 */
using CloudSync2;
using Core;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using LicenseGuard;
using Newtonsoft.Json;
using Platform;
using GalriNor.App.Models;
using System.Security.Cryptography;
using System.Text;

namespace CloudSync;

/// <summary>
/// Provider Google Drive con OAuth desktop.
/// </summary>
public sealed class GoogleDriveSync : IGoogleAuthService
{
    /// <summary>
    /// Serves both as the user key given to the OAuth flow and as the base of the token file name,
    /// so GetFilePath maps it to "&lt;root&gt;/seltano.json"; changing it orphans existing saved
    /// tokens.
    /// </summary>
    private const string TokenKeyName = "seltano";

    // Scope minimo: solo i file creati o aperti dall'app.
    private static readonly string[] Scopes = { DriveService.Scope.DriveFile };
    private readonly IWorkspaceProvider _settingsProvider;
    private readonly ILicenseCodeSender _urlOpener;
    private readonly FileDataStore _dataStore;

    /// <summary>
    /// Inizializza un provider Google Drive usando impostazioni da infrastruttura centralizzata.
    /// </summary>
    public GoogleDriveSync(
        IWorkspaceProvider? settingsProvider = null,
        ILicenseCodeSender? urlOpener = null)
    {
        // Without an injected provider, the locator gets a delegate that loads the CloudSync
        // section from a new SettingsStore.
        _settingsProvider = settingsProvider ?? new CloudCredentialLocator(null, null, null, () =>
            new SettingsStore().Load().CloudSync);
        _urlOpener = urlOpener ?? new ShellOpener();
        // The store points at UserDataDirectory/Secrets/GoogleDriveToken; the directory is only
        // created on the first write.
        _dataStore = new FileDataStore(GetTokenStorePath());
    }

    public ConnectionSettings GetAuthState()
    {
        return _settingsProvider.GetCurrentStatus();
    }

    /// <summary>
    /// Never starts the interactive flow: with no saved token it returns early rather than
    /// prompting the user.
    /// </summary>
    public async Task<MailSettings> AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        var validation = GetAuthState();
        if (!validation.IsConfigured)
        {
            AppLogger.WriteLog(validation.Details);
            return new MailSettings(false, false, null, validation.Message);
        }

        // Checked here as well as inside GetCredentialAsync so that a missing token gets its own
        // message instead of the generic "expired" one.
        if (!await _dataStore.ExistsAsync(TokenKeyName).ConfigureAwait(false))
        {
            return new MailSettings(true, false, null, "Nessun token salvato. Eseguire l'autorizzazione a Google Drive.");
        }

        var credential = await GetCredentialAsync(false, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            return new MailSettings(true, false, null, "Token non disponibile o scaduto. Rieseguire autorizzazione interattiva.");
        }

        try
        {
            var user = await FetchUserEmailAsync(credential, cancellationToken).ConfigureAwait(false);
            // When the email is known it becomes the message; otherwise a fixed text stands in.
            return new MailSettings(true, true, user, string.IsNullOrWhiteSpace(user) ? "Autorizzato con Google Drive." : user);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "GoogleDriveSync.AuthenticateAsync failed");
            return new MailSettings(true, false, null, "Impossibile completare l'autorizzazione a Google Drive.");
        }
    }

    /// <summary>
    /// Passes interactive = true, so the library reuses a valid stored token or else runs the
    /// browser consent flow through GoogleDriveAuthorizer.
    /// </summary>
    public async Task<MailSettings> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var validation = GetAuthState();
        if (!validation.IsConfigured)
        {
            AppLogger.WriteLog(validation.Details);
            return new MailSettings(false, false, null, validation.Message);
        }

        var credential = await GetCredentialAsync(true, cancellationToken).ConfigureAwait(false);
        if (credential is null)
        {
            return new MailSettings(true, false, null, "Autorizzazione non completata o rifiutata.");
        }

        try
        {
            var user = await FetchUserEmailAsync(credential, cancellationToken).ConfigureAwait(false);
            return new MailSettings(true, true, user, string.IsNullOrWhiteSpace(user) ? "Autorizzato con Google Drive." : user);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "GoogleDriveSync.RefreshAsync failed");
            // Unlike AuthenticateAsync, a failed email lookup still reports the second flag as
            // true, because a credential was already obtained.
            return new MailSettings(true, true, null, "Autorizzato con Google Drive. Account non disponibile.");
        }
    }

    public Task RevokeAsync(CancellationToken cancellationToken = default)
    {
        // Deletes only the local token files; nothing is sent to Google here.
        return _dataStore.ClearAsync();
    }

    /// <summary>
    /// Returns null instead of throwing for a missing configuration, a missing token in
    /// non-interactive mode, cancellation or any other failure; callers rely on null as the single
    /// failure signal.
    /// </summary>
    public async Task<UserCredential?> GetCredentialAsync(bool interactive, CancellationToken cancellationToken = default)
    {
        var configurationCheck = GetAuthState();
        if (!configurationCheck.IsConfigured)
        {
            return null;
        }

        if (!interactive && !await _dataStore.ExistsAsync(TokenKeyName).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            ClientSecrets clientSecrets;
            // A client-secrets JSON file, when a path is configured, takes precedence over the
            // separate ClientId and ClientSecret values.
            if (!string.IsNullOrWhiteSpace(configurationCheck.SourcePath))
            {
                await using var stream = File.OpenRead(configurationCheck.SourcePath);
                clientSecrets = GoogleClientSecrets.FromStream(stream).Secrets;
            }
            else
            {
                clientSecrets = new ClientSecrets
                {
                    ClientId = configurationCheck.ClientId,
                    ClientSecret = configurationCheck.ClientSecret
                };
            }

            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = clientSecrets,
                Scopes = Scopes,
                DataStore = _dataStore
            });

            if (!interactive)
            {
                // LoadTokenAsync reads through FileDataStore.GetAsync, which yields null when the
                // file is missing or unreadable.
                var storedToken = await flow.LoadTokenAsync(TokenKeyName, cancellationToken).ConfigureAwait(false);
                return storedToken is null
                    ? null
                    : new UserCredential(flow, TokenKeyName, storedToken);
            }

            var receiver = new GoogleDriveAuthorizer(_urlOpener);
            return await new AuthorizationCodeInstalledApp(flow, receiver).AuthorizeAsync(TokenKeyName, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "GoogleDriveSync.GetCredentialAsync failed");
            return null;
        }
    }

    /// <summary>
    /// Asks only for user(emailAddress), so the About response carries just that field; a missing
    /// user yields null.
    /// </summary>
    private static async Task<string?> FetchUserEmailAsync(UserCredential credential, CancellationToken cancellationToken)
    {
        using var service = new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "GalriNor"
        });

        var request = service.About.Get();
        request.Fields = "user(emailAddress)";
        var about = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return about.User?.EmailAddress;
    }

    private static string GetTokenStorePath()
    {
        return Path.Combine(
            AppLogger.UserDataDirectory,
            "Secrets",
            "GoogleDriveToken");
    }

    /// <summary>
    /// Each key becomes one JSON file under the root. On Windows the content is DPAPI-encrypted for
    /// the current user, and elsewhere it is stored as plain UTF-8.
    /// </summary>
    private sealed class FileDataStore : IDataStore
    {
        private readonly string _rootPath;

        public FileDataStore(string rootPath)
        {
            _rootPath = rootPath;
        }

        public Task ClearAsync()
        {
            if (Directory.Exists(_rootPath))
            {
                // Only top-level *.json files are removed; the directory and any other files
                // remain.
                foreach (var file in Directory.EnumerateFiles(_rootPath, "*.json", SearchOption.TopDirectoryOnly))
                {
                    File.Delete(file);
                }
            }

            return Task.CompletedTask;
        }

        public Task DeleteAsync<T>(string key)
        {
            var filePath = GetFilePath(key);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            return Task.CompletedTask;
        }

        public Task<T?> GetAsync<T>(string key)
        {
            var filePath = GetFilePath(key);
            if (!File.Exists(filePath))
            {
                return Task.FromResult<T?>(default);
            }

            try
            {
                // A file that cannot be decrypted (for example one written under another Windows
                // user) or parsed is logged and treated as absent, so the flow sees no token.
                var json = Decrypt(File.ReadAllBytes(filePath));
                return Task.FromResult(JsonConvert.DeserializeObject<T>(json));
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "GoogleDrive token store read failed");
                return Task.FromResult<T?>(default);
            }
        }

        public Task StoreAsync<T>(string key, T value)
        {
            // The directory must exist before WriteAllBytes, which would otherwise throw.
            Directory.CreateDirectory(_rootPath);

            var json = JsonConvert.SerializeObject(value);
            var bytes = Encrypt(json);
            // Overwrites any previous file for the same key.
            File.WriteAllBytes(GetFilePath(key), bytes);
            return Task.CompletedTask;
        }

        public Task<bool> ExistsAsync(string key)
        {
            return Task.FromResult(File.Exists(GetFilePath(key)));
        }

        private string GetFilePath(string key)
        {
            // Invalid file-name characters act as separators and empty pieces are dropped, so
            // "a/b" and "a//b" both become "a_b.json"; distinct keys can therefore map to the same
            // file.
            var safeName = string.Join("_", key.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            return Path.Combine(_rootPath, $"{safeName}.json");
        }

        private static byte[] Encrypt(string plainText)
        {
            var bytes = Encoding.UTF8.GetBytes(plainText);

            // DPAPI usa il profilo Windows e migliora la protezione locale del token.
            if (OperatingSystem.IsWindows())
            {
                // Passes no extra entropy and uses CurrentUser scope, so only the same Windows
                // account can unprotect the bytes.
                return ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            }

            return bytes;
        }

        private static string Decrypt(byte[] cipherData)
        {
            // Mirrors Encrypt. A file written on Windows is unprotected there, while on other
            // systems the bytes are read as plain UTF-8.
            var raw = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(cipherData, null, DataProtectionScope.CurrentUser)
                : cipherData;

            return Encoding.UTF8.GetString(raw);
        }
    }
}
