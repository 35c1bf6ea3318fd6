/*
 * Explodes one traverse side-shot block reference picked by the user. A click must hit a block
 * reference, and a miss re-prompts. A block that TravSideShotExploder does not recognise ends the
 * command. A recognised one is exploded, recording its result message and extra guidance on
 * success, or the exception text on failure. The command ends after any attempt on a block, and a
 * blank entry cancels it.
 */
using App.Validation;
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.CAD.Commands;

public sealed class ExplodeTravSideShotCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _host;
    private readonly CommandHistory _message;
    private bool _isComplete;

    public ExplodeTravSideShotCommand(CadDrawing host, CommandHistory message)
    {
        _host = host;
        _message = message;
    }

    public string Name => StringTable.TraverseSideShotExplodeCommand;
    public CadToolKind Tool => CadToolKind.Quaternary;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    /// <summary>
    /// Object picking stays on for the whole command.
    /// </summary>
    public bool IsPickingObject => true;

    public void Start()
    {
        _message.Record(StringTable.SelectTraverseSideShotBlock);
        _message.Record(StringTable.ExplodeTravSideShotHelp);
    }

    public bool HandleTextInput(string input)
    {
        // Typed text is left unhandled; only a blank entry is treated as a cancel.
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        _message.Record(StringTable.CommandCancelled);
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        // Misses and hits on anything other than a block reference keep the command waiting for
        // another click.
        if (_host.HitTestEntity(worldPoint) is not ScBlockReference blockReference)
        {
            _message.Record(StringTable.MissedSelection);
            _message.Record(StringTable.ExplodeTravSideShotHelp);
            return;
        }

        if (!TravSideShotExploder.IsTravSideShot(blockReference))
        {
            _message.Record(StringTable.SelectedBlockIsNotTraverseSideShot);
            IsComplete = true;
            return;
        }

        try
        {
            var result = TravSideShotExploder.ExplodeTravSideShot(_host, blockReference);
            _message.Record(result.Message);

            if (result.Success)
            {
                _message.Record(StringTable.TraverseSideShotPolylineRowsWereCreated);
                _message.Record(StringTable.EditPolylineRowsBeforeExplodingSelectBlockmdashoSNAPusesOnlyCenterXYAndZBlockOriginRecalculatesAngProlenAndAccuracy);
            }
        }
        catch (Exception exception)
        {
            // Exceptions from exploding are recorded as a failure message instead of leaving the
            // click handler.
            _message.Record(StringTable.TraverseSideShotExplodingFailed + exception.Message);
        }

        // Reached after success, a failed result or an exception alike.
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint worldPoint) { }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool dashed)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }
}
