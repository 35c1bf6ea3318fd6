/*
 * Runs a repeating click loop in which each picked world point goes to the boundary builder with
 * the target layer name and summary, and the builder's message is echoed to the command history. A
 * successful result bumps a running count and is passed to the creation callback. A failure only
 * shows its message, and the prompt repeats after every click either way. Empty text ends the loop
 * with a count-aware summary, while Cancel ends it with the plain finished message. Both paths
 * mark the command complete and call the optional completion callback.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

public sealed class SubdivisionComplianceBoundaryCreationCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandContext;
    private readonly string _layerName;
    private readonly string _layerSummary;
    private readonly SubdivisionBoundaryBuilder _boundaryService;
    /// <summary>
    /// Called once per successful boundary, in click order, with the builder's result.
    /// </summary>
    private readonly Action<SubdivisionBoundaryCreationResult> _boundaryCreated;
    private readonly Action? _completed;
    /// <summary>
    /// Number of successful boundaries in this run; chooses between the two finishing messages.
    /// </summary>
    private int _createdCount;
    private bool _complete;

    public SubdivisionComplianceBoundaryCreationCommand(
        CadDrawing document,
        CommandHistory commandContext,
        string layerName,
        string layerSummary,
        SubdivisionBoundaryBuilder boundaryService,
        Action<SubdivisionBoundaryCreationResult> boundaryCreated,
        Action? completed = null)
    {
        _document = document;
        _commandContext = commandContext;
        _layerName = layerName;
        _layerSummary = layerSummary;
        _boundaryService = boundaryService;
        _boundaryCreated = boundaryCreated;
        _completed = completed;
    }

    public string Name => StringTable.CommandSubdivisionBoundaryCreation();
    public CadToolKind Tool => CadToolKind.Polyline2;
    public bool IsComplete
    {
        get => _complete;
        private set => _complete = value;
    }
    public CadToolMode InputMode => CadToolMode.Point2;
    /// <summary>
    /// Point and object snapping are both off, so clicks reach the builder as the raw world point.
    /// </summary>
    public bool UsesPointInputSnap => false;
    public bool AllowObjectSnap => false;

    public void Start()
    {
        _commandContext.Record(StringTable.SubdivisionBoundaryCreationPromptPrefix() + _layerSummary + StringTable.SubdivisionBoundaryCreationPromptSuffix());
    }

    public bool HandleTextInput(string text)
    {
        // Any non-empty text is swallowed and only re-prompts. The command has no keywords, and
        // returning true marks the text as handled.
        if (!string.IsNullOrWhiteSpace(text))
        {
            _commandContext.Record(StringTable.SubdivisionBoundaryCreationPromptPrefix() + _layerSummary + StringTable.SubdivisionBoundaryCreationPromptSuffix());
            return true;
        }

        // Empty input finishes the loop. After three successful clicks, for example, the message
        // embeds 3, the layer summary and the layer name; with none it only reports the summary as
        // finished.
        if (_createdCount > 0)
        {
            _commandContext.Record($"{StringTable.SubdivisionBoundaryCreationTextFinishPrefix()}{_createdCount}{StringTable.SubdivisionBoundaryCreationTextFinishWithCountSuffix()}{_layerSummary}{StringTable.SubdivisionBoundaryCreationTextFinishSuffix()}{_layerName}{StringTable.SubdivisionHurryUpSuffix()}");
        }
        else
        {
            _commandContext.Record(_layerSummary + StringTable.SubdivisionBoundaryCreationFinishedSuffix());
        }

        IsComplete = true;
        _completed?.Invoke();
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        var result = _boundaryService.CreateBoundary(
            _document,
            worldPoint,
            _layerName,
            _layerSummary);
        _commandContext.Record(result.Message);

        // A failed attempt leaves the count unchanged and the creation callback uncalled.
        if (result.Success)
        {
            _createdCount++;
            _boundaryCreated(result);
        }

        _commandContext.Record(StringTable.SubdivisionBoundaryCreationPromptPrefix() + _layerSummary + StringTable.SubdivisionBoundaryCreationPromptSuffix());
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform mapper, bool isDark)
    {
    }

    /// <summary>
    /// Unlike finishing by text, cancel always uses the plain finished message, even when
    /// boundaries were created.
    /// </summary>
    public void Cancel()
    {
        _commandContext.Record(_layerSummary + StringTable.SubdivisionBoundaryCreationFinishedSuffix());
        IsComplete = true;
        _completed?.Invoke();
    }
}
