namespace GalriNor.App.Services.Location;

/// <summary>
/// Names of the location providers as Core.LocationOverlayController lists them, so a selected
/// provider name can be matched against them.
/// </summary>
public static class LocationProviderKeys
{
    public const string Android = "Device GPS";
    public const string Bluetooth = "Bluetooth NMEA";
    public const string Wifi = "WiFi NMEA";
}
