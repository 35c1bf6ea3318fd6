/*
 * Immutable outcome of a setout point export, holding a success flag, a message, the output path
 * and the exported CSV rows, whose count is the exported point total.
 */
using App.LotAdjustment;
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;
public sealed record SetoutPointsExportResult
{
    public SetoutPointsExportResult(bool Succeeded, string Message, string OutputFilePath, IReadOnlyList<CsvPoint> Rows)
    {
        this.Succeeded = Succeeded;
        this.Message = Message;
        this.OutputFilePath = OutputFilePath;
        this.Rows = Rows;
    }

    /// <summary>
    /// A failure carries an empty row list rather than null, so ExportedPointCount is zero, and the
    /// path defaults to empty.
    /// </summary>
    public static SetoutPointsExportResult Failure(string message, string outputFilePath = "")
    {
        return new SetoutPointsExportResult(false, message, outputFilePath, Array.Empty<CsvPoint>());
    }

    public bool Succeeded { get; init; }

    public string Message { get; init; }

    public string OutputFilePath { get; init; }

    public IReadOnlyList<CsvPoint> Rows { get; init; }

    /// <summary>
    /// Not stored; it is read from Rows on each access.
    /// </summary>
    public int ExportedPointCount => Rows.Count;

    public void Deconstruct(out bool Succeeded, out string Message, out string OutputFilePath, out IReadOnlyList<CsvPoint> Rows)
    {
        Succeeded = this.Succeeded;
        Message = this.Message;
        OutputFilePath = this.OutputFilePath;
        Rows = this.Rows;
    }
}
