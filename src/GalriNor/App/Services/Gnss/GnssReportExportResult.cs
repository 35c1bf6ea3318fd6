/*
 * Holds one path string per export output: the report as HTML, text and PDF, a baseline CSV,
 * adjustment and control JSON, and PNG and PDF forms of the network plot, baseline map and error
 * ellipse plot. Every path starts as an empty string rather than null.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using GalriNor.App.Models.Gnss;
using SkiaSharp;
using System.Text.Json;

namespace GalriNor.App.Services.Gnss;

public sealed class GnssReportExportResult
{
    public string HtmlPath { get; set; } = string.Empty;
    public string TextPath { get; set; } = string.Empty;
    public string PdfPath { get; set; } = string.Empty;
    public string BaselineCsvPath { get; set; } = string.Empty;
    public string AdjustmentJsonPath { get; set; } = string.Empty;
    public string ControlJsonPath { get; set; } = string.Empty;

    public string NetworkPlotPngPath { get; set; } = string.Empty;

    public string NetworkPlotPdfPath { get; set; } = string.Empty;

    public string BaselineMapPngPath { get; set; } = string.Empty;

    public string BaselineMapPdfPath { get; set; } = string.Empty;

    public string ErrorEllipsePngPath { get; set; } = string.Empty;

    public string ErrorEllipsePdfPath { get; set; } = string.Empty;
}
