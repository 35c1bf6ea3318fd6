namespace GalriNor.App.ViewModels;

/// <summary>
/// One region line of the license dashboard, as display text.
/// </summary>
public sealed record LicenseRegionRow(string Region, string TotalDevices, string ActiveNow, string Share);

/// <summary>
/// One device line of the license dashboard, as display text; a missing value shows as
/// AppRuntime.EmptyValue.
/// </summary>
public sealed record LicenseDeviceRow(
    string DeviceId,
    string Kind,
    string HardwareIdHash,
    string Email,
    string Organization,
    string Status,
    string LastSeenAt,
    string CurrentPeriodEndUtc);
