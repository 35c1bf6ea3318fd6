/*
 * One boundary row: from and to values plus the adjoining parcel, all strings.
 */
namespace TiePoints;

public sealed record ParcelBoundary(string From, string To, string AdjoiningParcel);
