/*
 * One boundary course: a bearing-or-azimuth string and its distance.
 */
namespace GalriNor.App.Models.Parcel;

public sealed record BoundaryCourseInput(string BearingOrAzimuth, double Distance);
