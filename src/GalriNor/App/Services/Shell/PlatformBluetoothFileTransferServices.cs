using System.Threading;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Shell;

/// <summary>
/// Process-wide holder for the platform's send service; it always holds an instance. A platform
/// that can hand files to its Bluetooth send screen assigns its own service at start-up.
/// </summary>
public static class PlatformBluetoothFileTransferServices
{
    private static IBluetoothFileTransferService _current = new UnsupportedBluetoothFileTransferService();

    /// <summary>
    /// Assigning null restores the unsupported fallback, so callers never need a null check.
    /// </summary>
    public static IBluetoothFileTransferService Current
    {
        get => _current;
        set => _current = value ?? new UnsupportedBluetoothFileTransferService();
    }
}

/// <summary>
/// Send service of a platform without Bluetooth file transfer: every send fails with a message.
/// </summary>
public sealed class UnsupportedBluetoothFileTransferService : IBluetoothFileTransferService
{
    private const string NotSupported = nameof(NotSupported);

    public Task<BluetoothFileTransferResult> SendFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(BluetoothFileTransferResult.Failure(NotSupported));
    }
}
