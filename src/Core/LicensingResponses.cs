using System.Text.Json;
using System.Text.Json.Serialization;

namespace Core;

/// <summary>
/// Answer of the licence validation route. A missing or inactive licence comes back with Active
/// false and an Error or Message that says why.
/// </summary>
public sealed class ValidateLicenseResponse
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("deviceAllowed")]
    public bool? DeviceAllowed { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }

    [JsonPropertyName("licenseStatus")]
    public string? LicenseStatus { get; set; }

    [JsonPropertyName("paidUntil")]
    public DateTimeOffset? PaidUntil { get; set; }

    [JsonPropertyName("leaseExpiresAt")]
    public DateTimeOffset? LeaseExpiresAt { get; set; }

    [JsonPropertyName("serverTime")]
    public DateTimeOffset? ServerTime { get; set; }

    [JsonPropertyName("signedLease")]
    public JsonElement? SignedLease { get; set; }
}

/// <summary>
/// Answer of the licence lookup and device activation routes. Recover says which recovery the
/// server offers; DeviceToken is the token the device keeps once activated.
/// </summary>
public sealed class LicenseRecoveryResponse
{
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("recover")]
    public string? Recover { get; set; }

    [JsonPropertyName("deviceAllowed")]
    public bool? DeviceAllowed { get; set; }

    [JsonPropertyName("deviceToken")]
    public string? DeviceToken { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("plan")]
    public string? Plan { get; set; }

    [JsonPropertyName("licenseStatus")]
    public string? LicenseStatus { get; set; }

    [JsonPropertyName("paidUntil")]
    public DateTimeOffset? PaidUntil { get; set; }

    [JsonPropertyName("leaseExpiresAt")]
    public DateTimeOffset? LeaseExpiresAt { get; set; }

    [JsonPropertyName("serverTime")]
    public DateTimeOffset? ServerTime { get; set; }

    [JsonPropertyName("signedLease")]
    public JsonElement? SignedLease { get; set; }
}

/// <summary>
/// Answer of the subscription status, cancel and deactivate routes.
/// </summary>
public sealed class SubscriptionActionResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("paidUntil")]
    public DateTimeOffset? PaidUntil { get; set; }

    [JsonPropertyName("nextActionUrl")]
    public string? NextActionUrl { get; set; }
}

/// <summary>
/// Answer of the subscription creation route: the new subscription, where to pay, and the device
/// token.
/// </summary>
public sealed class CreateSubscriptionResponse
{
    [JsonPropertyName("plan")]
    public string? Plan { get; set; }

    [JsonPropertyName("subscriptionId")]
    public string? SubscriptionId { get; set; }

    [JsonPropertyName("paymongoSubscriptionId")]
    public string? PaymongoSubscriptionId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("checkoutUrl")]
    public string? CheckoutUrl { get; set; }

    [JsonPropertyName("nextActionUrl")]
    public string? NextActionUrl { get; set; }

    [JsonPropertyName("deviceToken")]
    public string? DeviceToken { get; set; }
}

/// <summary>
/// Answer of the OCR route that the licensing server relays: the full text and the word boxes.
/// </summary>
public sealed class GoogleVisionOcrResponse
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("words")]
    public List<GoogleVisionOcrWord> Words { get; set; } = new();
}

/// <summary>
/// One recognised word and its box in page units.
/// </summary>
public sealed class GoogleVisionOcrWord
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("left")]
    public double Left { get; set; }

    [JsonPropertyName("top")]
    public double Top { get; set; }

    [JsonPropertyName("right")]
    public double Right { get; set; }

    [JsonPropertyName("bottom")]
    public double Bottom { get; set; }
}
