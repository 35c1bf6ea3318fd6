/*
 * Projects a latitude/longitude pair onto Transverse Mercator grid coordinates on one fixed
 * ellipsoid. ConvertToGrid uses the device string to get the radii, scale factor and false easting
 * from GetEllipsoidModel and the central meridian from GetCentralMeridianZone. It then converts to
 * conformal latitude, applies a six-term series in n and scales by the rectifying radius.
 */
using System;
using Localization;

namespace GalriNor.App.Services.Survey;

public static class OrthophotoGeoToGridConverter
{
	public static GridConversionResult ConvertToGrid(string gridInd, double lat, double lon, string device)
	{
		GetEllipsoidModel(device, out var Re, out var Rpold, out var k0, out var FE);
		int centralMeridianZone = GetCentralMeridianZone(device);
		// First eccentricity from the two radii; num2 on the next line is the third flattening n
		// that every series below uses.
		double num = Math.Sqrt(1.0 - Math.Pow(Rpold / Re, 2.0));
		double num2 = (Re - Rpold) / (Re + Rpold);
		// Rectifying radius, the meridian arc length per radian, expanded as a series in n.
		double num3 = Re / (1.0 + num2) * (1.0 + 1.0 / 4.0 * Math.Pow(num2, 2.0) + 1.0 / 64.0 * Math.Pow(num2, 4.0) + 1.0 / 256.0 * Math.Pow(num2, 6.0) + 25.0 / 16384.0 * Math.Pow(num2, 8.0) + 49.0 / 65536.0 * Math.Pow(num2, 10.0));
		double num4 = lat * Math.PI / 180.0;
		// Longitude offset from the central meridian in radians, e.g. 120.5 against meridian 121
		// gives -0.5 degrees, about -0.00873.
		double num5 = (lon - centralMeridianZone) * Math.PI / 180.0;
		// Tan over sqrt(1+tan²) equals the sine of latitude, so this is sinh(e·atanh(e·sinφ)),
		// from which num6 forms the conformal latitude.
		double value = Math.Sinh(num * Atanh(num * Math.Tan(num4) / Math.Sqrt(1.0 + Math.Pow(Math.Tan(num4), 2.0))));
		double num6 = Math.Atan(Math.Tan(num4) * Math.Sqrt(1.0 + value * value) - value * Math.Sqrt(1.0 + Math.Pow(Math.Tan(num4), 2.0)));
		double num7 = Math.Atan(Math.Tan(num6) / Math.Cos(num5));
		double num8 = Asinh(Math.Sin(num5) / Math.Sqrt(Math.Pow(Math.Tan(num6), 2.0) + Math.Pow(Math.Cos(num5), 2.0)));
		double num9 = num7;
		double num10 = num8;
		double[] array = new double[6]
		{
			1.0 / 2.0 * num2 - 2.0 / 3.0 * Math.Pow(num2, 2.0) + 5.0 / 16.0 * Math.Pow(num2, 3.0) + 41.0 / 180.0 * Math.Pow(num2, 4.0),
			13.0 / 48.0 * Math.Pow(num2, 2.0) - 3.0 / 5.0 * Math.Pow(num2, 3.0) + 557.0 / 1440.0 * Math.Pow(num2, 4.0),
			61.0 / 240.0 * Math.Pow(num2, 3.0) - 103.0 / 140.0 * Math.Pow(num2, 4.0),
			49561.0 / 161280.0 * Math.Pow(num2, 4.0),
			34729.0 / 80640.0 * Math.Pow(num2, 5.0),
			0.6650675310896665 * Math.Pow(num2, 6.0)
		};
		// Adds six series terms to the spherical values num9 and num10; array[i-1] scales the 2i
		// harmonic.
		for (int i = 1; i <= 6; i++)
		{
			num9 += array[i - 1] * Math.Sin(2 * i * num7) * Math.Cosh(2 * i * num8);
			num10 += array[i - 1] * Math.Cos(2 * i * num7) * Math.Sinh(2 * i * num8);
		}
		double num11 = FE + k0 * num3 * num10;
		double num12 = k0 * num3 * num9;
		return new GridConversionResult
		{
			Easting = num11,
			Northing = ((num12 > 0.0) ? num12 : (10000000.0 + num12))
		};
	}

	private static void GetEllipsoidModel(string device, out double Re, out double Rpold, out double k0, out double FE)
	{
		Re = 6378206.4;
		Rpold = 6356583.8;
		FE = 500000.0;
		// Only the two devices also matched last in GetCentralMeridianZone get 0.9996; every other
		// string, and null, gets 0.99995.
		k0 = ((device == StringTable.bZA() || device == StringTable.bZa()) ? 0.9996 : 0.99995);
	}

	private static int GetCentralMeridianZone(string device)
	{
		if (device == StringTable.byw())
		{
			return 117;
		}
		if (device == StringTable.byX())
		{
			return 125;
		}
		if (device == StringTable.byx())
		{
			return 119;
		}
		if (device == StringTable.byY())
		{
			return 123;
		}
		if (device == StringTable.byy())
		{
			return 127;
		}
		if (device == StringTable.byZ())
		{
			return 121;
		}
		if (device == StringTable.byz())
		{
			return 118;
		}
		if (device == StringTable.bZA())
		{
			return 117;
		}
		if (device == StringTable.bZa())
		{
			return 123;
		}
		// Any device string not matched above, and null, falls back to meridian 121.
		return 121;
	}

	private static double Asinh(double x)
	{
		return Math.Log(x + Math.Sqrt(x * x + 1.0));
	}

	private static double Atanh(double x)
	{
		return Math.Log((1.0 / x + 1.0) / (1.0 / x - 1.0)) / 2.0;
	}

	public sealed class GridConversionResult
	{
		public double Northing { get; set; }

		public double Easting { get; set; }
	}
}
