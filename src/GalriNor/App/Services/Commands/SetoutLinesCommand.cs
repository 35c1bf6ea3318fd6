/*
 * Runs the set-out lines importer against the active engine, giving it an output CSV path beside
 * the active document, and echoes the importer's message and counts to the command line. The
 * document path must resolve to both a folder and a file stem before anything is written. Every
 * exit path, including both early validation failures and a caught exception, ends by resetting
 * the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using App.LotAdjustment;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Commands;

public sealed class SetoutLinesCommand : IAppCommand
{
    /// <summary>
    /// One importer instance is kept per command and reused on every run.
    /// </summary>
    private readonly SetoutLinesImporter _setoutLinesService = new();

    public string Name => "setoutlines";

    public IReadOnlyCollection<string> Aliases => Array.Empty<string>();

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("SETOUTLINES — writing line.csv…");

        var documentPath = context.GetActiveDocumentPath();
        // The output file is placed next to the document, so without a document path there is
        // nowhere to write.
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            context.CommandLine.Record("No document open. Open a .survdoc first.");
            context.CommandLine.Reset();
            return Task.CompletedTask;
        }

        var directory = Path.GetDirectoryName(documentPath);
        var stem = Path.GetFileNameWithoutExtension(documentPath);
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(stem))
        {
            context.CommandLine.Record("Could not resolve section folder; save the document first.");
            context.CommandLine.Reset();
            return Task.CompletedTask;
        }

        // The file stem gets a "_line.csv" suffix, e.g. D:\Jobs\Sec12.survdoc gives
        // D:\Jobs\Sec12_line.csv.
        var outputPath = Path.Combine(directory, stem + "_line.csv");

        try
        {
            var result = _setoutLinesService.Import(context.Engine, outputPath);
            context.CommandLine.Record(result.Message);

            if (result.Success)
            {
                context.CommandLine.Record($"Saved {result.CreatedLineCount} line(s) for {Name} (LINE only).");

                // The skipped-row note appears only on success and only when at least one row was
                // skipped.
                if (result.SkippedRowCount > 0)
                {
                    context.CommandLine.Record($"  ({result.SkippedRowCount} row(s) skipped.)");
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the importer are reported here, so the reset below still runs.
            context.CommandLine.Record($"SETOUTLINES failed: {ex.Message}");
        }

        context.CommandLine.Reset();
        return Task.CompletedTask;
    }
}
