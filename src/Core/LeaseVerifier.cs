/*
 * Checks a signed lease offline. The outer JSON holds a version, an algorithm name, a payload
 * string and a base64url signature. The payload's exact UTF-8 bytes are verified against an ECDSA
 * public key in SPKI form before the payload is parsed at all. The payload's product, device,
 * install, status and time fields are then checked in order, and the first check that fails
 * returns an invalid result with its own reason text. The Get helpers turn missing or wrongly
 * typed fields into empty, zero or null, and parse, base64 and key-import errors are caught and
 * mapped to invalid results.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Localization;
using GalriNor.App.Services.Licensing;

namespace Core;

/// <summary>
/// Verifies standalone lease tokens offline using the embedded ECDSA P-256 public key.
/// </summary>
public sealed class LeaseVerifier
{
    private const string ProductName = "GalriNor";
    private const string SignatureAlgorithm = "ECDSA-P256-SHA256";
    /// <summary>
    /// Base64 SPKI key text, fixed at construction; if it is blank, every call to VerifySignedLease
    /// returns invalid before any parsing.
    /// </summary>
    private readonly string _publicKeySpkiBase64;

    public LeaseVerifier(string? publicKeySpkiBase64 = null)
    {
        // A non-blank argument wins and is trimmed; otherwise the key comes from
        // StringTable.cqp().
        _publicKeySpkiBase64 = ResolvePublicKey(publicKeySpkiBase64);
    }

    /// <summary>
    /// allowExpiredLease skips only the expiry check; the issued-at skew check still applies.
    /// localTimeUtc is compared against token times converted to UTC.
    /// </summary>
    public StandaloneLeaseVerificationResult VerifySignedLease(string signedLeaseJson, string expectedDeviceId, string expectedInstallId, DateTimeOffset localTimeUtc, bool allowExpiredLease = false)
    {
        if (string.IsNullOrWhiteSpace(signedLeaseJson))
        {
            return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqa());
        }

        if (string.IsNullOrWhiteSpace(_publicKeySpkiBase64))
        {
            return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqB());
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(signedLeaseJson);
            JsonElement root = document.RootElement;

            int version = GetInt32(root, StringTable.cqb());
            string algorithm = GetString(root, StringTable.cqC());
            // The payload is kept as a string rather than a nested object, so the signature covers
            // exactly the characters that were signed; re-serializing a parsed object could change
            // those bytes.
            string payloadJson = GetString(root, StringTable.cqc());
            string signature = GetString(root, StringTable.cqD());

            // GetInt32 yields 0 for a missing or non-integer version, so such envelopes are
            // rejected here.
            if (version != 2)
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqd());
            }

            if (!string.Equals(algorithm, StringTable.cqE(), StringComparison.Ordinal))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqe());
            }

            if (string.IsNullOrWhiteSpace(payloadJson) || string.IsNullOrWhiteSpace(signature))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqF());
            }

            // The signature is checked before any payload field is read, so no payload value is
            // trusted unverified.
            if (!VerifySignature(payloadJson, signature))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqf());
            }

            using JsonDocument payloadDocument = JsonDocument.Parse(payloadJson);
            JsonElement payload = payloadDocument.RootElement;

            string tokenProduct = GetString(payload, StringTable.cqG());
            if (!string.Equals(tokenProduct, StringTable.aqg(), StringComparison.Ordinal))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqg());
            }

            string tokenDevice = GetString(payload, StringTable.cqH());
            // Device ids must match case-sensitively, while install ids below ignore case.
            if (!string.Equals(tokenDevice, expectedDeviceId, StringComparison.Ordinal))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqh());
            }

            string tokenInstall = GetString(payload, StringTable.cqI());
            if (!string.Equals(tokenInstall, expectedInstallId, StringComparison.OrdinalIgnoreCase))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqi());
            }

            string tokenStatus = GetString(payload, StringTable.cqJ());
            if (!IsActiveStatus(tokenStatus))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqj());
            }

            // The perpetual flag is set only when this field equals StringTable.cqk(), ignoring
            // case.
            bool isPerpetual = string.Equals(GetString(payload, StringTable.cqK()), StringTable.cqk(), StringComparison.OrdinalIgnoreCase);

            DateTimeOffset? issuedAt = GetDateTimeOffset(payload, StringTable.cqL());
            DateTimeOffset? expiresAt = GetDateTimeOffset(payload, StringTable.cql());
            DateTimeOffset? paidUntil = GetDateTimeOffset(payload, StringTable.cqM());

            // paidUntil is optional and may be null in the result, but both issued and expiry
            // times are required.
            if (!issuedAt.HasValue || !expiresAt.HasValue)
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqm());
            }

            // Allows ten minutes of clock skew: for a token issued at 12:00, a local time of 11:50
            // passes and 11:49 is rejected as issued in the future.
            if (localTimeUtc < issuedAt.Value.AddMinutes(-10))
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqN());
            }

            // Expiry is exclusive: a lease whose expiry equals the local time is already rejected.
            if (!allowExpiredLease && expiresAt.Value <= localTimeUtc)
            {
                return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqn());
            }

            // The token's issued-at time becomes the result's ServerTimeUtc.
            return StandaloneLeaseVerificationResult.CreateValid(issuedAt.Value, expiresAt.Value, paidUntil, tokenStatus, isPerpetual);
        }
        catch (JsonException)
        {
            // Raised for malformed JSON in either the envelope or the payload.
            return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqO());
        }
        catch (FormatException)
        {
            // Raised by invalid base64 in the stored key or in the signature.
            return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqo());
        }
        catch (CryptographicException)
        {
            // Raised when the key bytes cannot be imported as a public key.
            return StandaloneLeaseVerificationResult.CreateInvalid(StringTable.cqP());
        }
    }

    private bool VerifySignature(string payloadJson, string signatureBase64Url)
    {
        byte[] subjectPublicKeyInfoBytes = Convert.FromBase64String(_publicKeySpkiBase64);
        byte[] signatureBytes = DecodeBase64Url(signatureBase64Url);
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson);

        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfoBytes, out _);
        // The signature must be the fixed-width r and s values joined together, not DER-encoded.
        return ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private static string ResolvePublicKey(string? publicKeySpkiBase64)
    {
        if (!string.IsNullOrWhiteSpace(publicKeySpkiBase64))
        {
            return publicKeySpkiBase64.Trim();
        }

        return StringTable.cqp();
    }

    private static bool IsActiveStatus(string tokenStatus)
    {
        // Trims and lowercases before comparing, so a listed value matches only if it is itself
        // lowercase. An empty status or any of the eight listed values counts as inactive; every
        // other value counts as active.
        string normalized = tokenStatus.Trim().ToLowerInvariant();

        return normalized.Length > 0 &&
               normalized != StringTable.cqQ() &&
               normalized != StringTable.cqq() &&
               normalized != StringTable.cqR() &&
               normalized != StringTable.cqr() &&
               normalized != StringTable.cqS() &&
               normalized != StringTable.cqs() &&
               normalized != StringTable.cqT() &&
               normalized != StringTable.cqt();
    }

    private static string GetString(JsonElement element, string propertyName)
    {
        // Numbers, nulls and other non-string values are treated like a missing property.
        if (!element.TryGetProperty(propertyName, out JsonElement child) || child.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return child.GetString() ?? string.Empty;
    }

    private static int GetInt32(JsonElement element, string propertyName)
    {
        // A missing property, or a number outside the Int32 range, gives 0.
        if (!element.TryGetProperty(propertyName, out JsonElement child) || !child.TryGetInt32(out int value))
        {
            return 0;
        }

        return value;
    }

    private static DateTimeOffset? GetDateTimeOffset(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement child) ||
            child.ValueKind != JsonValueKind.String ||
            !DateTimeOffset.TryParse(child.GetString(), out DateTimeOffset value))
        {
            return null;
        }

        // Sets the offset to zero so the times stored in the result read as UTC.
        return value.ToUniversalTime();
    }

    private static byte[] DecodeBase64Url(string base64Url)
    {
        string normalized = base64Url.Replace('-', '+').Replace('_', '/');
        int padding = normalized.Length % 4;
        // Restores the padding removed by base64url: 86 characters leave remainder 2, so two '='
        // are added; remainder 1 cannot be valid, and FromBase64String then throws
        // FormatException, which the caller reports as invalid.
        normalized = normalized.PadRight(normalized.Length + (padding == 0 ? 0 : 4 - padding), '=');
        return Convert.FromBase64String(normalized);
    }
}
