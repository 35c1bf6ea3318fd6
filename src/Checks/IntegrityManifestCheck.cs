/*
 * Decides a LicenseKind for the running assembly. It reads a manifest file from the assembly's
 * folder and lets ManifestVerifier check the manifest's structure and signature. It then compares
 * the assembly's SHA-256 with the hash that the manifest lists for the assembly's file name.
 * GetKind supplies the real location, the key text from StatusText2 and the policy's signature
 * flag, while Validate runs the same path with no key and no signature requirement. Missing files,
 * an unreadable manifest or an unusable manifest state give Second, a rejected signature or a hash
 * mismatch gives FirstAlt, and a match gives First.
 */
using System.Security.Cryptography;
using Core;
using Localization;
using GalriNor.App.Services.Integrity;

namespace Checks;

public sealed class IntegrityManifestCheck : ILicenseProvider
{
    internal const string ManifestFileName = "integrity-manifest.json";

    public string Name => StringTable.eDu();

    public LicenseKind GetKind()
    {
        // Location can be an empty string when the assembly was not loaded from a file, so both
        // emptiness and existence are checked before the folder is derived.
        var assemblyPath = typeof(IntegrityManifestCheck).Assembly.Location;

        if (string.IsNullOrEmpty(assemblyPath) || !File.Exists(assemblyPath))
        {
            return LicenseKind.Second;
        }

        var directory = Path.GetDirectoryName(assemblyPath);

        if (string.IsNullOrEmpty(directory))
        {
            return LicenseKind.Second;
        }

        return ValidateManifest(
            assemblyPath,
            Path.Combine(directory, StringTable.eDV()),
            StatusText2.GetText(),
            GuardPolicy.IntegrityManifestSignatureRequired);
    }

    internal static LicenseKind Validate(string assemblyPath, string manifestPath)
    {
        return ValidateManifest(assemblyPath, manifestPath, null, false);
    }

    internal static LicenseKind ValidateManifest(
        string assemblyPath,
        string manifestPath,
        string? publicKeySpkiBase64,
        bool signatureRequired)
    {
        if (!File.Exists(assemblyPath) || !File.Exists(manifestPath))
        {
            return LicenseKind.Second;
        }

        var fileName = Path.GetFileName(assemblyPath);
        string manifestJson;

        try
        {
            manifestJson = File.ReadAllText(manifestPath);
        }
        catch (IOException)
        {
            return LicenseKind.Second;
        }

        // SecondAlt (an empty, invalid or undecodable signature) maps to FirstAlt, and First and
        // Second map to Second. The FirstAlt state (no payload or signature property) fails only
        // when a signature is required. Every other case, including Third, falls through to the
        // hash comparison. Example: Validate passes a null key, so a signed manifest reaches
        // Second and returns Second, while an unsigned one is hash-checked.
        switch (ManifestVerifier.VerifyManifest(manifestJson, fileName, publicKeySpkiBase64, out var expectedHash))
        {
            case IntegrityManifestSignatureState.SecondAlt:
                return LicenseKind.FirstAlt;
            case IntegrityManifestSignatureState.First:
            case IntegrityManifestSignatureState.Second:
                return LicenseKind.Second;
            case IntegrityManifestSignatureState.FirstAlt when signatureRequired:
                return LicenseKind.FirstAlt;
        }

        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return LicenseKind.Second;
        }

        // ToHexString produces uppercase hex, so the ignore-case comparison and the Trim let the
        // manifest store the hash in lowercase or with surrounding spaces.
        if (!string.Equals(ComputeFileHash(assemblyPath), expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return LicenseKind.FirstAlt;
        }

        return LicenseKind.First;
    }

    private static string ComputeFileHash(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();

        return Convert.ToHexString(sha256.ComputeHash(stream));
    }
}
