/*
 * Places two centered single-line texts at a picked point: the solution name in upper case, and
 * the preparation name in title case one line below it. The constructor normalizes both names and
 * swaps in reference values for a non-positive text height or preparation. The first point input
 * derives the final height from both values, adds the layer and the two texts as one undoable
 * action, and completes the command. No preview is drawn and text input is never consumed.
 */
using System;
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class ConformityNamesCommand : ICadCommand,
    IUsesPointInputSnapCommand
{
    private const string CommandAlias = "Conformity";
    /// <summary>Keys of the point radius and gap in the drawing's "Conformity" settings.</summary>
    public const string PointRadiusDocumentPropertyKey = "PointRadius";
    public const string PointGapDocumentPropertyKey = "PointGap";
    /// <summary>
    /// Divisor in the height formula and also the fallback text height, so a text height of 1000
    /// leaves the preparation factor as the final height.
    /// </summary>
    private const double ReferenceHeight = 1000d;
    private const double ReferencePreparationFactor = 2d;
    private const double TextHeightGap = 0.6d;
    private const double MinPreparation = 0.001d;
    private readonly CadDrawing _dwg;
    private readonly CommandHistory _commandHistory;
    private readonly string _solutionName;
    private readonly string _preparationName;
    private readonly double _textHeight;
    private readonly double _prep;
    private bool _isComplete;

    public ConformityNamesCommand(
        CadDrawing dwg,
        CommandHistory options,
        string? solutionName,
        string? preparationName,
        double textHeight,
        double preparation)
    {
        _dwg = dwg;
        _commandHistory = options;
        _solutionName = (solutionName ?? string.Empty).ToUpper(CultureInfo.CurrentCulture);
        _preparationName = ToTitle(preparationName ?? string.Empty);
        // Zero or negative inputs fall back to the reference values, so the height calculation
        // starts from positive numbers.
        _textHeight = textHeight > 0d ? textHeight : ReferenceHeight;
        _prep = preparation > 0d ? preparation : ReferencePreparationFactor;
    }

    public string Name => StringTable.Conformity();

    public CadToolKind Tool => CadToolKind.Extra;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    public CadToolMode InputMode => CadToolMode.Draw;

    public void Start()
    {
        _commandHistory.Record(StringTable.CommandOptionsConformity());
        _commandHistory.Record(StringTable.SpecifyTextInsertionPoint());
    }

    public bool HandleTextInput(string? text) => false;

    public void HandlePointInput(ScPoint point)
    {
        // The layer is added before the texts, which refer to it by the same name.
        _dwg.Layers.Add(new CadLayer(StringTable.ConformityLayer(), StringTable.TextLayerColor(), StringTable.TextLayerLineType(), -1f));

        var h = ComputeTextHeight(_textHeight, _prep);
        var offset = ComputeLineOffset(h);

        var locationPoint = point;
        // Y decreases by the offset, so the preparation name sits below the solution name; with h
        // = 2 the offset is 3.2.
        var namePoint = point.Translate(0d, -offset);

        var locationText = CreateSingleLineText(locationPoint, h, _solutionName);
        var nameText = CreateSingleLineText(namePoint, h, _preparationName);

        // Both texts go in as a single undo step.
        _dwg.AddEntitiesWithUndo([locationText, nameText],
            StringTable.ConformityAction());

        _commandHistory.Record(StringTable.NamesSet());

        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool fillShapes)
    {
    }

    public void Cancel()
    {
        IsComplete = true;
    }

    private ScDText CreateSingleLineText(ScPoint point, double textHeight, string? text)
    {
        var value = new ScDText(point, text!,
            (float)textHeight,
            StringTable.ConformityLayer(),
            StringTable.TextLayerColor(),
            StringTable.TextLayerLineType(),
            -1f,
            _dwg.TextStyles.CurrentStyle);
        // Center attachment makes the picked point the middle of each line.
        value.SetAttachmentPoint(TextAttachmentPoint.Center);
        value.SetRotationDegrees(0f);

        return value;
    }

    private static double ComputeTextHeight(double p, double k)
    {
        // Scales the preparation factor by the text height relative to 1000. For example, p = 1000
        // and k = 2 give 2, p = 250 and k = 2 give 0.5, and p = 0.1 with k = 0.001 gives
        // 0.0000001, which is raised to 0.001.
        return Math.Max(k * p / ReferenceHeight, MinPreparation);
    }

    private static double ComputeLineOffset(double textHeight)
    {
        return textHeight + textHeight * TextHeightGap;
    }

    private static string ToTitle(string value)
    {
        // Lowercasing first matters because ToTitleCase leaves words that are entirely upper case
        // unchanged, so "ACID ETCH" becomes "Acid Etch". Empty input is returned as is.
        return string.IsNullOrEmpty(value)
            ? value
            : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
    }
}
