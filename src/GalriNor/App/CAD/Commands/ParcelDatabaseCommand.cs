/*
 * Lists the parcel records found among the drawing's entities in the command history and finishes
 * at once. All the work happens in Start: the converter reads the records, each record becomes one
 * history line, and an empty result gives a single status line instead. Point and text input are
 * ignored.
 */
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command to scan the current drawing for parcel records and display them in the command history.
/// </summary>
public sealed class ParcelDatabaseCommand(CadDrawing state,
                                          CommandHistory commandHost) : ICadCommand
{
    private readonly ParcelEntityConverter _scanner = new();

    public string Name => StringTable.GetString16796();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }

    public void Start()
    {
        commandHost.Record(StringTable.CommandPromptScanParcelDatabase());

        var records = _scanner.GetRecords(state.Entities);
        if (records.Count == 0)
        {
            commandHost.Record(StringTable.StatusNoParcelRecordsFound());
        }
        else
        {
            foreach (var record in records)
            {
                // Lot, survey number and claimant are joined by one localized separator, and the
                // area follows its own separator in its default string form.
                commandHost.Record($"{record.LotNumber}{StringTable.ParcelInfoSeparator()}{record.SurveyNumber}{StringTable.ParcelInfoSeparator()}{record.Claimant}{StringTable.ParcelInfoAreaSeparator()}{record.Area.ToString()}");
            }
        }

        // Set at the end of Start, so the command never waits for input.
        IsComplete = true;
    }

    public bool HandleTextInput(string normalized) => false;
    public void HandlePointInput(ScPoint point) { }
    public void HandlePointMove(ScPoint world) { }
    public void Draw(SKCanvas canvas, ViewTransform mapper, bool dark) { }
    /// <summary>Marks the command as complete.</summary>
    public void Cancel() => IsComplete = true;
}
