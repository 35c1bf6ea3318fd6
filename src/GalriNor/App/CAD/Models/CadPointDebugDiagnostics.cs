/*
 * Point debug diagnostics are on when an environment variable matches a string-table value, or
 * when Toggle has flipped the runtime flag. The helpers format coordinates with the invariant
 * culture and compare points exactly enough for debug output.
 */
using System.Globalization;
using Localization;
using GalriNor.App.CAD.Entities;
namespace GalriNor.App.CAD.Models;
public static class CadPointDebugDiagnostics
{
/// <summary>
/// The variable is read once when the type initializes, so later changes to it have no effect.
/// </summary>
private static readonly bool EnvironmentEnabled =
    Environment.GetEnvironmentVariable(StringTable.dIB()) == StringTable.JL();
private static bool toggled = false;
public static bool Enabled => EnvironmentEnabled || toggled;

public static bool Toggle()
{
    toggled = !toggled;
    return Enabled;
}

public static string FormatNumber(double value) => value.ToString(CultureInfo.InvariantCulture);

public static string FormatPoint(ScPoint point) => FormatNumber(point.PreciseX) + StringTable.iR() + FormatNumber(point.PreciseY);

/// <summary>
/// The tolerance of 1e-9 is applied to each axis separately, so this tests a square around the
/// point rather than a circle.
/// </summary>
public static bool ArePointsCoincident(ScPoint left, ScPoint right)
    => Math.Abs(left.PreciseX - right.PreciseX) <= 0.000000001d
        && Math.Abs(left.PreciseY - right.PreciseY) <= 0.000000001d;
}
