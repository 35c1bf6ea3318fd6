using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Alignment;

/// <summary>
/// Gathers objects for the align-parcel-to-monuments steps. The kind says what a step takes:
/// parcels or boundaries (closed polylines) for First and Third, survey points for FirstAlt and
/// Second, and any object but a block reference for SecondAlt. Picks and windows add to the selection; an empty entry returns the list.
/// </summary>
internal sealed class ApmObjectSelectionCommand : ICadCommand, IObjectSelectionCommand, IObjectPickCommand
{
    private readonly CadDrawing document;
    private readonly CommandHistory command;
    private readonly ApmObjectSelectionKind kind;
    private readonly Action<IReadOnlyList<ScEntity>> completed;
    private readonly List<ScEntity> selectedEntities = [];

    public ApmObjectSelectionCommand(
        CadDrawing document,
        CommandHistory command,
        ApmObjectSelectionKind kind,
        Action<IReadOnlyList<ScEntity>> completed)
    {
        this.document = document;
        this.command = command;
        this.kind = kind;
        this.completed = completed;
    }

    public string Name => "APMSELECT";

    public CadToolKind Tool => CadToolKind.Deprecated;

    public bool IsComplete { get; private set; }

    public bool IsSelectingObjects { get; private set; }

    public bool IsPickingObject => IsSelectingObjects;

    public void Start()
    {
        IsSelectingObjects = true;
        command.Record(StringTable.DialogSelectObjectsPrompt());
    }

    public bool HandleTextInput(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Complete();
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        SelectAt(point);
    }

    public void SelectAt(ScPoint point)
    {
        ScEntity? entity = document.HitTestEntity(point);
        if (entity is null || !Accepts(entity))
        {
            command.Record(StringTable.NoSelectableObject());
            command.Record(StringTable.DialogSelectObjectsPrompt());
            return;
        }

        AddEntity(entity);
        command.Record($"{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
    }

    public void SelectWindow(ScPoint first, ScPoint second, bool crossing)
    {
        foreach (ScEntity entity in document.SelectEntitiesInBox(first, second, crossing).Where(Accepts))
        {
            AddEntity(entity);
        }

        command.Record($"{(crossing ? StringTable.CrossingWindow() : StringTable.Window())}{StringTable.ObjectsSelectedSeparator()}{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
    }

    public void OnSelectionResult(IReadOnlyList<ScEntity> results, CadSelectionResultKind resultKind, bool crossing)
    {
        IReadOnlyList<ScEntity> filtered = SelectionHelpers.SelectEntities(document, selectedEntities, results, crossing, Accepts);
        command.Record(SelectionHelpers.BuildSelectionMessage(resultKind, filtered.Count, selectedEntities.Count, crossing));
    }

    public void HandlePointMove(ScPoint cursor)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool preview)
    {
    }

    public void Cancel()
    {
        IsSelectingObjects = false;
        IsComplete = true;
    }

    private bool Accepts(ScEntity entity)
    {
        return kind switch
        {
            ApmObjectSelectionKind.First or ApmObjectSelectionKind.Third => entity is ScPolyline { IsClosed: true },
            ApmObjectSelectionKind.FirstAlt or ApmObjectSelectionKind.Second => entity is ScPointEntity,
            _ => entity is not ScBlockReference
        };
    }

    private void Complete()
    {
        IsSelectingObjects = false;
        document.Selection.SetSelectionRange(document.Entities, selectedEntities);
        command.Record($"{selectedEntities.Count}{StringTable.ObjectsSelectedSuffix()}");
        IsComplete = true;
        completed(new ArrayReadOnlyList<ScEntity>(selectedEntities.ToArray()));
    }

    private void AddEntity(ScEntity entity)
    {
        // Duplicates are matched by Id, so an object caught twice is counted once.
        if (selectedEntities.Any(selected => selected.Id == entity.Id))
        {
            return;
        }

        selectedEntities.Add(entity);
        document.Selection.SetSelectionRange(document.Entities, selectedEntities);
    }
}
