/*
 * Immutable result of a parcel partition: success flag, message and lot count.
 */
namespace GalriNor.App.Services.Parcel;

public sealed record ParcelPartitionExecutionResult(bool Success, string Message, int ResultantLotCount);
