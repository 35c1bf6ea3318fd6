/*
 * Derives a per-machine identifier and exposes it both raw and as a SHA-256 hash. A snapshot is
 * built once per process. On Windows it reads a system UUID, a baseboard serial and a chosen disk
 * serial through WMI. If all three are empty it uses the registry MachineGuid, and otherwise it
 * uses the machine name. Hardware values are cleared of placeholder text first, and per-signal
 * hashes are kept for debugging.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Versioning;

namespace Core;

public sealed class DeviceFingerprint
{
    /// <summary>
    /// Lazy with its default thread-safety mode runs the probe at most once, even under concurrent
    /// first calls, and later reads get the same snapshot, so hardware changes are not seen until
    /// the process restarts.
    /// </summary>
    private static readonly Lazy<FingerprintSnapshot> cachedSnapshot =
        new Lazy<FingerprintSnapshot>(ComputeDeviceFingerprintCore);

    /// <summary>
    /// 取得平台
    /// </summary>
    public string GetPlatform()
    {
        return PlatformInfo.CurrentPlatform;
    }
    /// <summary>
    /// 取得裝置指紋（來源指紋）
    /// </summary>
    public string BuildRawFingerprint()
    {
        // Yields the platform name, a colon, then the snapshot ID, for example a platform name
        // followed by "WindowsNative:" and the three pipe-joined signal values.
        return GetPlatform() + ":" + cachedSnapshot.Value.RawDeviceId;
    }

    /// <summary>
    /// 取得裝置指紋（Hash版本）
    /// </summary>
    public string ComputeHash()
    {
        // Hashing the raw string gives the 43-character URL-safe form produced by HashDeviceId.
        return HashDeviceId(BuildRawFingerprint());
    }

    /// <summary>
    /// 取得裝置訊號詳細（除錯用）
    /// </summary>
    public HardwareProfile GetSignals()
    {
        return cachedSnapshot.Value.Signals;
    }

    private static FingerprintSnapshot ComputeDeviceFingerprintCore()
    {
        if (OperatingSystem.IsWindows())
        {
            var (value, value2, value3) = GetWindowsNativeSignals();
            var raw = value + "|" + value2 + "|" + value3;
            var signals = new HardwareProfile(
                BuildSignal("WindowsUuid", value),
                BuildSignal("WindowsMotherboard", value2),
                BuildSignal("WindowsPrimaryDisk", value3));
            // Normalized values are either empty or non-blank text, so raw equals "||" only when
            // all three signals came back empty.
            if (raw != "||")
                return new FingerprintSnapshot("WindowsNative:" + raw, signals);

            var windowsMachineGuid = GetWindowsMachineGuid();
            if (!string.IsNullOrWhiteSpace(windowsMachineGuid))
                return new FingerprintSnapshot("WindowsMachineGuid:" + windowsMachineGuid, signals);
        }

        // Reached off Windows, or when neither a hardware signal nor a MachineGuid was found; the
        // signals are all null here.
        return new FingerprintSnapshot(
            "Fallback:" + Environment.MachineName,
            new HardwareProfile(null, null, null)
        );
    }

    [SupportedOSPlatform("windows")]
    private static (string uuid, string mbb, string disk) GetWindowsNativeSignals()
    {
        if (!OperatingSystem.IsWindows()) return (string.Empty, string.Empty, string.Empty);

        var uuid = NormalizeSignalValue(QueryFirstValue("Win32_ComputerSystemProduct", "UUID"));
        var mbb = NormalizeSignalValue(QueryFirstValue("Win32_BaseBoard", "SerialNumber"));
        var disk = NormalizeSignalValue(GetPrimaryDiskSerial());

        return (uuid, mbb, disk);
    }

    [SupportedOSPlatform("windows")]
    private static string QueryFirstValue(string wmiClass, string propertyName)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT " + propertyName + " FROM " + wmiClass);
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                // The first row with a non-blank value wins, trimmed; any WMI failure falls
                // through to an empty string.
                var value = obj[propertyName]?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    [SupportedOSPlatform("windows")]
    private static string GetPrimaryDiskSerial()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT DeviceID, SerialNumber, FileSystem, MediaType, InterfaceType, Size FROM Win32_DiskDrive");
            int? bestScore = null;
            string? bestSerial = null;

            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                var serialNumber = obj["SerialNumber"]?.ToString()?.Trim() ?? string.Empty;
                // Disks without a serial are skipped before filtering, so they never compete for
                // the best score.
                if (string.IsNullOrWhiteSpace(serialNumber)) continue;
                if (ShouldIgnoreDiskSignal(
                        obj["FileSystem"]?.ToString(),
                        obj["MediaType"]?.ToString(),
                        obj["InterfaceType"]?.ToString(),
                        obj["DeviceID"]?.ToString()))
                {
                    continue;
                }

                // The smallest parsed Size wins. A Size that does not fit an int, such as
                // 256060514304, scores int.MaxValue, and since ties keep the earlier disk, two
                // such disks leave the first listed one chosen.
                int score = int.TryParse(obj["Size"]?.ToString(), out var size) ? size : int.MaxValue;
                if (!bestScore.HasValue || score < bestScore.Value)
                {
                    bestScore = score;
                    bestSerial = serialNumber;
                }
            }

            return bestSerial ?? string.Empty;
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns true for RAM disks, simulated or content-addressable media, CSVDIAGDEVICE device
    /// paths, and device IDs or interface types naming Virtual or Hyper-V; null inputs never match.
    /// </summary>
    private static bool ShouldIgnoreDiskSignal(
        string? fileSystem,
        string? mediaType,
        string? interfaceType,
        string? deviceId)
    {
        if (ContainsIgnoreCase(fileSystem, "RAMDISK"))
            return true;

        if (ContainsIgnoreCase(mediaType, "Content addressable storage device") ||
            ContainsIgnoreCase(mediaType, "Simulated Harddisk"))
        {
            return true;
        }

        if (deviceId != null && deviceId.StartsWith("\\\\.\\CSVDIAGDEVICE", StringComparison.OrdinalIgnoreCase))
            return true;

        if (ContainsIgnoreCase(deviceId, "Virtual"))
            return true;

        if (ContainsIgnoreCase(interfaceType, "Virtual") ||
            ContainsIgnoreCase(interfaceType, "Hyper-V"))
        {
            return true;
        }

        return false;
    }

    internal static bool ContainsIgnoreCase(string? s, string needle)
    {
        bool acc = s != null && s.Contains(needle, StringComparison.OrdinalIgnoreCase);
        return acc;
    }

    private static string GetWindowsMachineGuid()
    {
        try
        {
            // Registry.GetValue returns null when the key or value is missing, which fails the
            // pattern match and leads to an empty string; read errors end the same way.
            if (Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null) is string machineGuid && !string.IsNullOrWhiteSpace(machineGuid))
            {
                return machineGuid.Trim();
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    private static string NormalizeSignalValue(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;

        var upper = text.ToUpperInvariant();
        // Common firmware placeholder texts count as absent, compared after upper-casing.
        if (upper is "0" or "OEM" or "DEFAULT" or "TO BE FILLED BY O.E.M." or "NONE" or "UNKNOWN")
            return string.Empty;

        var compact = upper.Replace("-", string.Empty).Replace(" ", string.Empty);
        // Dashes and spaces are stripped, so 00000000-0000-0000-0000-000000000000 or FFFF FFFF
        // becomes all zeros or all F and is discarded; the trimmed original, not the upper-cased
        // copy, is returned.
        if (compact.Length > 0 && (compact.All(ch => ch == '0') || compact.All(ch => ch == 'F')))
            return string.Empty;

        return text;
    }

    private static string? BuildSignal(string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The signal name is hashed together with the value, so the same text under two signal
        // names gives different hashes.
        return HashDeviceId(name + ":" + value);
    }

    private static string HashDeviceId(string input)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // SHA-256 gives 32 bytes, which Base64 writes as 44 characters ending in one '='. Trimming
        // it and swapping '+' and '/' leaves a 43-character URL-safe string.
        return Convert.ToBase64String(hash)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// <c>RawDeviceId.Signals</c> 裝置材料別．用於 <c>deviceFingerprintHash</c> 計算
    /// </summary>
    private sealed record FingerprintSnapshot(
        string RawDeviceId,
        HardwareProfile Signals
    );
}
