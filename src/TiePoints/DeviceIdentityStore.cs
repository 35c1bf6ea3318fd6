/*
 * Keeps one identity for this device in a JSON file in the user data directory. LoadOrCreate
 * returns the stored identity when it reads cleanly and has a DeviceId. Otherwise it generates a
 * new one and tries to save it. Read and write failures are logged rather than thrown, so a caller
 * always gets an identity, but if saving fails the next launch produces a different DeviceId.
 */
using System.Text.Json;

namespace TiePoints;

/// <summary>
/// Stores the identity of this device in a private app data file.
/// </summary>
public sealed class DeviceIdentityStore
{
    /// <summary>
    /// Indentation only affects the saved file; reading uses default options, which match the
    /// property names that serialization writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Reads the device identity or creates and persists it on first launch.
    /// </summary>
    public DeviceIdentity LoadOrCreate()
    {
        string path = GetIdentityPath();

        try
        {
            if (File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(path));
                // A file that parses but has a blank DeviceId is treated as absent and gets
                // overwritten below.
                if (stored is not null && !string.IsNullOrWhiteSpace(stored.DeviceId))
                {
                    return stored;
                }
            }
        }
        catch (Exception exception)
        {
            // A corrupt or unreadable file falls through to creating a fresh identity.
            global::CloudSync2.AppLogger.LogException(exception, "Unable to read device profile");
        }

        // The "D" format gives the 36-character hyphenated GUID. Platform is "Android" on Android
        // and the PlatformID name elsewhere.
        DeviceIdentity result = new DeviceIdentity(
            Guid.NewGuid().ToString("D"),
            Environment.MachineName,
            OperatingSystem.IsAndroid() ? "Android" : Environment.OSVersion.Platform.ToString());

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(result, JsonOptions));
        }
        catch (Exception exception)
        {
            // The generated identity is still returned, but it lives only for this run.
            global::CloudSync2.AppLogger.LogException(exception, "Unable to persist device profile");
        }

        return result;
    }

    private static string GetIdentityPath()
    {
        return Path.Combine(global::CloudSync2.AppLogger.UserDataDirectory, "device-profile.json");
    }
}

/// <summary>
/// Stable identity of a device.
/// </summary>
public sealed class DeviceIdentity
{
    /// <summary>
    /// Parameterless constructor used by the JSON deserializer, which then fills the properties
    /// through their setters.
    /// </summary>
    public DeviceIdentity()
    {
    }

    public DeviceIdentity(string deviceId, string deviceName, string platform)
    {
        DeviceId = deviceId;
        DeviceName = deviceName;
        Platform = platform;
    }

    public string DeviceId
    {
        get
        {
            return this.deviceId;
        }
        set
        {
            this.deviceId = value;
        }
    }

    public string DeviceName
    {
        get
        {
            return this.deviceName;
        }
        set
        {
            this.deviceName = value;
        }
    }

    public string Platform
    {
        get
        {
            return this.platform;
        }
        set
        {
            this.platform = value;
        }
    }

    /// <summary>
    /// Fields start as empty strings, so an identity built with the parameterless constructor reads
    /// as blank rather than null.
    /// </summary>
    private string deviceId = string.Empty;

    private string deviceName = string.Empty;

    private string platform = string.Empty;
}
