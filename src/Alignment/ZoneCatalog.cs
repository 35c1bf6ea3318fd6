/*
 * Fixed table of five transverse Mercator zones with central meridians from 117° to 125° in 2°
 * steps. They share latitude of origin 0, scale factor 0.99995, false easting 500000 and false
 * northing 0. Both lookups fall back to the last zone, the 125° one, instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace Alignment;

internal static class ZoneCatalog
{
    /// <summary>
    /// Entry order matters: the last entry is the fallback for both lookups below.
    /// </summary>
    private static readonly List<TransverseMercatorZone> Zones = new(5)
    {
        new TransverseMercatorZone(
            StringTable.boI(),
            117.0,
            3121,
            0.0,
            0.99995,
            500000.0,
            0.0),
        new TransverseMercatorZone(
            StringTable.boi(),
            119.0,
            3122,
            0.0,
            0.99995,
            500000.0,
            0.0),
        new TransverseMercatorZone(
            StringTable.boJ(),
            121.0,
            3123,
            0.0,
            0.99995,
            500000.0,
            0.0),
        new TransverseMercatorZone(
            StringTable.boj(),
            123.0,
            3124,
            0.0,
            0.99995,
            500000.0,
            0.0),
        new TransverseMercatorZone(
            StringTable.boD(),
            125.0,
            3125,
            0.0,
            0.99995,
            500000.0,
            0.0)
    };

    /// <summary>
    /// The name match ignores case. A null or unmatched name makes Equals false for every zone, so
    /// the result is Zones[^1].
    /// </summary>
    public static TransverseMercatorZone FindZone(string name) => Zones.FirstOrDefault(zone => zone.ZoneName.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? Zones[^1];

    /// <summary>
    /// ElementAtOrDefault yields null for negative or too-large indexes, so an index of 5 or −1
    /// also returns the last zone.
    /// </summary>
    public static TransverseMercatorZone ZoneAt(int index) => Zones.ElementAtOrDefault(index) ?? Zones[^1];
}
