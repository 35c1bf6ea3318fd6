/*
 * Completes at once with a failed BluetoothReceiveResult carrying the StringTable.eaW text,
 * ignoring both the request and the cancellation token.
 */
#nullable disable
using System.Threading;
using System.Threading.Tasks;
using Localization;
using GalriNor.App.Services.Shell;

namespace App.BluetoothTransfer;

public sealed class UnsupportedBluetoothReceiveService : IBluetoothReceiveService
{
    public Task<BluetoothReceiveResult> ReceiveFileAsync(BluetoothReceiveRequest? request, CancellationToken cancellationToken = default(CancellationToken))
    {
        return Task.FromResult(BluetoothReceiveResult.Failure(StringTable.eaW()));
    }
}
