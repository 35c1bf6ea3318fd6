using System;
using System.Collections.Generic;
using System.Linq;
using Collections;

namespace GalriNor.App.Services.Location;

/// <summary>
/// Coordinate zone and datum required to project latitude/longitude into the plane-zone-slice world space.
/// </summary>
/// <param name="Datum">EPSG geographic CRS name, such as PRS92 or WGS84.</param>
/// <param name="Zone">EPSG projected CRS name/code for the Philippine 1992 TM zone.</param>
public sealed record LocationProjectionSettings(string Datum, string Zone)
{
	/// <summary>Default datum for geographic coordinates.</summary>
	public const string Prs92Code = "PRS92";

	/// <summary>Default projected CRS title for EPSG:25391.</summary>
	public const string DefaultProjection = "Luzon 1911 / Philippines";

	/// <summary>EPSG geographic CRS names selectable for location projection.</summary>
	public static readonly IReadOnlyList<string> KnownDatums = new ArrayReadOnlyList<string>(new[]
	{
		"PRS92",
		"WGS84"
	});

	/// <summary>EPSG projected CRS names selectable for location projection.</summary>
	public static readonly IReadOnlyList<string> KnownZones = new ArrayReadOnlyList<string>(new[]
	{
		"Luzon 1911 / Philippines",
		"Luzon 1911 / Before - Ph",
		"Luzon 1911 / Luzon - Ph",
		"Luzon 1911 / After - Ph",
		"WGS 84 / Philippines"
	});

	/// <summary>True when both datum and zone are selected values.</summary>
	public bool IsComplete =>
		KnownDatums.Contains(Datum, StringComparer.OrdinalIgnoreCase) &&
		KnownZones.Contains(Zone, StringComparer.OrdinalIgnoreCase);

	/// <summary>Destructures the settings into datum and zone outputs.</summary>
	public void Deconstruct(out string datum, out string zone)
	{
		// The datum comes out first and the zone second, matching the constructor order.
		datum = Datum;
		zone = Zone;
	}
}
