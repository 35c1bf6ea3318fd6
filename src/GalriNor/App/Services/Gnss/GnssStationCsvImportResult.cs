/*
 * Result of a station CSV import: the number imported, the detected format and any warnings.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System.Buffers;
using System.Collections.Generic;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Services.Gnss;

public sealed record GnssStationCsvImportResult(
    int ImportedCount,
    GnssStationCsvFormat DetectedFormat,
    IReadOnlyList<string> Warnings);
