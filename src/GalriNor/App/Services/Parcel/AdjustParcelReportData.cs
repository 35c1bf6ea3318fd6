using System.Collections.Generic;
using ParcelImport;

namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Area and lot data gathered for a parcel adjustment report.
/// </summary>
public sealed record AdjustParcelReportData(
  bool IsComplex,
  Dictionary<string, Dictionary<string, double>> AreasByLayer,
  Dictionary<string, LotData> ResultantLots,
  Dictionary<string, List<string>> LotLineNumbers
);
