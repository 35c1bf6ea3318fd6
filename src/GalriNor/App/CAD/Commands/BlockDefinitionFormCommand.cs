/*
 * Collects a set of entities and a base point, then turns them into a block definition and inserts
 * it using the stored insert mode, all within one command run. Start takes the drawing's current
 * selection as the starting set, without block references, unless autoOrigin is set, and asks for
 * a base point if none was passed in. PromptSelectionOrDefine then either finishes straight away
 * with that preselection or switches into object selection. In selection mode, a point pick, a
 * window, a selection result or the CommandLastShort keyword fills the list and calls
 * FinishSelection. FinishSelection ends the command whether or not a block is created.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class BlockDefinitionFormCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing document;
    private readonly CommandHistory commandHistory;
    private readonly string blockName;
    private readonly TextFindScope insertMode;
    private readonly string layerName;
    private readonly bool convertToPolylines;
    private readonly bool autoOrigin;
    /// <summary>
    /// Entities that will form the block; each path that fills it filters out ScBlockReference,
    /// directly or through the predicate passed to SelectionHelpers.
    /// </summary>
    private readonly List<ScEntity> selectedEntities = [];
    /// <summary>
    /// Null means Start must ask for a point; the first point input then fills it.
    /// </summary>
    private ScPoint? basePoint;
    /// <summary>
    /// While true, the next point input becomes the base point instead of an object pick.
    /// </summary>
    private bool waitingForBasePoint;
    private bool complete;
    private bool isSelectingObjects;

    public BlockDefinitionFormCommand(
        CadDrawing document,
        CommandHistory command,
        string blockName,
        ScPoint? basePoint,
        TextFindScope catalog,
        string layerName,
        bool convertToPolylines,
        bool autoOrigin)
    {
        this.document = document;
        this.commandHistory = command;
        this.blockName = blockName;
        this.basePoint = basePoint;
        this.insertMode = catalog;
        this.layerName = layerName;
        this.convertToPolylines = convertToPolylines;
        this.autoOrigin = autoOrigin;
    }

    public string Name => StringTable.BlockCommandName();

    public CadToolKind Tool => CadToolKind.Deprecated;

    public bool IsComplete
    {
        get => complete;
        private set => complete = value;
    }

    public bool IsSelectingObjects
    {
        get => isSelectingObjects;
        private set => isSelectingObjects = value;
    }

    /// <summary>
    /// Mirrors selection mode, so point picks made during selection count as object picks.
    /// </summary>
    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        commandHistory.Record(StringTable.BlockDefinitionStartPrompt());
        selectedEntities.Clear();
        // With autoOrigin the preselection is ignored, so PromptSelectionOrDefine always falls
        // through to interactive selection.
        if (!autoOrigin)
        {
            selectedEntities.AddRange(document.GetSelectedEntities().Where(entity => entity is not ScBlockReference));
        }

        // The base point is gathered before any selection; selection starts only once it exists.
        if (basePoint is null)
        {
            waitingForBasePoint = true;
            commandHistory.Record(StringTable.BlockpointPrompt());
            return;
        }

        PromptSelectionOrDefine();
    }

    public bool HandleTextInput(string text)
    {
        var value = text.Trim();
        // Text is consumed only during selection; returning false lets the caller handle it
        // otherwise.
        if (!IsSelectingObjects)
        {
            return false;
        }

        // Replaces the list with every visible entity that is not a block reference, then finishes
        // at once.
        if (value.Equals(StringTable.CommandLastShort(), StringComparison.OrdinalIgnoreCase))
        {
            selectedEntities.Clear();
            selectedEntities.AddRange(document.VisibleEntities.Where(entity => entity is not ScBlockReference));
            document.Selection.SetSelectionRange(document.Entities, selectedEntities);
            commandHistory.Record($"{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
            FinishSelection();
            return true;
        }

        // Blank input confirms the selection only when something is selected; with nothing
        // selected it returns false and the command keeps waiting.
        if (string.IsNullOrWhiteSpace(value) && selectedEntities.Count > 0)
        {
            FinishSelection();
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        // The base-point check comes first, so one point is never used as both base point and
        // pick.
        if (waitingForBasePoint)
        {
            basePoint = point;
            waitingForBasePoint = false;
            PromptSelectionOrDefine();
            return;
        }

        if (IsSelectingObjects)
        {
            SelectAt(point);
        }
    }

    public void SelectAt(ScPoint point)
    {
        // A hit replaces the whole selection and finishes the command; a miss or a block reference
        // re-prompts and keeps waiting.
        var entity = document.HitTestEntity(point);
        if (entity is null || entity is ScBlockReference)
        {
            commandHistory.Record(StringTable.NoSelectableObject());
            commandHistory.Record(StringTable.DialogSelectObjectsPrompt());
            return;
        }

        selectedEntities.Clear();
        selectedEntities.Add(entity);
        document.Selection.SetSelectionRange(document.Entities, selectedEntities);
        commandHistory.Record(StringTable.ObjectSelected());
        FinishSelection();
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        selectedEntities.Clear();
        selectedEntities.AddRange(document.SelectEntitiesInBox(first, second, crossing).Where(entity => entity is not ScBlockReference));
        document.Selection.SetSelectionRange(document.Entities, selectedEntities);
        commandHistory.Record($"{(crossing ? StringTable.CrossingWindow() : StringTable.Window())}{StringTable.ObjectsSelectedSeparator()}{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
        // Called even when the window caught nothing, in which case FinishSelection records a
        // failure and ends the command.
        FinishSelection();
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> results, CadSelectionResultKind kind, bool crossing)
    {
        SelectionHelpers.SelectEntities(document, selectedEntities, results, crossing, entity => entity is not ScBlockReference);
        commandHistory.Record(SelectionHelpers.BuildSelectionMessage(kind, results.Count, selectedEntities.Count, crossing));
        // Unlike SelectWindow, an empty result re-prompts instead of ending the command.
        if (selectedEntities.Count > 0)
        {
            FinishSelection();
            return;
        }

        commandHistory.Record(StringTable.DialogSelectObjectsPrompt());
    }

    public void HandlePointMove(ScPoint cursor)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool preview)
    {
    }

    /// <summary>
    /// Cancel only ends the command; no block is created and the drawing selection set earlier is
    /// left as it is.
    /// </summary>
    public void Cancel()
    {
        IsComplete = true;
    }

    private void PromptSelectionOrDefine()
    {
        // A non-empty preselection skips interactive selection; for example, three preselected
        // lines produce "3" plus the suffix, and the block is built.
        if (!autoOrigin && selectedEntities.Count > 0)
        {
            commandHistory.Record($"{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
            FinishSelection();
            return;
        }

        IsSelectingObjects = true;
        commandHistory.Record(StringTable.DialogSelectObjectsPrompt());
    }

    private void FinishSelection()
    {
        // Any path that arrives here without a base point or entities ends the command with a
        // failure message and no block.
        if (basePoint is null || selectedEntities.Count == 0)
        {
            commandHistory.Record(StringTable.BlockSelectionFailed());
            IsComplete = true;
            return;
        }

        var definition = BlockBuilder.CreateBlockDefinition(
            document,
            blockName,
            basePoint.Value,
            selectedEntities,
            layerName,
            convertToPolylines,
            false);
        // The insert uses the same entity list as the definition, along with the insert mode given
        // to the constructor.
        BlockBuilder.InsertBlockWithMode(document, definition, selectedEntities, insertMode, StringTable.BlockCatalogActivityCreated());
        // The message uses the name on the returned definition.
        commandHistory.Record(StringTable.BlockDefinitionCreatedPrefix() + definition.Name + StringTable.BlockDefinitionCreatedSuffix());
        IsComplete = true;
    }
}
