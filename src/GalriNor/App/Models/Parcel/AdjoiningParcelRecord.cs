/*
 * Names the adjoining parcel between corners FromCorner and ToCorner; Owner defaults to empty.
 */
namespace GalriNor.App.Models.Parcel;

public sealed record AdjoiningParcelRecord(int FromCorner, int ToCorner, string ParcelName, string Owner = "");
