using System.Globalization;

namespace GalriNor.Infrastructure;

/// <summary>
/// Culture the program writes survey figures in: invariant, so a decimal point is the same on
/// every machine, as the drawings, reports and exports expect.
/// </summary>
public static class AppCulture
{
    public static NumberFormatInfo NumberFormat => CultureInfo.InvariantCulture.NumberFormat;
}
