/*
 * Interactive point inquiry: each picked point is described through
 * EntityListReporter.DescribePoint and written to the command history, and the joined text is kept
 * so that a text option can replay it. The command stays active across any number of picks and
 * ends only on blank input, the end option or Cancel.
 */
using CadImport;
using Collections;
using Core;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Inquiry;

public sealed class IdCommand(
    CommandHistory commandLine,
    EntityListReporter inquiryService,
    string name = "ID",
    CadToolKind tool = CadToolKind.Flow) :
    ICadCommand, ISnapPointProvider
{
    private readonly CommandHistory _commandLine = commandLine;
    private readonly EntityListReporter _inquiryService = inquiryService;
    /// <summary>
    /// Holds the last point report joined with '\n'; it is null until the first pick and is
    /// overwritten by each later pick.
    /// </summary>
    private string? _lastOutput;

    public string Name => name;

    public CadToolKind Tool => tool;

    public bool IsComplete { get; private set; }

    public CadToolMode InputMode => CadToolMode.Draw;

    public ScPoint? SnapReferencePoint => null;

    public void Start()
    {
        _commandLine.Record(StringTable.cvx() + Name);
        _commandLine.Record(StringTable.eDv());
    }

    /// <summary>
    /// Returns false for unrecognised text so the caller can handle it. Input must not be null,
    /// because Trim is called on it directly.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        var option = input.Trim();

        if (string.IsNullOrWhiteSpace(option) ||
            option.Equals(StringTable.aTK(), StringComparison.OrdinalIgnoreCase))
        {
            _commandLine.Record("Idを終了しました。");
            IsComplete = true;

            return true;
        }

        if (option.Equals(StringTable.aHq(), StringComparison.OrdinalIgnoreCase))
        {
            // A pick that produced no lines stores an empty string, which also reports that there
            // is nothing to replay.
            if (string.IsNullOrWhiteSpace(_lastOutput))
            {
                _commandLine.Record("前回のIdはありません。");
            }
            else
            {
                _commandLine.Record("前回のIdを再表示します。");

                // Splitting on '\n' restores the original lines, but a described line that itself
                // contains '\n' replays as several lines.
                foreach (var line in _lastOutput.Split('\n'))
                {
                    _commandLine.Record(line);
                }
            }

            _commandLine.Record(StringTable.eDx());

            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        var lines = _inquiryService.DescribePoint(point);
        _lastOutput = string.Join('\n', lines);

        foreach (var line in lines)
        {
            _commandLine.Record(line);
        }

        _commandLine.Record(StringTable.eDx());
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform context, bool isActive)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}
