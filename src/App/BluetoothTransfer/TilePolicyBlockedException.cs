/*
 * Exception for tile responses treated as a policy block rather than an ordinary failure.
 */
#nullable enable
using TiePoints;

namespace App.BluetoothTransfer;

public sealed class TilePolicyBlockedException(string message) : TileRequestException(message);
