/*
 * Persists a standalone license record in a per-user store directory, wrapping its JSON in a
 * versioned envelope. The envelope is protected with DPAPI current-user scope on Windows, and
 * otherwise with AES-GCM using a random key file kept beside the record. LoadLicense tries the
 * protected file first, then a plain JSON file in the same directory, then the same two files in
 * other special-folder directories, and saves whatever it finds into the current directory. Device
 * tokens inside records get their own purpose-bound protection with a "v2:" text prefix, and older
 * "plain:" or "dpapi:" tokens are re-wrapped when a record is loaded from plain JSON or saved.
 * Load, save and migration steps update a diagnostics snapshot that callers read through
 * LastDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudSync2;
using GalriNor.App.Models.Licensing;

namespace Core;

public sealed class LicenseStore
{
    private const string ProtectedRecordFileName = "license.v2.dat";
    private const string LegacyRecordFileName = "license.v1.json";
    private const string StoreFolderName = "GalriNor";
    /// <summary>
    /// Both purpose strings are written into each envelope and also hashed into the DPAPI entropy
    /// or the AES-GCM associated data. A device-token payload therefore cannot be unprotected as a
    /// record, or the reverse.
    /// </summary>
    private const string RecordProtectionPurpose = "license-record";
    private const string DeviceTokenProtectionPurpose = "device-token";
    /// <summary>
    /// These same indented options are used to serialize and deserialize both license records and
    /// protection envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// When this is non-blank, the store is "&lt;override&gt;/GalriNor", and LoadLicense skips the
    /// search of other directories.
    /// </summary>
    private readonly string? storeDirectoryOverride;
    /// <summary>
    /// Reset by LoadLicense on each call, then updated with flags as each load or migration step
    /// succeeds.
    /// </summary>
    private LicenseDiagnostics lastDiagnostics;

    public LicenseStore(string? storeDirectoryOverride = null)
    {
        this.storeDirectoryOverride = storeDirectoryOverride;
        // Building diagnostics touches the file system through File.Exists and can log the
        // temp-directory fallback, so construction is not free of I/O.
        lastDiagnostics = BuildDiagnostics();
    }

    /// <summary>
    /// This and the two path properties below resolve the directory again on every access rather
    /// than caching it.
    /// </summary>
    public string CurrentStoreDirectory => GetStoreDirectory();

    public string CurrentProtectedRecordPath => Path.Combine(CurrentStoreDirectory, ProtectedRecordFileName);

    public string CurrentLegacyRecordPath => Path.Combine(CurrentStoreDirectory, LegacyRecordFileName);

    public LicenseDiagnostics LastDiagnostics => lastDiagnostics;

    /// <summary>
    /// Returns the first record found, in this order: current protected file, current plain JSON
    /// file, then the other special-folder directories. Returns null after logging file presence
    /// when none yields a record.
    /// </summary>
    public StandaloneLicenseRecord? LoadLicense()
    {
        // A fresh snapshot is taken so that flags from a previous load do not carry over.
        lastDiagnostics = BuildDiagnostics();

        var protectedRecord = LoadProtectedRecord();
        if (protectedRecord is not null)
        {
            return protectedRecord;
        }

        // Reached also when the current protected file exists but fails to decrypt or parse,
        // because LoadProtectedRecord logs that and returns null.
        var migratedRecord = MigrateLegacyRecordIfNeeded();
        if (migratedRecord is not null)
        {
            return migratedRecord;
        }

        AppLogger.WriteLog(
            "Local standalone license record unavailable." +
            $" Platform={PlatformInfo.CurrentPlatform}" +
            $"; StoreDirectory={CurrentStoreDirectory}" +
            $"; Protected={File.Exists(CurrentProtectedRecordPath)}" +
            $"; Legacy={File.Exists(CurrentLegacyRecordPath)}");
        return null;
    }

    /// <summary>
    /// Mutates the caller's record before writing it, since a legacy device token is replaced with
    /// its "v2:" form. File I/O and protection exceptions propagate to the caller.
    /// </summary>
    public void SaveLicense(StandaloneLicenseRecord record)
    {
        ProtectRecordDeviceTokenIfNeeded(record);

        var protectedRecordPath = CurrentProtectedRecordPath;
        // WriteAllBytes does not create folders, so the store directory must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(protectedRecordPath)!);

        var json = JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions);
        var protectedPayload = ProtectBytes(json, RecordProtectionPurpose);
        // The whole file is overwritten; no other file holds the record.
        File.WriteAllBytes(protectedRecordPath, protectedPayload);

        // Rebuilt so the existence flags reflect the new file. Readability is asserted from the
        // successful write, without reading the file back.
        lastDiagnostics = BuildDiagnostics() with
        {
            ProtectedRecordReadable = true
        };

        AppLogger.WriteLog(
            "Local standalone license record written." +
            $" Platform={PlatformInfo.CurrentPlatform}" +
            $"; StoreDirectory={CurrentStoreDirectory}" +
            $"; Status={FormatUtc(record.PaidUntilUtc)}" +
            $"; Lease={FormatUtc(record.LeaseExpiresAtUtc)}" +
            $"; Validated={FormatUtc(record.LastValidatedAtUtc)}" +
            $"; LicenseStatus={NormalizeLicenseStatus(record.LicenseStatus)}");
    }

    /// <summary>
    /// Only the two record files in the current store directory are removed. The key file and
    /// records in other directories stay in place, and LastDiagnostics is not refreshed.
    /// </summary>
    public void DeleteLicense()
    {
        var protectedRecordPath = CurrentProtectedRecordPath;
        if (File.Exists(protectedRecordPath))
        {
            File.Delete(protectedRecordPath);
        }

        var legacyRecordPath = CurrentLegacyRecordPath;
        if (File.Exists(legacyRecordPath))
        {
            File.Delete(legacyRecordPath);
        }

        AppLogger.WriteLog(
            "Local standalone license record cleared." +
            $" Platform={PlatformInfo.CurrentPlatform}" +
            $"; StoreDirectory={CurrentStoreDirectory}");
    }

    /// <summary>
    /// Blank input yields an empty string, not null. Otherwise the result is "v2:" followed by the
    /// Base64 of the JSON envelope bytes.
    /// </summary>
    public string? ProtectText(string? deviceToken)
    {
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            return string.Empty;
        }

        var protectedPayload = ProtectBytes(Encoding.UTF8.GetBytes(deviceToken), DeviceTokenProtectionPurpose);
        return "v2:" + Convert.ToBase64String(protectedPayload);
    }

    /// <summary>
    /// Blank input, undecodable Base64, envelope mismatches and failed decryption all end as null,
    /// and any exception is logged first.
    /// </summary>
    public string? UnprotectText(string? protectedDeviceToken)
    {
        if (string.IsNullOrWhiteSpace(protectedDeviceToken))
        {
            return null;
        }

        try
        {
            if (protectedDeviceToken.StartsWith("v2:", StringComparison.Ordinal))
            {
                // The 3 skips the "v2:" prefix; the remainder is the Base64 envelope produced by
                // ProtectText.
                var payload = Convert.FromBase64String(protectedDeviceToken[3..]);
                var unprotected = UnprotectBytes(payload, DeviceTokenProtectionPurpose);
                return Encoding.UTF8.GetString(unprotected);
            }

            // Values without the "v2:" prefix are tried as legacy tokens; unknown prefixes give
            // null.
            return UnprotectLegacyDeviceToken(protectedDeviceToken);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "Standalone license device-token read suppressed an exception.");
            return null;
        }
    }

    /// <summary>
    /// The protection mode is chosen by the operating system at write time and recorded in the
    /// envelope, so reading back does not depend on guessing it.
    /// </summary>
    private byte[] ProtectBytes(byte[] payload, string purpose)
    {
        if (OperatingSystem.IsWindows())
        {
            var protectedBytes = ProtectedData.Protect(
                payload,
                GetPurposeEntropy(purpose),
                DataProtectionScope.CurrentUser);

            return SerializeProtectedPayload("windows-dpapi-current-user", purpose, protectedBytes);
        }

        return ProtectUsingPortableAesGcm(payload, purpose);
    }

    /// <summary>
    /// Rejects an envelope whose Version is not 1 or whose Purpose differs from the expected one. A
    /// DPAPI envelope read on a non-Windows system skips both branches and ends in the
    /// unsupported-mode exception, while AES-GCM envelopes are accepted on any system.
    /// </summary>
    private byte[] UnprotectBytes(byte[] protectedPayload, string purpose)
    {
        var envelope = JsonSerializer.Deserialize<ProtectedPayloadEnvelope>(protectedPayload, JsonOptions);
        if (envelope is null ||
            envelope.Version != 1 ||
            !string.Equals(envelope.Purpose, purpose, StringComparison.Ordinal))
        {
            throw new CryptographicException("Unsupported protected payload envelope.");
        }

        // Invalid Base64 here throws FormatException, which callers catch along with the
        // cryptographic exceptions.
        var payload = Convert.FromBase64String(envelope.PayloadBase64);
        if (string.Equals(envelope.Protection, "windows-dpapi-current-user", StringComparison.Ordinal) &&
            OperatingSystem.IsWindows())
        {
            return ProtectedData.Unprotect(
                payload,
                GetPurposeEntropy(purpose),
                DataProtectionScope.CurrentUser);
        }

        if (string.Equals(envelope.Protection, "aes-256-gcm-machine-binding", StringComparison.Ordinal))
        {
            return UnprotectUsingPortableAesGcm(payload, purpose);
        }

        throw new CryptographicException("Protected payload protection mode is unsupported.");
    }

    /// <summary>
    /// "plain:" holds UTF-8 text in Base64, and "dpapi:" holds DPAPI output made without entropy; 6
    /// is the length of either prefix. Any other prefix, a "dpapi:" token off Windows, or a decode
    /// failure returns null.
    /// </summary>
    private string? UnprotectLegacyDeviceToken(string protectedDeviceToken)
    {
        try
        {
            if (protectedDeviceToken.StartsWith("plain:", StringComparison.Ordinal))
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(protectedDeviceToken[6..]));
            }

            if (protectedDeviceToken.StartsWith("dpapi:", StringComparison.Ordinal) && OperatingSystem.IsWindows())
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(protectedDeviceToken[6..]),
                    null,
                    DataProtectionScope.CurrentUser));
            }
        }
        catch
        {
            // Ignore unreadable legacy tokens and continue with current-machine protection.
        }

        return null;
    }

    /// <summary>
    /// Blank tokens and tokens already in "v2:" form are left alone. A legacy token that cannot be
    /// read is also left unchanged rather than cleared.
    /// </summary>
    private void ProtectRecordDeviceTokenIfNeeded(StandaloneLicenseRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.ProtectedDeviceToken) ||
            record.ProtectedDeviceToken.StartsWith("v2:", StringComparison.Ordinal))
        {
            return;
        }

        var plainToken = UnprotectLegacyDeviceToken(record.ProtectedDeviceToken);
        if (!string.IsNullOrWhiteSpace(plainToken))
        {
            record.ProtectedDeviceToken = ProtectText(plainToken);
        }
    }

    /// <summary>
    /// The envelope payload is laid out as a 12-byte random nonce, then the 16-byte tag, then
    /// ciphertext of the same length as the input. For example, a 100-byte payload becomes 128
    /// bytes before Base64 encoding. The purpose hash is passed as associated data, so decryption
    /// fails unless the same purpose is supplied.
    /// </summary>
    private byte[] ProtectUsingPortableAesGcm(byte[] payload, string purpose)
    {
        var key = GetOrCreateMachineBoundKey();
        Span<byte> nonce = stackalloc byte[12];
        RandomNumberGenerator.Fill(nonce);

        Span<byte> tag = stackalloc byte[16];
        var ciphertext = new byte[payload.Length];
        var associatedData = GetPurposeEntropy(purpose);

        using (var aesGcm = new AesGcm(key, tagSizeInBytes: 16))
        {
            aesGcm.Encrypt(nonce, payload, ciphertext, tag, associatedData);
        }

        var envelopePayload = new byte[nonce.Length + tag.Length + ciphertext.Length];
        // The stack-allocated spans are copied to arrays because Buffer.BlockCopy accepts arrays
        // only.
        Buffer.BlockCopy(nonce.ToArray(), 0, envelopePayload, 0, nonce.Length);
        Buffer.BlockCopy(tag.ToArray(), 0, envelopePayload, nonce.Length, tag.Length);
        Buffer.BlockCopy(ciphertext, 0, envelopePayload, nonce.Length + tag.Length, ciphertext.Length);

        return SerializeProtectedPayload("aes-256-gcm-machine-binding", purpose, envelopePayload);
    }

    private byte[] UnprotectUsingPortableAesGcm(byte[] payload, string purpose)
    {
        // 28 is the 12-byte nonce plus the 16-byte tag, so an empty ciphertext still passes this
        // check.
        if (payload.Length < 28)
        {
            throw new CryptographicException("Protected payload is too short.");
        }

        var key = GetOrCreateMachineBoundKey();
        var nonce = payload[..12];
        var tag = payload[12..28];
        var ciphertext = payload[28..];
        var plaintext = new byte[ciphertext.Length];
        var associatedData = GetPurposeEntropy(purpose);

        using var aesGcm = new AesGcm(key, tagSizeInBytes: 16);
        // Decrypt throws if the tag does not match, which happens when the data was altered, the
        // key file was replaced, or the purpose differs.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);

        return plaintext;
    }

    /// <summary>
    /// The key lives as Base64 text in "license.v2.key" in the current store directory, and its 32
    /// random bytes give AES-256. It is created on first use. If the key file is deleted or
    /// replaced, every existing AES-GCM envelope becomes unreadable, and a different store
    /// directory means a different key.
    /// </summary>
    private byte[] GetOrCreateMachineBoundKey()
    {
        var keyPath = GetStoreFilePath("license.v2.key");
        if (File.Exists(keyPath))
        {
            return Convert.FromBase64String(File.ReadAllText(keyPath));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllText(keyPath, Convert.ToBase64String(key));
        File.SetAttributes(keyPath, File.GetAttributes(keyPath) | FileAttributes.Hidden);
        return key;
    }

    /// <summary>
    /// Version is left at its default of 1, which is the only value UnprotectBytes accepts.
    /// </summary>
    private static byte[] SerializeProtectedPayload(string protection, string purpose, byte[] payload)
    {
        var envelope = new ProtectedPayloadEnvelope
        {
            Protection = protection,
            Purpose = purpose,
            PayloadBase64 = Convert.ToBase64String(payload)
        };

        return JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
    }

    private static byte[] GetPurposeEntropy(string purpose)
    {
        // Produces the 32-byte SHA-256 of "GalriNor|<purpose>|v2". Any change to this string makes
        // all previously protected payloads unreadable.
        return SHA256.HashData(Encoding.UTF8.GetBytes("GalriNor|" + purpose + "|v2"));
    }

    private string GetStoreFilePath(string fileName)
    {
        return Path.Combine(GetStoreDirectory(), fileName);
    }

    /// <summary>
    /// Resolution order: "&lt;override&gt;/GalriNor" when an override is set; otherwise the first
    /// non-blank folder among LocalApplicationData, ApplicationData and MyDocuments, joined with
    /// GalriNor; otherwise the temp directory, with a log line.
    /// </summary>
    private string GetStoreDirectory()
    {
        if (!string.IsNullOrWhiteSpace(storeDirectoryOverride))
        {
            return Path.Combine(storeDirectoryOverride, StoreFolderName);
        }

        var preferredBaseDirectory = GetPreferredBaseDirectory(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.MyDocuments);

        if (string.IsNullOrWhiteSpace(preferredBaseDirectory))
        {
            var fallbackDirectory = Path.Combine(Path.GetTempPath(), StoreFolderName);
            AppLogger.WriteLog($"Using temporary license-store fallback directory: {fallbackDirectory}");
            return fallbackDirectory;
        }

        return Path.Combine(preferredBaseDirectory, StoreFolderName);
    }

    /// <summary>
    /// Lists three candidate directories, each built from the three folders in a different order of
    /// preference. The first ordering matches GetStoreDirectory's, so the migration loop skips it
    /// when it equals the current directory. Folders that resolve to the same path yield duplicate
    /// entries, and each is simply tried again.
    /// </summary>
    private static IEnumerable<string> GetFallbackStoreDirectories()
    {
        return
        [
            Path.Combine(
                GetPreferredBaseDirectory(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.MyDocuments)!,
                StoreFolderName),
            Path.Combine(
                GetPreferredBaseDirectory(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData)!,
                StoreFolderName),
            Path.Combine(
                GetPreferredBaseDirectory(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.MyDocuments)!,
                StoreFolderName)
        ];
    }

    /// <summary>
    /// Returns the first folder that resolves to a non-blank path, or null when none does,
    /// including when no folders are given.
    /// </summary>
    private static string? GetPreferredBaseDirectory(params Environment.SpecialFolder[] folders)
    {
        foreach (var folder in folders)
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// The existence flags are read from disk now, while every readable and migration flag starts
    /// false until a later step sets it.
    /// </summary>
    private LicenseDiagnostics BuildDiagnostics()
    {
        return new LicenseDiagnostics(
            Platform: PlatformInfo.CurrentPlatform,
            StorePath: CurrentStoreDirectory,
            ProtectedRecordPath: CurrentProtectedRecordPath,
            LegacyRecordPath: CurrentLegacyRecordPath,
            ProtectedRecordExists: File.Exists(CurrentProtectedRecordPath),
            LegacyRecordExists: File.Exists(CurrentLegacyRecordPath),
            ProtectedRecordReadable: false,
            LegacyRecordReadable: false,
            MigrationAttempted: false,
            MigrationSuccessful: false,
            MigrationSourcePath: null);
    }

    /// <summary>
    /// If the protected file exists but cannot be decrypted or parsed, the exception skips the
    /// legacy attempt below and the method returns null. LoadLicense then moves on to the other
    /// directories.
    /// </summary>
    private StandaloneLicenseRecord? LoadProtectedRecord()
    {
        try
        {
            var protectedRecordPath = CurrentProtectedRecordPath;
            var protectedRecord = TryLoadProtectedRecord(protectedRecordPath);
            if (protectedRecord is not null)
            {
                lastDiagnostics = lastDiagnostics with
                {
                    ProtectedRecordReadable = true
                };
                TraceLicenseRead(protectedRecord, CurrentStoreDirectory, "protected-record");
                return protectedRecord;
            }

            var legacyRecord = TryLoadLegacyRecord(CurrentLegacyRecordPath);
            if (legacyRecord is not null)
            {
                lastDiagnostics = lastDiagnostics with
                {
                    LegacyRecordReadable = true,
                    MigrationAttempted = true,
                    MigrationSuccessful = true,
                    MigrationSourcePath = CurrentStoreDirectory
                };

                // Writes the plain JSON record into the protected file. The legacy file itself is
                // not deleted, so it is simply ignored once the protected file reads back.
                SaveLicense(legacyRecord);
                TraceLicenseRead(legacyRecord, CurrentStoreDirectory, "legacy-record");
                return legacyRecord;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "Standalone license record read suppressed an exception.");
        }

        return null;
    }

    /// <summary>
    /// Searches the candidate directories in order, skipping the current one, and reads a protected
    /// record before a plain JSON one in each. The first record found is saved to the current
    /// directory and returned. A failure in one directory is logged and the loop continues; source
    /// files are never removed.
    /// </summary>
    private StandaloneLicenseRecord? MigrateLegacyRecordIfNeeded()
    {
        if (!string.IsNullOrWhiteSpace(storeDirectoryOverride))
        {
            return null;
        }

        lastDiagnostics = lastDiagnostics with
        {
            MigrationAttempted = true
        };

        var currentDirectoryFullPath = Path.GetFullPath(CurrentStoreDirectory);
        var sourceDirectories = GetFallbackStoreDirectories();

        foreach (var legacyDirectory in sourceDirectories)
        {
            var candidateDirectory = Path.GetFullPath(legacyDirectory);
            // The comparison ignores case, so paths that differ only in letter case are treated as
            // the current directory.
            if (string.Equals(candidateDirectory, currentDirectoryFullPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // AES-GCM envelopes found here are decrypted with the key from the current store
                // directory, and a protected file that throws prevents the plain JSON file in that
                // directory from being tried.
                var protectedRecord = TryLoadProtectedRecord(Path.Combine(candidateDirectory, ProtectedRecordFileName));
                var legacyRecordPath = Path.Combine(candidateDirectory, LegacyRecordFileName);
                var legacyRecord = protectedRecord ?? TryLoadLegacyRecord(legacyRecordPath);
                if (legacyRecord is null)
                {
                    continue;
                }

                lastDiagnostics = lastDiagnostics with
                {
                    MigrationSuccessful = true,
                    MigrationSourcePath = candidateDirectory
                };

                SaveLicense(legacyRecord);

                AppLogger.WriteLog(
                    "Migrated legacy local license record." +
                    $" Platform={PlatformInfo.CurrentPlatform}" +
                    $"; Source={candidateDirectory}" +
                    $"; Target={CurrentStoreDirectory}" +
                    $"; Status={FormatUtc(legacyRecord.PaidUntilUtc)}" +
                    $"; Lease={FormatUtc(legacyRecord.LeaseExpiresAtUtc)}" +
                    $"; Validated={FormatUtc(legacyRecord.LastValidatedAtUtc)}" +
                    $"; LicenseStatus={NormalizeLicenseStatus(legacyRecord.LicenseStatus)}");

                return legacyRecord;
            }
            catch (Exception ex)
            {
                AppLogger.LogException(
                    ex,
                    $"Standalone license record migration attempt failed while reading from {candidateDirectory}");
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null only when the file is absent or its decrypted JSON is the literal null. Read,
    /// envelope and decryption errors propagate to the caller's catch.
    /// </summary>
    private StandaloneLicenseRecord? TryLoadProtectedRecord(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var protectedBytes = File.ReadAllBytes(path);
        var recordJson = UnprotectBytes(protectedBytes, RecordProtectionPurpose);
        return JsonSerializer.Deserialize<StandaloneLicenseRecord>(recordJson, JsonOptions);
    }

    /// <summary>
    /// Upgrades a legacy device token on the in-memory record only; the JSON file on disk is not
    /// rewritten here.
    /// </summary>
    private StandaloneLicenseRecord? TryLoadLegacyRecord(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var record = JsonSerializer.Deserialize<StandaloneLicenseRecord>(File.ReadAllText(path), JsonOptions);
        if (record is not null)
        {
            ProtectRecordDeviceTokenIfNeeded(record);
        }

        return record;
    }

    /// <summary>
    /// Logs where a record was read from, with its dates and status formatted by the two helpers
    /// below.
    /// </summary>
    private static void TraceLicenseRead(StandaloneLicenseRecord record, string directory, string source)
    {
        var builder = new StringBuilder();
        builder.Append("Read local standalone license record.");
        builder.Append(" Platform=");
        builder.Append(PlatformInfo.CurrentPlatform);
        builder.Append("; StoreDirectory=");
        builder.Append(directory);
        builder.Append("; Source=");
        builder.Append(source);
        builder.Append("; Status=");
        builder.Append(FormatUtc(record.PaidUntilUtc));
        builder.Append("; Lease=");
        builder.Append(FormatUtc(record.LeaseExpiresAtUtc));
        builder.Append("; Validated=");
        builder.Append(FormatUtc(record.LastValidatedAtUtc));
        builder.Append("; LicenseStatus=");
        builder.Append(NormalizeLicenseStatus(record.LicenseStatus));

        AppLogger.WriteLog(builder.ToString());
    }

    /// <summary>
    /// Converts to UTC and uses the round-trip "O" format, so the offset always prints as +00:00. A
    /// missing value prints "null".
    /// </summary>
    private static string FormatUtc(DateTimeOffset? value) =>
        value?.ToUniversalTime().ToString("O") ?? "null";

    /// <summary>
    /// Blank or null statuses print "null", and others are trimmed; for example, "  active " prints
    /// "active".
    /// </summary>
    private static string NormalizeLicenseStatus(string? status) =>
        string.IsNullOrWhiteSpace(status) ? "null" : status.Trim();

    /// <summary>
    /// The JSON shape of every protected payload, whether written to the record file or
    /// Base64-wrapped inside a "v2:" device token.
    /// </summary>
    private sealed class ProtectedPayloadEnvelope
    {
        public int Version { get; set; } = 1;

        public string Protection { get; set; } = string.Empty;

        public string Purpose { get; set; } = string.Empty;

        public string PayloadBase64 { get; set; } = string.Empty;
    }

    /// <summary>
    /// A snapshot of the store paths, which files existed, and which load or migration steps
    /// succeeded, exposed through LastDiagnostics.
    /// </summary>
    public sealed record LicenseDiagnostics(
        string Platform,
        string StorePath,
        string ProtectedRecordPath,
        string LegacyRecordPath,
        bool ProtectedRecordExists,
        bool LegacyRecordExists,
        bool ProtectedRecordReadable,
        bool LegacyRecordReadable,
        bool MigrationAttempted,
        bool MigrationSuccessful,
        string? MigrationSourcePath);
}
