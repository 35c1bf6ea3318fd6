/*
 * Describes a sideshot encoder dialog's outcome: the chosen action paired with a station position
 * and rows, where every coordinate, azimuth and distance is kept as entered text.
 */
using System;
using System.Collections.Generic;
using Localization;

namespace GalriNor.App.Models.Survey
{
    public sealed record SideshotEncoderRequest
    {
        public string StationNorthing { get; init; } = StringTable.CachedText12515();
        public string StationEasting { get; init; } = StringTable.CachedText12516();
        /// <summary>
        /// Defaults to an empty list rather than null when no rows are given.
        /// </summary>
        public IReadOnlyList<SideshotEncoderRowSnapshot> Rows { get; init; } = Array.Empty<SideshotEncoderRowSnapshot>();
    }

    public sealed record SideshotEncoderRowSnapshot(
        string Azimuth,
        string Distance,
        string Description,
        string Northing,
        string Easting);

    public sealed record SideshotEncoderDialogResult(
        SideshotEncoderDialogAction Action,
        SideshotEncoderRequest Request);
}
