/*
 * Holds one resultant lot: block and lot numbers, outline polyline, area and line numbers.
 */
namespace App.LotAdjustment;
using System.Collections.Generic;
using global::GalriNor.App.CAD.Entities;
public sealed record ResultantParcel(string BlockNumber, string LotNumber, ScPolyline Polyline, double Area, IReadOnlyList<string> LineNumbers);
