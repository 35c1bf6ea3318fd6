/*
 * Inserts a single transmittal block reference at the clicked point and replaces any that already
 * exist. The first click resolves the block definition, preferring the drawing's own and falling
 * back to the supplied one. It then builds attributes and scale from the sidecar and removes
 * existing references with undo. Finally it adds any missing definitions together with the new
 * reference in one call. Success, an exception and Cancel all complete the command, so only one
 * insertion is ever attempted. Messages report how many references were removed, the insertion
 * point and scale, and any attribute fields with no value.
 */
using System.Globalization;
using CadImport;
using Collections;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using TiePoints;

namespace GalriNor.App.CAD.Commands;

public sealed class TransmittalCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private readonly CadDrawing drawing;
    private readonly CommandHistory commandLine;
    private readonly CadNodSidecarData? nodSidecarData;
    private readonly TransmittalBuilder attributeService;
    private readonly TransmittalInfo blockResult;
    /// <summary>
    /// Set by a successful insert, by any caught exception and by Cancel. Once it is set,
    /// HandlePointInput does nothing.
    /// </summary>
    private bool isComplete;

    public TransmittalCommand(
        CadDrawing drawing,
        CommandHistory commandLine,
        CadNodSidecarData? nodSidecarData,
        TransmittalBuilder attributeService,
        TransmittalInfo blockResult)
    {
        this.drawing = drawing;
        this.commandLine = commandLine;
        this.nodSidecarData = nodSidecarData;
        this.attributeService = attributeService;
        this.blockResult = blockResult;
    }

    public string Name => StringTable.CommandTransmittal();

    public CadToolKind Tool => CadToolKind.Deprecated;

    public bool IsComplete => isComplete;

    public bool AllowObjectSnap => false;

    public void Start()
    {
        commandLine.Record(StringTable.CommandTransmittalStart());
        commandLine.Record(StringTable.CommandTransmittalPick());
    }

    public bool HandleTextInput(string input) => false;

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (IsComplete)
        {
            return;
        }

        try
        {
            // A definition already in the drawing wins. The supplied one is used only when none is
            // found, and in that case EnsureBlockDefinitions adds a clone of it.
            var definition = drawing.FindBlockDefinition(StringTable.TransmittalBlockName()) ?? blockResult.Definition;
            var attributeResult = attributeService.BuildAttributeReferences(definition, nodSidecarData, null);
            var scale = attributeService.GetDrawingScale(nodSidecarData);
            // The name match ignores case, so references whose block name differs only in letter
            // case are also replaced.
            var existingReferences = drawing.Entities
                .OfType<ScBlockReference>()
                .Where(reference => reference.BlockName.Equals(StringTable.TransmittalBlockName(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When there is nothing to remove, the removal call is skipped and the count stays 0.
            // The count is reported only if it is positive.
            var layoutEntityCount = existingReferences.Count == 0
                ? 0
                : drawing.RemoveEntitiesWithUndo(existingReferences, StringTable.TransmittalLayoutReset());
            // The same scale is used for X and Y, with rotation 0. Layer, color, line type and
            // weight come from the drawing's current settings.
            var entity = new ScBlockReference(
                definition,
                worldPoint,
                scale,
                scale,
                0f,
                drawing.CurrentLayerName,
                drawing.CurrentColorName,
                drawing.CurrentLineTypeName,
                drawing.CurrentLineWeight,
                attributeResult.Attributes);

            // Missing definitions and the new reference go in through one call, so the reference
            // is added together with the definitions it uses. The removal above is a separate step
            // that has already happened by this point.
            drawing.AddBlockDefinitionsAndEntities(EnsureBlockDefinitions(), new SingleItemList<ScEntity>(entity), StringTable.TransmittalInsert());
            if (layoutEntityCount > 0)
            {
                commandLine.Record(StringTable.CommandTransmittalRemovedPrefix() + layoutEntityCount + StringTable.CommandTransmittalRemovedSuffix());
            }
            // Invariant culture fixes the decimal separator to a dot whatever the user's locale,
            // so a scale of 0.5 prints as 0.5.
            commandLine.Record(StringTable.CommandTransmittalComplete() + StringTable.TransmittalBlockName() + StringTable.CommandTransmittalInsertedAt() + Format(worldPoint) + StringTable.ScaleLabel() + scale.ToString(CultureInfo.InvariantCulture) + StringTable.SentenceEnd());
            if (attributeResult.MissingFields.Count > 0)
            {
                commandLine.Record(StringTable.CommandTransmittalMissingAttributes() + string.Join(StringTable.ListSeparator(), attributeResult.MissingFields) + StringTable.SentenceEnd());
            }
            isComplete = true;
        }
        catch (Exception ex)
        {
            // Any failure ends the command with the exception message. The user has to start it
            // again to retry.
            commandLine.Record(StringTable.CommandTransmittalError() + ex.Message);
            isComplete = true;
        }
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform view, bool highlighted)
    {
    }

    public void Cancel()
    {
        commandLine.Record(StringTable.CommandTransmittalCanceled());
        isComplete = true;
    }

    /// <summary>
    /// Returns clones only of definitions whose names the drawing lacks, so none is added twice.
    /// For example, with two referenced definitions, one already present, and no transmittal block
    /// in the drawing, it returns two clones. When all are present it returns an empty list.
    /// </summary>
    private IReadOnlyList<ScBlockDefinition> EnsureBlockDefinitions()
    {
        var definitions = new List<ScBlockDefinition>();
        foreach (var definition in blockResult.ReferencedBlockDefinitions)
        {
            if (drawing.FindBlockDefinition(definition.Name) == null)
            {
                definitions.Add(definition.Clone());
            }
        }
        if (drawing.FindBlockDefinition(StringTable.TransmittalBlockName()) == null)
        {
            definitions.Add(blockResult.Definition.Clone());
        }
        return definitions;
    }

    /// <summary>
    /// Formats only X and Y, in invariant culture. For example, (12.5, 3) produces the prefix,
    /// 12.5, the list separator, 3 and the suffix. Z is not shown.
    /// </summary>
    private static string Format(ScPoint point)
    {
        return StringTable.CoordinatePrefix()
            + point.X.ToString(CultureInfo.InvariantCulture)
            + StringTable.ListSeparator()
            + point.Y.ToString(CultureInfo.InvariantCulture)
            + StringTable.CoordinateSuffix();
    }
}
