/*
 * Parses a manifest JSON string and classifies it as an IntegrityManifestSignatureState, returning
 * through expectedHash the hash listed for a given file name. A manifest without string payload
 * and signature properties is read directly and reported as FirstAlt. Otherwise the signature over
 * the payload text is checked with an ECDSA public key given in SPKI form, and only when it
 * verifies is the payload parsed for the hash and Third returned. Malformed JSON gives First, a
 * missing key gives Second, and empty, invalid or undecodable signatures give SecondAlt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Localization;
using GalriNor.App.Services.Integrity;

namespace Core;

internal static class ManifestVerifier
{
    internal const string SignatureAlgorithm = "ECDSA-P256-SHA256";

    internal static IntegrityManifestSignatureState VerifyManifest(
        string manifestJson,
        string fileName,
        string? publicKeySpkiBase64,
        out string? expectedHash)
    {
        // Cleared first so every early return leaves expectedHash null; only the FirstAlt and
        // Third paths assign it.
        expectedHash = null;

        if (string.IsNullOrWhiteSpace(manifestJson))
        {
            return IntegrityManifestSignatureState.First;
        }

        try
        {
            using var document = JsonDocument.Parse(manifestJson);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return IntegrityManifestSignatureState.First;
            }

            var hasPayload = root.TryGetProperty(StringTable.cqc(), out var payloadElement) &&
                payloadElement.ValueKind == JsonValueKind.String;
            var hasSignature = root.TryGetProperty(StringTable.cqD(), out var signatureElement) &&
                signatureElement.ValueKind == JsonValueKind.String;

            if (!hasPayload || !hasSignature)
            {
                expectedHash = FindFileHash(root, fileName);

                return IntegrityManifestSignatureState.FirstAlt;
            }

            var payload = payloadElement.GetString() ?? string.Empty;
            var signature = signatureElement.GetString() ?? string.Empty;

            if (payload.Length == 0 || signature.Length == 0)
            {
                return IntegrityManifestSignatureState.SecondAlt;
            }

            if (string.IsNullOrWhiteSpace(publicKeySpkiBase64))
            {
                return IntegrityManifestSignatureState.Second;
            }

            if (!VerifySignature(payload, signature, publicKeySpkiBase64))
            {
                return IntegrityManifestSignatureState.SecondAlt;
            }

            // The payload is parsed only after verification. A payload that is not valid JSON
            // lands in the JsonException handler and yields First, even though its signature
            // passed.
            using var payloadDocument = JsonDocument.Parse(payload);
            expectedHash = FindFileHash(payloadDocument.RootElement, fileName);

            return IntegrityManifestSignatureState.Third;
        }
        catch (JsonException)
        {
            return IntegrityManifestSignatureState.First;
        }
        catch (FormatException)
        {
            return IntegrityManifestSignatureState.SecondAlt;
        }
        catch (CryptographicException)
        {
            return IntegrityManifestSignatureState.SecondAlt;
        }
    }

    private static string? FindFileHash(JsonElement root, string fileName)
    {
        if (!root.TryGetProperty(StringTable.cqy(), out var files) || files.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Returns the first entry, in document order, whose name matches fileName ignoring case
        // and whose value is a string; a matching entry with a non-string value is skipped and the
        // search continues.
        foreach (var property in files.EnumerateObject())
        {
            if (string.Equals(property.Name, fileName, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.String)
            {
                return property.Value.GetString();
            }
        }

        return null;
    }

    private static bool VerifySignature(string payload, string signatureBase64, string publicKeySpkiBase64)
    {
        var publicKey = Convert.FromBase64String(publicKeySpkiBase64.Trim());
        var signature = Convert.FromBase64String(signatureBase64.Trim());
        // The signature covers the UTF-8 bytes of the payload text after JSON unescaping, so the
        // signer must sign exactly that string.
        var data = Encoding.UTF8.GetBytes(payload);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);

        // IEEE P1363 format expects r and s concatenated as raw values, 64 bytes for a P-256 key,
        // rather than a DER sequence. Base64 errors surface as FormatException and bad key data as
        // CryptographicException, and VerifyManifest maps both to SecondAlt.
        return ecdsa.VerifyData(
            data,
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
