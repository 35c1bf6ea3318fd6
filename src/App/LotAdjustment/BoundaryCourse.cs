/*
 * One surveyed call between two named points, with every field kept as raw text.
 */
namespace App.LotAdjustment;

public sealed record BoundaryCourse(
    string From,
    string To,
    string Ns,
    string Degrees,
    string Minutes,
    string Ew,
    string Distance,
    string Adjoining = "");
