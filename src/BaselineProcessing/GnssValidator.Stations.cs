using GalriNor.App.Models.Gnss;

namespace BaselineProcessing
{
    public sealed partial class GnssValidator
    {
        /// <summary>
        /// A control coordinate is usable when the station has a valid coordinate.
        /// </summary>
        private static bool B(GnssStation station) => station.HasValidCoordinate;

        /// <summary>
        /// Station that can hold a constrained network: a used known control whose coordinate comes
        /// from a reliable source.
        /// </summary>
        private static bool a(GnssStation station) => station.Use && station.HasReliableKnownCoordinate;

        /// <summary>
        /// Station that can hold a minimally constrained network: a used known control with a usable
        /// coordinate.
        /// </summary>
        private static bool b(GnssStation station) => station.Use && station.IsKnownControl && B(station);
    }
}
