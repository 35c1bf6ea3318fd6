/*
 * Reports how an edit of lot info ended: a success flag, a message for the caller and the updated
 * lot entity, which is set only on success.
 */
using ParcelImport;

namespace GalriNor.App.Services.Parcel;

public sealed record EditLotInfoUpdateResult(
    bool Succeeded,
    string Message,
    ParcelImport.LotInfoEntity? LotInfo)
{
    public static EditLotInfoUpdateResult Success(ParcelImport.LotInfoEntity lotInfo)
    {
        return new EditLotInfoUpdateResult(
            Succeeded: true,
            Message: global::GalriNor.App.Resources.AppText.Get("Updated object LotInfo data.", "Updated object LotInfo data."),
            LotInfo: lotInfo);
    }

    /// <summary>
    /// Failure sets LotInfo to null and passes the caller's message through unchanged.
    /// </summary>
    public static EditLotInfoUpdateResult Failure(string message)
    {
        return new EditLotInfoUpdateResult(
            Succeeded: false,
            Message: message,
            LotInfo: null);
    }
}
