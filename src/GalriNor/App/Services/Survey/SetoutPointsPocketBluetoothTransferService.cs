/*
 * Wraps a platform Bluetooth file transfer and turns its outcome into the survey module's own
 * result record. BluetoothSender forwards a file path to an injected transfer service, or to the
 * platform's current one when none is given, and maps the reply onto
 * SetoutPointsBluetoothSendResult. That record's factories supply a default success message and
 * carry whether the user must be told of a failure.
 */
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Survey
{
    public sealed record SetoutPointsBluetoothSendResult(
        bool Succeeded,
        string Message,
        string? FilePath = null,
        bool RequiresUserMessage = true)
    {
        public static SetoutPointsBluetoothSendResult Success(string filePath, string? message = null) =>
            new(
                true,
                message ?? "Bluetooth 送信画面を表示しました。",
                filePath);

        public static SetoutPointsBluetoothSendResult Failure(
            string message,
            bool requiresUserMessage = true) =>
            new(false, message, RequiresUserMessage: requiresUserMessage);
    }
}

namespace App.LotAdjustment
{
    public sealed class BluetoothSender
    {
        private readonly IBluetoothFileTransferService _inner;

        public BluetoothSender(IBluetoothFileTransferService? inner = null)
        {
            // Falls back to the platform default when no service is injected.
            _inner = inner ?? PlatformBluetoothFileTransferServices.Current;
        }

        public async Task<SetoutPointsBluetoothSendResult> SendSetoutFileAsync(string filePath)
        {
            var sendResult = await _inner.SendFileAsync(filePath);
            // A successful send that reports no file path gives an empty path rather than null.
            return sendResult.Succeeded
                ? SetoutPointsBluetoothSendResult.Success(sendResult.FilePath ?? string.Empty, sendResult.Message)
                : SetoutPointsBluetoothSendResult.Failure(sendResult.Message, sendResult.RequiresUserMessage);
        }
    }
}
