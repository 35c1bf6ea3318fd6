/*
 * Declares the licensing contracts: a client for a licensing backend covering activation,
 * subscription and license snapshots; the public key constant; license checks and providers; and
 * the keypad and overlay interfaces used by the UI. The current license can be read synchronously
 * from the cache or fetched asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.Models.Licensing;
using GalriNor.App.Services.Input;
using GalriNor.App.Services.Licensing;

namespace Core;

public interface ILicenseCodeSender
{
    Task SendAsync(string code);
}

public interface ILicenseClient
{
    string RequestCode { get; }
    string DeviceIdHash { get; }
    string Platform { get; }
    string BackendBaseUrl { get; }
    Task<bool> CheckActivationAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// organization is optional and defaults to null. Every async member here takes a
    /// CancellationToken that defaults to none.
    /// </summary>
    Task<StandaloneLicenseRecord> ActivateAsync(string licenseKey, string email, string organization = null, CancellationToken cancellationToken = default);
    Task<SubscriptionActionResponse> GetSubscriptionStatusAsync(CancellationToken cancellationToken = default);
    Task<SubscriptionActionResponse> CancelSubscriptionAsync(CancellationToken cancellationToken = default);
    Task<StandaloneLicenseSnapshot> RefreshLicenseAsync(string email, CancellationToken cancellationToken = default);
    Task<StandaloneLicenseSnapshot> GetLicenseSnapshotAsync(CancellationToken cancellationToken = default);
    StandaloneLicenseSnapshot GetCachedLicense();
    void ClearCachedLicense();
}

public static class LicensePublicKeys
{
    /// <summary>
    /// Because this is const, the key is copied into each assembly compiled against it, so changing
    /// it means rebuilding those assemblies too.
    /// </summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEtq8CA1y+fMLbnF7SsQkIdegYzLutt1ae8tiFvyV/raH0XHIjhfO+Je/FCYMs6AS2iqT8N3RTb8n5iKQHj3fztg==";
}

public interface ILicenseProvider
{
    string Name { get; }
    LicenseKind GetKind();
}

public enum ActivationStatus
{
    First,
    FirstAlt
}

public enum SubscriptionStatus
{
    First,
    FirstAlt,
    Second
}

public enum LicenseFeature
{
    First,
    FirstAlt,
    Second,
    SecondAlt,
    Third,
    ThirdAlt,
    Fourth,
    FourthAlt,
    /// <summary>
    /// Import is declared last, so it takes the value 8, after the eight positional members.
    /// </summary>
    Import
}

public enum LicenseErrorKind
{
    First,
    FirstAlt,
    Second
}

public enum LicenseKind
{
    First,
    FirstAlt,
    Second
}

public interface ILicenseCheck
{
    string Name { get; }
    bool IsValid();
}

public enum LicenseSource
{
    First,
    FirstAlt,
    Second
}

public interface IOverlayHost
{
    void SetVisible(bool visible);
}

public interface IVirtualKeypad
{
    VirtualKeypadMode Mode { get; set; }
    bool IsVisible { get; }
    bool IsPinned { get; }
    IInputElement ActiveInputTarget { get; }
    bool IsCommandLineTarget { get; }
    void Attach(Control control);
    void Show();
    void Hide();
    void Pin();
    void Unpin();
}

public static class ScopeConstants
{
    /// <summary>
    /// The fixed scope name for all scopes, kept as one constant so every caller matches the same
    /// text.
    /// </summary>
    public const string AllScope = "All";
}
