/*
 * Collects an inner and an outer diameter as typed answers, then adds one donut entity at the next
 * clicked point through the drawing's undo-aware add. Text input fills the inner diameter first,
 * then the outer one. Once both are set, InputMode switches and only a point click can finish the
 * command. Accepted values are written back to static defaults, so every later DonutCommand offers
 * the last accepted diameters as its blank-Enter answers.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class DonutCommand : ICadCommand
{
    private readonly CadDrawing _cadDocument;
    private readonly CommandHistory _commandHost;
    private float? _innerDiameter;
    private float? _outerDiameter;
    private bool _isCompleted;

    /// <summary>
    /// These defaults are static and shared by every instance. Inner starts at 0 (the float
    /// default) and outer at 1, until a typed value replaces them.
    /// </summary>
    private static float _defaultInnerDiameter;
    private static float _defaultOuterDiameter = 1f;

    public DonutCommand(CadDrawing cadDocument, CommandHistory commandHost)
    {
        _cadDocument = cadDocument;
        _commandHost = commandHost;
    }

    public string Name => StringTable.auo();
    public CadToolKind Tool => CadToolKind.Other;
    public bool IsComplete
    {
        get => _isCompleted;
        private set => _isCompleted = value;
    }
    /// <summary>
    /// The mode flips only when both nullable diameters have a value, which marks the point where
    /// the command stops asking questions and waits for a click.
    /// </summary>
    public CadToolMode InputMode => _innerDiameter.HasValue && _outerDiameter.HasValue ? CadToolMode.Select : CadToolMode.Move;

    public void Start()
    {
        _commandHost.Record(StringTable.elS());
        _commandHost.Record($"{StringTable.els()}{_defaultInnerDiameter.ToString()}{StringTable.edo()}");
    }

    public bool HandleTextInput(string input)
    {
        // The first text answer always goes to the inner diameter. A blank or whitespace answer
        // takes the current default and moves on to the outer prompt.
        if (!_innerDiameter.HasValue)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                _innerDiameter = _defaultInnerDiameter;
                _commandHost.Record($"{StringTable.elT()}{_defaultOuterDiameter.ToString()}{StringTable.edo()}");
                return true;
            }

            // The value is parsed with the invariant culture, so "2.5" works in any locale. Zero
            // is accepted for the inner value and only negatives are rejected.
            if (float.TryParse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsedInner)
                && parsedInner >= 0)
            {
                _innerDiameter = parsedInner;
                _defaultInnerDiameter = parsedInner;
                _commandHost.Record($"{StringTable.elT()}{_defaultOuterDiameter.ToString()}{StringTable.edo()}");
                return true;
            }

            // On unparsable or negative input, an error line is recorded and the inner prompt is
            // repeated. True is still returned, so the input counts as consumed.
            _commandHost.Record(StringTable.elt());
            _commandHost.Record($"{StringTable.els()}{_defaultInnerDiameter.ToString()}{StringTable.edo()}");
            return true;
        }

        if (!_outerDiameter.HasValue)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                _outerDiameter = _defaultOuterDiameter;
                _commandHost.Record(StringTable.elU());
                return true;
            }

            // The outer value goes through CommandHistory's shared parser, not the invariant parse
            // used for the inner value above.
            if (CommandHistory.TryParsePositive(input, out float parsedOuter))
            {
                _outerDiameter = parsedOuter;
                _defaultOuterDiameter = parsedOuter;
                _commandHost.Record(StringTable.elU());
                return true;
            }

            _commandHost.Record(StringTable.elu());
            _commandHost.Record($"{StringTable.elT()}{_defaultOuterDiameter.ToString()}{StringTable.edo()}");
            return true;
        }

        // Once both diameters are set, text is left unhandled.
        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (!_innerDiameter.HasValue || !_outerDiameter.HasValue)
        {
            _commandHost.Record(StringTable.elV());
            return;
        }

        // The pair is checked again at placement. For example, inner 2 with outer 2 is rejected,
        // as is inner 4 with outer 2, while inner 1 with outer 3 passes.
        if (_outerDiameter.Value <= 0 || _innerDiameter.Value < 0 || _innerDiameter.Value >= _outerDiameter.Value)
        {
            _commandHost.Record(StringTable.elv());
            return;
        }

        // The entity takes radii, so each diameter is halved. Diameters 1 and 3 give radii 0.5 and
        // 1.5.
        _cadDocument.AddEntityWithUndo(new ScDonut(point, _innerDiameter.Value / 2f, _outerDiameter.Value / 2f, _cadDocument.CurrentLayerName, _cadDocument.CurrentColorName, StringTable.bHv()));
        _commandHost.Record(StringTable.elW());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SkiaSharp.SKCanvas canvas, ViewTransform viewState, bool isOverlay)
    {
    }

    /// <summary>
    /// Cancel only marks the command complete, and nothing is added.
    /// </summary>
    public void Cancel() => IsComplete = true;
}
