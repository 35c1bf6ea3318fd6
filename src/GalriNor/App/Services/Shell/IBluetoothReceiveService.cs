/*
 * The contract for receiving one file over Bluetooth, as described by a BluetoothReceiveRequest.
 */
namespace GalriNor.App.Services.Shell;

public interface IBluetoothReceiveService
{
    Task<BluetoothReceiveResult> ReceiveFileAsync(
        BluetoothReceiveRequest request,
        CancellationToken cancellationToken = default);
}
