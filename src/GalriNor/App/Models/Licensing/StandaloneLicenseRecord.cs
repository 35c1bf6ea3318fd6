/*
 * Holds a standalone license as a mutable object that Newtonsoft.Json reads and writes under fixed
 * camel-case names. Because of this, renaming a C# property keeps the stored format, while
 * changing a JsonProperty string stops existing files from mapping to that property.
 */
using System;
using Newtonsoft.Json;

namespace GalriNor.App.Models.Licensing;

public sealed class StandaloneLicenseRecord
{
    /// <summary>
    /// New instances start at schema version 2, and deserializing keeps that value unless the JSON
    /// contains schemaVersion.
    /// </summary>
    [JsonProperty("schemaVersion")]
    public int SchemaVersion { get; set; } = 2;

    /// <summary>
    /// Non-nullable strings default to empty, so readers see null only if the JSON sets it
    /// explicitly.
    /// </summary>
    [JsonProperty("deviceIdHash")]
    public string DeviceIdHash { get; set; } = string.Empty;

    [JsonProperty("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("organization")]
    public string? Organization { get; set; }

    [JsonProperty("plan")]
    public string? Plan { get; set; }

    [JsonProperty("subscriptionId")]
    public string? SubscriptionId { get; set; }

    [JsonProperty("paymongoSubscriptionId")]
    public string? PaymongoSubscriptionId { get; set; }

    [JsonProperty("licenseStatus")]
    public string? LicenseStatus { get; set; }

    [JsonProperty("protectedDeviceToken")]
    public string? ProtectedDeviceToken { get; set; }

    [JsonProperty("activatedAtUtc")]
    public DateTimeOffset? ActivatedAtUtc { get; set; }

    [JsonProperty("paidUntilUtc")]
    public DateTimeOffset? PaidUntilUtc { get; set; }

    [JsonProperty("leaseExpiresAtUtc")]
    public DateTimeOffset? LeaseExpiresAtUtc { get; set; }

    [JsonProperty("lastServerTimeUtc")]
    public DateTimeOffset? LastServerTimeUtc { get; set; }

    [JsonProperty("lastValidatedAtUtc")]
    public DateTimeOffset? LastValidatedAtUtc { get; set; }

    [JsonProperty("lastObservedUtc")]
    public DateTimeOffset? LastObservedUtc { get; set; }

    [JsonProperty("signedLeaseJson")]
    public string? SignedLeaseJson { get; set; }

    [JsonProperty("lastCheckoutUrl")]
    public string? LastCheckoutUrl { get; set; }

    [JsonProperty("lastManageUrl")]
    public string? LastManageUrl { get; set; }

    /// <summary>
    /// This alias has no JsonProperty and reads and writes PaidUntilUtc, so both names share one
    /// value. Newtonsoft still serializes it by default under its C# name.
    /// </summary>
    public DateTimeOffset? CurrentPeriodEndUtc
    {
        get => PaidUntilUtc;
        set => PaidUntilUtc = value;
    }
}
