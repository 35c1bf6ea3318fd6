/*
 * Runs a single-entity pick on behalf of a caller. Each click hit-tests with the drawing's
 * screen-pixel pick tolerance and accepts the entity only if the caller's filter returns true,
 * then completes with that entity. Cancel completes with null, and Complete ensures the completion
 * callback runs at most once. Text input is never handled.
 */
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
namespace GalriNor.App.CAD.Commands;
public sealed class BdryEncoderEntityPickCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _session;
    private readonly Func<ScEntity, bool> _filter;
    private readonly Action<ScEntity?> _completed;
    private bool _completedInvoked;
    private readonly string _name;
    private readonly string _prompt;

    public BdryEncoderEntityPickCommand(CadDrawing document, CommandHistory session, string name, string prompt, Func<ScEntity, bool> filter, Action<ScEntity?> completed)
    {
        _document = document;
        _session = session;
        _name = name;
        _prompt = prompt;
        _filter = filter;
        _completed = completed;
    }

    public string Name => _name;
    public string Prompt => _prompt;
    public CadToolKind Tool => CadToolKind.Text;
    private bool _isComplete;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public bool IsPickingObject => !IsComplete;
    public void Start() { _session.Record(StringTable.cvx() + Name); _session.Record(Prompt); }
    public bool HandleTextInput(string value) => false;
    public void HandlePointInput(ScPoint point) 
    {
        var entity = _document.HitTestEntityWithTolerance(point, _document.PickToleranceScreenPixels);
        // A miss or a filtered-out entity only records a message; the command stays active so the
        // user can click again.
        if (entity is null || !_filter(entity)) { _session.Record(StringTable.ejy()); return; }
        Complete(entity);
    }
    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform transform, bool dark) { }
    public void Cancel() => Complete(null);

    private void Complete(ScEntity? entity)
    {
        // This guard keeps the callback from firing twice, for example when Cancel follows a
        // successful pick.
        if (_completedInvoked) { return; }
        _completedInvoked = true;
        // IsComplete is set before the callback runs, so any code the callback triggers already
        // sees the command as finished.
        IsComplete = true;
        _completed(entity);
    }
}
