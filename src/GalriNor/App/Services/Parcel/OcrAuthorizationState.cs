/*
 * Immutable record that bundles whether OCR may run with the texts and visibility flags for a
 * licence message and the API key controls. Four shared presets cover the combinations.
 * OcrLicenseResolver.GetAuthorizationState returns either DevelopmentEnabled or
 * StandaloneWorkerManaged.
 */
using System;

namespace GalriNor.App.Services.Parcel;

/// <summary>
/// As a positional record it has value equality, so a state built with the same ten values equals a
/// preset. Each preset is one instance, created once by its get-only static initializer.
/// </summary>
public sealed record OcrAuthorizationState(
    bool IsOcrAllowed,
    bool IsDevelopmentMode,
    string LicenseMessage,
    string ApiKeyLabel,
    string ApiKeyStatus,
    bool IsLicenseMessageVisible,
    bool IsApiKeyStatusVisible,
    bool IsApiKeyInputVisible,
    bool IsSaveApiKeyVisible,
    bool IsEditApiKeyVisible)
{
    /// <summary>
    /// Hides the licence message and every key control, showing only the status line about an
    /// environment key.
    /// </summary>
    public static OcrAuthorizationState DevelopmentEnabled { get; } = new(
        IsOcrAllowed: true,
        IsDevelopmentMode: true,
        LicenseMessage: string.Empty,
        ApiKeyLabel: "Development mode enabled",
        ApiKeyStatus: "Environment API key will be used if present",
        IsLicenseMessageVisible: false,
        IsApiKeyStatusVisible: true,
        IsApiKeyInputVisible: false,
        IsSaveApiKeyVisible: false,
        IsEditApiKeyVisible: false);

    /// <summary>
    /// Shows the licence message and status line with no way to enter or edit a key.
    /// </summary>
    public static OcrAuthorizationState StandaloneWorkerManaged { get; } = new(
        IsOcrAllowed: true,
        IsDevelopmentMode: false,
        LicenseMessage: "AI features are enabled for this device through the standalone server.",
        ApiKeyLabel: "Development mode enabled",
        ApiKeyStatus: "Standalone server manages AI keys",
        IsLicenseMessageVisible: true,
        IsApiKeyStatusVisible: true,
        IsApiKeyInputVisible: false,
        IsSaveApiKeyVisible: false,
        IsEditApiKeyVisible: false);

    /// <summary>
    /// Same values as StandaloneWorkerManaged except that IsEditApiKeyVisible is true.
    /// </summary>
    public static OcrAuthorizationState StoredUserKeyEnabled { get; } = new(
        IsOcrAllowed: true,
        IsDevelopmentMode: false,
        LicenseMessage: "AI features are enabled for this device through the standalone server.",
        ApiKeyLabel: "Development mode enabled",
        ApiKeyStatus: "Standalone server manages AI keys",
        IsLicenseMessageVisible: true,
        IsApiKeyStatusVisible: true,
        IsApiKeyInputVisible: false,
        IsSaveApiKeyVisible: false,
        IsEditApiKeyVisible: true);

    /// <summary>
    /// Swaps the status line for key input and save controls, while IsOcrAllowed stays true.
    /// </summary>
    public static OcrAuthorizationState UserKeyRequired { get; } = new(
        IsOcrAllowed: true,
        IsDevelopmentMode: false,
        LicenseMessage: "AI features are enabled for this device through the standalone server.",
        ApiKeyLabel: "Development mode enabled",
        ApiKeyStatus: "Standalone server manages AI keys",
        IsLicenseMessageVisible: true,
        IsApiKeyStatusVisible: false,
        IsApiKeyInputVisible: true,
        IsSaveApiKeyVisible: true,
        IsEditApiKeyVisible: false);
}
