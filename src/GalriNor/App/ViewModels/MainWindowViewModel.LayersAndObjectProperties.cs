/*
 * Keeps the window's layer lists and object-property values in step with the engine, and runs the
 * layer and property commands that come from the UI. Toolbar and sketch layer rows are rebuilt
 * only when the engine's layer set or order changes; otherwise the existing rows are refreshed in
 * place. Most sketch-layer commands take a boxed Guid, call into Engine.Sketchpad, log a message
 * through CommandLineService, then refresh view state and raise the redraw and command-completed
 * callbacks. Property editing shows a shared value across the selection, shows "(multiple)" when
 * values differ, and refuses to write that placeholder back. Small GNSS import and path-display
 * helpers sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Collections;
using Core;
using Platform;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase {
    /// <summary>
    /// Builds both the layer-name list and the toolbar rows from one snapshot of the engine layers,
    /// sorted by name through NaturalStringComparer, so the two lists always share one order.
    /// </summary>
    private void RebuildLayerLists() {
        List<CadLayer> orderedLayers = new List<CadLayer>();
        orderedLayers.AddRange(NaturalStringComparer.SortNaturalBy(Engine.Layers.Layers, (layer) => layer.Name));
        IReadOnlyList<CadLayer> layerCatalog = new ListReadOnlyWrapper<CadLayer>(orderedLayers);
        var orderedNames = layerCatalog.Select((layer) => layer.Name).ToList();
        // Names are compared position by position and case-insensitively. Zip stops at the shorter
        // list, so the Count check is what catches added or removed layers. When nothing differs,
        // the collection is left untouched and bound views get no Clear or Add notifications.
        bool layersChanged =
            Layers.Count != orderedNames.Count ||
            !Layers.Zip(orderedNames).All((pair) => string.Equals(pair.First, pair.Second, StringComparison.OrdinalIgnoreCase));
        if (layersChanged) {
            Layers.Clear();
            foreach (string name in orderedNames) {
                Layers.Add(name);
            }
        }

        // Rows are matched to layers by object reference, so a renamed layer that is still the
        // same object keeps its row. In that case RaiseAllChanged refreshes the row's bindings
        // instead of rebuilding it.
        bool rowsChanged =
            ToolbarLayerRows.Count != layerCatalog.Count ||
            !ToolbarLayerRows.Zip(layerCatalog).All((pair) => ReferenceEquals(pair.First.Layer, pair.Second));
        if (rowsChanged) {
            ToolbarLayerRows.Clear();
            foreach (CadLayer layer in layerCatalog) {
                // Each row gets NotifyLayersChanged as its callback, so an edit made through a row
                // refreshes view state and redraws.
                ToolbarLayerRows.Add(new LayerRow(layer, Engine, NotifyLayersChanged));
            }
        } else {
            foreach (LayerRow row in ToolbarLayerRows) {
                row.RaiseAllChanged();
            }
        }
    }

    /// <summary>
    /// Uses the same reference-based rebuild check as the toolbar rows, but takes the Sketchpad's
    /// own layer order without sorting. Unlike the toolbar rows, every row's active flag and labels
    /// are recomputed on each call, whether or not the rows were rebuilt.
    /// </summary>
    private void RefreshSketchLayers() {
        var orderedLayers = Engine.Sketchpad.Layers;
        bool rowsChanged =
            SketchLayerRows.Count != orderedLayers.Count ||
            !SketchLayerRows.Zip(orderedLayers).All((pair) => ReferenceEquals(pair.First.Layer, pair.Second));

        if (rowsChanged) {
            SketchLayerRows.Clear();
            foreach (var layer in orderedLayers) {
                SketchLayerRows.Add(new SketchLayerRow(layer, Engine.Sketchpad, NotifySketchLayersChanged));
            }
        }

        foreach (var row in SketchLayerRows) {
            row.IsActive = row.Id == Engine.Sketchpad.ActiveLayerId;
            row.RefreshLabels();
        }
    }

    /// <summary>
    /// Any parameter other than a boxed Guid is ignored silently.
    /// </summary>
    private void ToggleLayerVisibility(object? parameter) {
        Guid layerId;
        switch (parameter) {
            case Guid id:
                layerId = id;
                break;
            default:
                return;
        }

        var row = SketchLayerRows.FirstOrDefault((item) => item.Id == layerId);
        // The new visibility is the opposite of the row's current IsVisible. If the row is missing
        // or SetLayerVisible returns false, nothing is logged or redrawn.
        if (row == null || !Engine.Sketchpad.SetLayerVisible(layerId, !row.IsVisible)) {
            return;
        }

        // The state text is read from row.Layer after the change, so the message reports the new
        // state, not the old one.
        CommandLineService.Record($"{Str("sk.layer.stateLabel", "Sketch layer")} {row.Name}: {(row.Layer.IsVisible ? Str("sk.layer.state.shown", "표시") : Str("sk.layer.state.hidden", "숨김"))}");
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    private void ToggleLayerLock(object? parameter) {
        Guid layerId;
        switch (parameter) {
            case Guid id:
                layerId = id;
                break;
            default:
                return;
        }

        var row = SketchLayerRows.FirstOrDefault((item) => item.Id == layerId);
        // Unlike the visibility toggle, a successful lock change refreshes view state but requests
        // no redraw.
        if (row == null || !Engine.Sketchpad.SetLayerLocked(layerId, !row.IsLocked)) {
            return;
        }

        CommandLineService.Record($"{Str("sk.layer.stateLabel", "Sketch layer")} {row.Name}: {(row.Layer.IsLocked ? Str("sk.layer.state.locked", "잠금") : Str("sk.layer.state.unlocked", "해제"))}");
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// If the parameter is not a Guid or SetActiveLayer returns false, the method exits with no
    /// refresh and no completion event. A successful switch writes no log message.
    /// </summary>
    private void ActivateSketchLayer(object? parameter) {
        switch (parameter) {
            case Guid id:
                if (!Engine.Sketchpad.SetActiveLayer(id)) {
                    return;
                }

                break;
            default:
                return;
        }

        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private void AddSketchLayer() {
        // With a null name, the layer's name is left to Sketchpad.AddLayer. The sketch layer
        // section is then expanded.
        Engine.Sketchpad.AddLayer((string?)null);
        IsSketchLayersExpanded = true;
        CommandLineService.Record(Str("sk.layer.created", "Created a new sketch layer."));
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private void DuplicateSketchLayer(object? parameter) {
        Guid layerId;
        switch (parameter) {
            case Guid id:
                layerId = id;
                break;
            default:
                return;
        }

        // On failure the not-found message is logged and commandCompleted is still raised, but
        // view state is not refreshed and no redraw is requested.
        if (!Engine.Sketchpad.DuplicateLayer(layerId)) {
            CommandLineService.Record(Str("sk.layer.error.notFound", "Could not find the sketch layer."));
            commandCompleted?.Invoke();
            return;
        }

        CommandLineService.Record(Str("sk.layer.dup.done", "Duplicated the sketch layer."));
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Blank input and the "(multiple)" placeholder both give null. Otherwise the first toolbar row
    /// whose name matches case-insensitively is returned.
    /// </summary>
    private LayerRow? FindToolbarLayerRow(string? combo) {
        if (string.IsNullOrWhiteSpace(combo)) {
            return null;
        }

        return !IsPlaceholderValue(combo)
            ? ToolbarLayerRows.FirstOrDefault((layer) => layer.Name.Equals(combo, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// Handed to every LayerRow, so a change made through a row refreshes view state and redraws.
    /// </summary>
    private void NotifyLayersChanged() {
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private void NotifySketchLayersChanged() {
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private void NotifyViewChanged() {
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// Rebuilds the property sections from the current selection, then copies the current polyline
    /// vertex so the marker appears on the redraw that follows.
    /// </summary>
    private void ApplyObjectProperties() {
        ObjectPropertiesWindow.RefreshSections(Engine.Selection.SelectedEntities);
        ObjectPropertiesCurrentVertexMarker = ObjectPropertiesWindow.CurrentPolylineVertex;
        redrawRequested?.Invoke();
    }

    /// <summary>
    /// With an empty selection, the engine's current layer is shown instead of a shared value.
    /// </summary>
    private string GetCommonLayerName(IReadOnlyList<ScEntity> entities) {
        return entities.Count == 0
            ? Engine.CurrentLayerName
            : GetCommonValue(entities, (entity) => entity.LayerName);
    }

    private string GetCommonColorName(IReadOnlyList<ScEntity> entities) {
        return entities.Count == 0
            ? Engine.CurrentColorName
            : GetCommonValue(entities, (entity) => entity.ColorName);
    }

    private string GetCommonLineTypeName(IReadOnlyList<ScEntity> entities) {
        return entities.Count == 0
            ? Engine.CurrentLineTypeName
            : GetCommonValue(entities, (entity) => entity.LineTypeName);
    }

    /// <summary>
    /// Line weights are compared as display strings, and a negative weight counts as By Layer. Two
    /// entities at -1 both give "By Layer"; one at -1 and one with a non-negative weight differ and
    /// give "(multiple)".
    /// </summary>
    private string GetCommonLineWeight(IReadOnlyList<ScEntity> entities) {
        return entities.Count == 0
            ? CadLineWeight.ToDisplayString(Engine.CurrentLineWeight)
            : GetCommonValue(entities, (entity) => entity.LineWeight >= 0
                ? CadLineWeight.ToDisplayString(entity.LineWeight)
                : Str("propWin.lt.byLayer", "By Layer"));
    }

    /// <summary>
    /// Each entity's value is compared case-insensitively with the first entity's, and the first
    /// entity's spelling is returned. For example, "Wall" and "WALL" give "Wall", while "Wall" and
    /// "Door" give "(multiple)".
    /// </summary>
    private static string GetCommonValue(IReadOnlyList<ScEntity> entities, Func<ScEntity, string> selector) {
        if (entities.Count == 0) {
            return string.Empty;
        }

        var first = selector(entities[0]);
        return entities.All((entity) => string.Equals(selector(entity), first, StringComparison.OrdinalIgnoreCase))
            ? first
            : Str("propWin.sharedMulti", "(multiple)");
    }

    /// <summary>
    /// A null or blank argument means that property is not changed by this call. If any argument
    /// equals the placeholder, the whole call is abandoned, so choosing "(multiple)" in a combo
    /// writes nothing.
    /// </summary>
    private void ApplySelectedProperties(string? layerName = null, string? colorName = null, string? lineTypeName = null, string? lineWeightName = null) {
        if (IsPlaceholderValue(layerName) || IsPlaceholderValue(colorName) || IsPlaceholderValue(lineTypeName) || IsPlaceholderValue(lineWeightName)) {
            return;
        }

        var targetLayer = string.IsNullOrWhiteSpace(layerName) ? SelectedLayerName : layerName;
        var targetColor = string.IsNullOrWhiteSpace(colorName) ? SelectedColorName : colorName;
        var targetLineType = string.IsNullOrWhiteSpace(lineTypeName) ? SelectedLineTypeName : lineTypeName;
        // A weight name that cannot be parsed becomes -1, the same value GetCommonLineWeight shows
        // as By Layer.
        if (!CadLineWeight.TryParse(string.IsNullOrWhiteSpace(lineWeightName) ? SelectedLineWeightName : lineWeightName, out var targetLineWeight)) {
            targetLineWeight = -1;
        }

        var selectedEntities = Engine.Selection.SelectedEntities;
        // The layer must exist only when a layer name was passed explicitly; a fallback to
        // SelectedLayerName is not checked here.
        if (!string.IsNullOrWhiteSpace(layerName) && Engine.Layers.FindByName(targetLayer) is null) {
            CommandLineService.Record(string.Format(Str("props.layer.notFound", "Layer not found: {0}"), targetLayer));
            RefreshViewState();
            return;
        }

        // There are three cases. With a selection, only the explicitly passed values are written
        // to the entities. With no selection but a layer name, only the current layer is switched.
        // Otherwise the engine's active properties are set from explicit or selected values,
        // falling back to the engine's current ones.
        if (selectedEntities.Count > 0) {
            ApplyPropertiesToEntities(
                layerName,
                colorName,
                lineTypeName,
                lineWeightName != null ? targetLineWeight : (int?)null);
        } else if (!string.IsNullOrWhiteSpace(layerName)) {
            Engine.SetCurrentLayer(targetLayer!);
            CommandLineService.Record(string.Format(Str("props.layer.current", "Current layer: {0}"), targetLayer));
        } else {
            Engine.ApplyActiveProperties(
                string.IsNullOrWhiteSpace(targetLayer) ? Engine.CurrentLayerName : targetLayer!,
                string.IsNullOrWhiteSpace(targetColor) ? Engine.CurrentColorName : targetColor!,
                string.IsNullOrWhiteSpace(targetLineType) ? Engine.CurrentLineTypeName : targetLineType!,
                targetLineWeight);
            // Reads the engine's values back after applying them, so the log shows what the engine
            // now holds.
            CommandLineService.Record(string.Format(Str("props.layer.colortype", "Layer {0} / Color {1} / Line type {2} / Line weight {3} applied"), Engine.CurrentLayerName, Engine.CurrentColorName, Engine.CurrentLineTypeName, CadLineWeight.ToDisplayString(Engine.CurrentLineWeight)));
        }
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private void ApplyPropertiesToEntities(string? layerName, string? colorName, string? lineTypeName, int? lineWeight) {
        IReadOnlyList<ScEntity> entities = Engine.Selection.SelectedEntities;
        if (entities.Count == 0) {
            return;
        }

        // One undo checkpoint is recorded before any entity changes, covering the whole batch.
        Engine.RecordUndoCheckpoint();
        foreach (var entity in entities) {
            // Blank names keep each entity's own values, and a null weight keeps its existing
            // weight, so mixed selections keep what was not edited.
            entity.SetProperties(
                string.IsNullOrWhiteSpace(layerName) ? entity.LayerName : layerName!,
                string.IsNullOrWhiteSpace(colorName) ? entity.ColorName : colorName!,
                string.IsNullOrWhiteSpace(lineTypeName) ? entity.LineTypeName : lineTypeName!,
                lineWeight ?? entity.LineWeight);
        }

        Engine.MarkDirty();
        CommandLineService.Record(string.Format(Str("props.entity.applied", "{0} item(s) properties applied"), entities.Count));
    }

    /// <summary>
    /// Compares against the same Str key and fallback that GetCommonValue emits; the two must stay
    /// identical for the placeholder to be recognised.
    /// </summary>
    private static bool IsPlaceholderValue(string? value) {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Equals(Str("propWin.sharedMulti", "(multiple)"), StringComparison.OrdinalIgnoreCase);
    }

    private static CadOptionItem? FindOptionItem(IEnumerable<CadOptionItem> items, string? name) {
        return items.FirstOrDefault((item) => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static void InsertOptionItem(
        ObservableCollection<CadOptionItem> target,
        string name,
        string? colorName = null,
        string? previewText = null,
        double dashScale = 1d) {
        // Blank names and case-insensitive duplicates are skipped. New items go to index 0, so
        // inserting A and then B gives [B, A, ...].
        if (string.IsNullOrWhiteSpace(name) ||
            target.Any((item) => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))) {
            return;
        }

        target.Insert(0, new CadOptionItem(name, colorName, previewText, dashScale));
    }

    private static double ParseLineWeight(string? displayName) {
        // A name that cannot be parsed gives a scale of 1.
        return CadLineWeight.TryParse(displayName, out var lineWeight)
            ? GetLineWeightScale(lineWeight)
            : 1d;
    }

    private Task ShowGnssNetworkFirstTabAsync() {
        return ShowGnssNetworkAsync(0);
    }

    /// <summary>
    /// Runs synchronously and wraps the count in a completed task. The project is saved to the
    /// document's sidecar data, and the view redrawn, only when at least one control was imported.
    /// </summary>
    private Task<int> ImportGnssProject(GnssProject project) {
        int importedCount = gnssProjectImporter.ImportAdjustedControlsCount(Engine, project);
        if (importedCount > 0) {
            CadOpenDocument document = documentService.ActiveDocument;
            gnssProjectStore.SaveProject(document.NodSidecarData, project, GetDocumentPath(document));
            RefreshViewState();
            redrawRequested?.Invoke();
        }

        return Task.FromResult(importedCount);
    }

    /// <summary>
    /// Blank inputs count as absent. A defaults to the first control, and B defaults to the first
    /// control whose number differs from A case-insensitively. With controls P1 and P2, blank
    /// inputs give (P1, P2), and A = "P2" gives B = P1. With no controls, both are empty strings.
    /// </summary>
    private static (string PreviousPoint, string CurrentPoint) ResolvePointNumbers(
        IReadOnlyList<ControlPoint> controls,
        string? questionAPointNumber,
        string? questionBPointNumber) {
        string? normalizedA = string.IsNullOrWhiteSpace(questionAPointNumber) ? null : questionAPointNumber;
        string? normalizedB = string.IsNullOrWhiteSpace(questionBPointNumber) ? null : questionBPointNumber;

        normalizedA ??= controls.FirstOrDefault()?.PointNumber;
        normalizedB ??= controls.FirstOrDefault(control => !string.Equals(control.PointNumber, normalizedA, StringComparison.OrdinalIgnoreCase))?.PointNumber;

        return (normalizedA ?? string.Empty, normalizedB ?? string.Empty);
    }

    /// <summary>
    /// Shows the parent folder plus the file name, so "C:\data\site\plan.dwg" becomes
    /// "site\plan.dwg". A file at the root shows only its name. A blank path returns the key text,
    /// since Str is given no fallback.
    /// </summary>
    private static string GetDisplayPath(string? path) {
        if (string.IsNullOrWhiteSpace(path)) {
            return Str("path.display.empty");
        }

        string? folderName = Path.GetFileName(Path.GetDirectoryName(path));
        return !string.IsNullOrWhiteSpace(folderName)
            ? Path.Combine(folderName, Path.GetFileName(path))
            : Path.GetFileName(path);
    }

    private static string GetPathOrPlaceholder(string? path) {
        return !string.IsNullOrWhiteSpace(path)
            ? path
            : Str("path.placeholder.empty");
    }

    /// <summary>
    /// FilePath is used unless it is null; only then is the bridge source path returned.
    /// </summary>
    private static string GetDocumentPath(CadOpenDocument document) {
        return document.FilePath ?? document.BridgeSourceFilePath;
    }

    /// <summary>
    /// Sketch-layer messages are looked up by key; no translation table ships with the program,
    /// so the text given with the key is used, or the key itself when none is given.
    /// </summary>
    private static string Str(string key, string? fallback = null) => fallback ?? key;
}
