/*
 * Returns the chosen dialog action with the lot fields as raw strings, each empty when omitted.
 */
namespace GalriNor.App.ViewModels;

public sealed record EditLotInfoDialogResult(
    EditLotInfoDialogAction Action,
    string ParcelType = "",
    string ObjectCount = "",
    string PriorityNumber = "",
    string LotNumber = "",
    string Claimant = "",
    string BlockNumber = "");
