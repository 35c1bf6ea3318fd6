using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed partial class GnssNetworkAdjuster
{
    private static bool IsKnownControl(GnssStation station) => station.IsKnownControl;

    /// <summary>
    /// A known control that can anchor the network: it has all three known ECEF coordinates.
    /// </summary>
    private static bool IsKnownControlStation(GnssStation station)
        => station.IsKnownControl
           && station.KnownEcefX.HasValue
           && station.KnownEcefY.HasValue
           && station.KnownEcefZ.HasValue;

    /// <summary>
    /// A station whose position is fixed in all three ECEF axes, known or propagated from the
    /// baselines.
    /// </summary>
    private static bool IsFixedPositionStation(GnssStation station)
        => (station.KnownEcefX ?? station.ApproxEcefX).HasValue
           && (station.KnownEcefY ?? station.ApproxEcefY).HasValue
           && (station.KnownEcefZ ?? station.ApproxEcefZ).HasValue;
}
