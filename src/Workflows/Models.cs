/*
 * Immutable records describing plot style tables and printers, where each printer carries its
 * paper sizes, printable region and margins in millimetres.
 */
using System;
using System.Collections.Generic;

namespace Workflows;

public sealed record IPlotStyleTableInfo(
    string Name,
    string FullPath,
    string Description,
    DateTime? LastModified,
    bool IsDefault,
    bool IsValid);

/// <summary>
/// Record equality compares the paper size list by reference, not by its contents.
/// </summary>
public sealed record PrinterInfo(
    string Name,
    bool IsDefault,
    bool IsPdfPrinter,
    bool IsSeltaNoPdf,
    bool IsValid,
    string Status,
    IReadOnlyList<PaperSizeInfo> SupportedPaperSizes,
    PrintableRegion PrintableArea,
    PageMargins Margins);

/// <summary>
/// Nullable dimensions let a paper size be listed by name alone when its size is unknown.
/// </summary>
public sealed record PaperSizeInfo(
    string Name,
    double? WidthMillimeters,
    double? HeightMillimeters);

public sealed record PrintableRegion(
    double XMillimeters,
    double YMillimeters,
    double WidthMillimeters,
    double HeightMillimeters);

public sealed record PageMargins(
    double LeftMillimeters,
    double RightMillimeters,
    double TopMillimeters,
    double BottomMillimeters);
