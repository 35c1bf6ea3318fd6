/*
 * Sends one file over Bluetooth and reports the transfer result.
 */
namespace GalriNor.App.Services.Shell;

public interface IBluetoothFileTransferService
{
    Task<BluetoothFileTransferResult> SendFileAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}
