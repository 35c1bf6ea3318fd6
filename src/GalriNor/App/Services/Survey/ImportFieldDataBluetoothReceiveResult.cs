/*
 * Holds the outcome of a Bluetooth field-data import; the two factories pair the Success flag with
 * its matching path and message.
 */
namespace GalriNor.App.Services.Survey
{
    public sealed record ImportFieldDataBluetoothReceiveResult(bool Success, string FilePath, string Message)
    {
        public static ImportFieldDataBluetoothReceiveResult CreateSuccess(string filePath)
            => new(true, filePath, "蓝牙导入成功");

        /// <summary>
        /// Failure results carry a null FilePath, so callers should check Success before using the
        /// path.
        /// </summary>
        public static ImportFieldDataBluetoothReceiveResult CreateFailure(string message)
            => new(false, null, message);
    }
}
