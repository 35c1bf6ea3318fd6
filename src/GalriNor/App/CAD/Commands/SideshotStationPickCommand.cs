/*
 * Waits for a single point pick and hands it to the onPicked callback. It reports cancellation
 * through onCancelled instead when Enter is pressed blank or Cancel is called. The _isInvoked flag
 * makes the first of these outcomes final, so at most one callback ever runs.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class SideshotStationPickCommand(
    CommandHistory cmd,
    System.Action<ScPoint> onPicked,
    System.Action<string> onCancelled)
    : ICadCommand, IUsesPointInputSnapCommand
{
    #region Fields

    private readonly CommandHistory _cmd = cmd;
    private readonly System.Action<ScPoint> _onPicked = onPicked;
    private readonly System.Action<string> _onCancelled = onCancelled;

    private bool _isInvoked;

    #endregion

    #region Properties

    public string Name => StringTable.SideshotStation_CommandName;

    public CadToolKind Tool => CadToolKind.Text;

    public bool IsComplete { get; private set; }

    #endregion

    #region Public methods

    public void Start() => _cmd.Record(StringTable.SideshotStation_Prompt);

    public bool HandleTextInput(string rawInput)
    {
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            Cancel();
            return true;
        }

        // Any non-blank text is consumed with a reminder, since only a point can finish the
        // command.
        _cmd.Record(StringTable.SideshotStation_WaitingForPick);
        return true;
    }

    public void HandlePointInput(ScPoint worldPt)
    {
        if (_isInvoked)
            return;

        _isInvoked = true;
        // IsComplete is set before onPicked runs, while Cancel sets it only after onCancelled.
        IsComplete = true;
        _onPicked(worldPt);
    }

    public void HandlePointMove(ScPoint worldPt) { }

    public void Draw(SKCanvas c, ViewTransform vp, bool dark) { }

    public void Cancel()
    {
        if (_isInvoked)
            return;

        _isInvoked = true;
        _cmd.Record(StringTable.SideshotStation_Cancelled);
        _onCancelled(StringTable.SideshotStation_Cancelled);
        IsComplete = true;
    }

    #endregion
}
