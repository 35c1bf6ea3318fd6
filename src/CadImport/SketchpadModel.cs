using System.Linq;
using CadUndoCommands;
using Collections;
using Localization;
using Strokes;
using GalriNor.App.CAD.Entities;

namespace CadImport;

/// <summary>
/// All mutable sketch state lives here, and callers change it only through the public methods. The
/// methods that add or remove layers point the active layer id at an existing layer.
/// </summary>
public sealed class SketchpadModel
{
    /// <summary>
    /// Cap on each of the undo and redo lists; PushBounded drops the oldest entry once a list goes
    /// past it.
    /// </summary>
    private const int MaxHistoryEntries = 30;

    /// <summary>
    /// Committed items in drawing order, newest last, which is why the eraser and fill tool scan
    /// from the end.
    /// </summary>
    private readonly System.Collections.Generic.List<CanvasItem> items = [];
    /// <summary>
    /// Used as a stack with the newest entry last: TryPop takes from the end and PushBounded trims
    /// from the front.
    /// </summary>
    private readonly System.Collections.Generic.List<HistoryEntry> undoStack = [];
    /// <summary>
    /// Filled by Undo and emptied by PushHistory, so any new edit discards the redo steps.
    /// </summary>
    private readonly System.Collections.Generic.List<HistoryEntry> redoStack = [];
    /// <summary>
    /// Never empty: the constructor and LoadDocument each start it with a layer, and RemoveLayer
    /// refuses to remove the last one.
    /// </summary>
    private readonly System.Collections.Generic.List<CanvasLayer> layers = [];
    /// <summary>
    /// The item being drawn. It is not in items until CommitActiveItem validates and appends it,
    /// and it is null when no operation is running.
    /// </summary>
    private CanvasItem activeItem;
    private global::System.Guid activeLayerId;
    /// <summary>
    /// Counters that only increase. ItemsVersion moves on each item edit and on load;
    /// LayerRenderVersion moves on visibility, order, load and layer undo or redo. A stored value
    /// that differs from the current one shows that a change happened since.
    /// </summary>
    private long itemsVersion;
    private long layerRenderVersion;
    private bool isEnabled;
    private GalriNor.App.CAD.Sketching.SketchTool activeTool;
    /// <summary>
    /// Defaults for new items. ApplyCurrentProperties copies them onto each preview, and
    /// SetCurrentProperties clamps the numeric ones before storing them.
    /// </summary>
    private string currentColor = StringTable.cXG();
    private float currentThickness = 3f;
    private float currentOpacity = 1f;
    private float currentTextHeight = 2.5f;
    private string currentText = StringTable.BBB();
    private string currentStyle = StringTable.BaW();

    /// <summary>
    /// Starts with one layer at ZOrder 0 and makes it active, so the active layer id names a real
    /// layer from the start.
    /// </summary>
    public SketchpadModel()
    {
        layers.Add(new CanvasLayer { Name = StringTable.dEm(), ZOrder = 0 });
        activeLayerId = layers[0].Id;
    }

    public event System.Action Changed;

    public event System.Action ItemsChanged;

    public System.Collections.Generic.IReadOnlyList<CanvasItem> Items => items;

    public System.Collections.Generic.IReadOnlyList<CanvasLayer> Layers => layers;

    public global::System.Guid ActiveLayerId => activeLayerId;

    public CanvasItem ActivePreview => activeItem;

    public long ItemsVersion
    {
        get => itemsVersion;
        private set => itemsVersion = value;
    }

    public long LayerRenderVersion
    {
        get => layerRenderVersion;
        private set => layerRenderVersion = value;
    }

    public bool IsEnabled
    {
        get => isEnabled;
        private set => isEnabled = value;
    }

    public GalriNor.App.CAD.Sketching.SketchTool ActiveTool
    {
        get => activeTool;
        private set => activeTool = value;
    }

    public string CurrentColor
    {
        get => currentColor;
        private set => currentColor = value;
    }

    public float CurrentThickness
    {
        get => currentThickness;
        private set => currentThickness = value;
    }

    public float CurrentOpacity
    {
        get => currentOpacity;
        private set => currentOpacity = value;
    }

    public float CurrentTextHeight
    {
        get => currentTextHeight;
        private set => currentTextHeight = value;
    }

    public string CurrentText
    {
        get => currentText;
        private set => currentText = value;
    }

    public string CurrentStyle
    {
        get => currentStyle;
        private set => currentStyle = value;
    }

    /// <summary>
    /// True while a preview exists, from BeginOperationAt until commit or cancel.
    /// </summary>
    public bool HasActiveOperation => activeItem is not null;

    public bool CanRedo => redoStack.Count > 0;

    /// <summary>
    /// False when the active layer id matches no layer, so drawing is blocked only by a layer that
    /// exists and is locked.
    /// </summary>
    private bool IsActiveLayerLocked =>
        layers.FirstOrDefault(IsActiveLayer)?.IsLocked == true;

    public void Enable()
    {
        IsEnabled = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Drops any preview before disabling, so a half-drawn item is lost rather than committed
    /// later.
    /// </summary>
    public void Disable()
    {
        CancelActiveOperation();
        IsEnabled = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Switching to a different tool discards the preview, while selecting the same tool keeps it.
    /// Changed is raised in both cases.
    /// </summary>
    public void SetActiveTool(GalriNor.App.CAD.Sketching.SketchTool tool)
    {
        if (ActiveTool != tool)
        {
            CancelActiveOperation();
        }

        ActiveTool = tool;
        Changed?.Invoke();
    }

    /// <summary>
    /// Blank input is ignored, and the style is stored trimmed and lowercased. Changed fires only
    /// when a preview took the new style; otherwise the value is just kept for the next item.
    /// </summary>
    public void SetStyle(string style)
    {
        if (string.IsNullOrWhiteSpace(style))
        {
            return;
        }

        CurrentStyle = style.Trim().ToLowerInvariant();
        if (ApplyToActive(ApplyStyle))
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Each given argument updates one default and, if a preview exists, the preview too. Numbers
    /// are clamped, so thickness 25 becomes 18 and opacity 0 becomes 0.05. Changed is raised only
    /// when a preview was updated, so changing defaults with no operation running raises no event.
    /// </summary>
    public void SetCurrentProperties(string color = null, float? thickness = null, float? opacity = null, float? textHeight = null, string text = null)
    {
        bool changed = false;
        if (!string.IsNullOrWhiteSpace(color))
        {
            CurrentColor = color;
            changed |= ApplyToActive(ApplyColor);
        }

        if (thickness.HasValue)
        {
            CurrentThickness = global::System.Math.Clamp(thickness.Value, 1f, 18f);
            changed |= ApplyToActive(ApplyThickness);
        }

        if (opacity.HasValue)
        {
            CurrentOpacity = global::System.Math.Clamp(opacity.Value, 0.05f, 1f);
            changed |= ApplyToActive(ApplyOpacity);
        }

        if (textHeight.HasValue)
        {
            CurrentTextHeight = global::System.Math.Clamp(textHeight.Value, 0.05f, 1000f);
            changed |= ApplyToActive(ApplyTextHeight);
        }

        // Null leaves the note text alone, while a blank string resets it to the default text.
        if (text != null)
        {
            CurrentText = string.IsNullOrWhiteSpace(text) ? StringTable.BBB() : text.Trim();
            changed |= ApplyToActive(ApplyNoteText);
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Starts an operation at a pointer press. Returns false when disabled, when the active layer
    /// is locked, or for a tool that makes no item. For the eraser and fill tool it returns whether
    /// an item was hit.
    /// </summary>
    public bool BeginOperationAt(ScPoint point, float tolerance, float pressure = 1f)
    {
        if (!IsEnabled)
        {
            return false;
        }

        // The eraser and the fill toggle act on existing items at once and never make a preview
        // item, so they run before the locked-layer check; they pass over items on a locked or
        // hidden layer.
        if (ActiveTool == GalriNor.App.CAD.Sketching.SketchTool.Eraser)
        {
            return EraseAt(point, tolerance);
        }

        if (ActiveTool == GalriNor.App.CAD.Sketching.SketchTool.Fill)
        {
            return ToggleFillAt(point, tolerance);
        }

        if (IsActiveLayerLocked)
        {
            return false;
        }

        // Each drawing tool stamps the current settings and the active layer onto its new item; an
        // unlisted tool leaves no preview.
        activeItem = ActiveTool switch
        {
            GalriNor.App.CAD.Sketching.SketchTool.Pen => CreateStroke(point, false),
            GalriNor.App.CAD.Sketching.SketchTool.Handwriting => CreateHandwriting(point),
            GalriNor.App.CAD.Sketching.SketchTool.Highlighter => CreateStroke(point, true),
            GalriNor.App.CAD.Sketching.SketchTool.Brush => CreateStroke(point, false, GalriNor.App.CAD.Sketching.SketchStrokeKind.Brush),
            GalriNor.App.CAD.Sketching.SketchTool.Marker => CreateStroke(point, false, GalriNor.App.CAD.Sketching.SketchStrokeKind.Marker),
            GalriNor.App.CAD.Sketching.SketchTool.Calligraphy => CreateStroke(point, false, GalriNor.App.CAD.Sketching.SketchStrokeKind.Calligraphy),
            GalriNor.App.CAD.Sketching.SketchTool.Arrow => CreateTwoPointItem(new VariantItemTwo(), point),
            GalriNor.App.CAD.Sketching.SketchTool.Line => CreateTwoPointItem(new VariantItemOne(), point),
            GalriNor.App.CAD.Sketching.SketchTool.Ellipse => CreateTwoPointItem(new VariantItemThree(), point),
            GalriNor.App.CAD.Sketching.SketchTool.Rectangle => CreateTwoPointItem(new VariantItemFour(), point),
            GalriNor.App.CAD.Sketching.SketchTool.Text => CreateTextNote(point),
            _ => null,
        };

        // The first point takes the press pressure; later points get theirs through
        // AddPointWithPressure in ExtendOperation.
        if (activeItem is StrokeItem)
        {
            activeItem.SetPressure(0, pressure);
        }

        // A text note has just one point, so it is committed at once. If its text is blank,
        // validation discards it.
        if (ActiveTool == GalriNor.App.CAD.Sketching.SketchTool.Text)
        {
            CommitActiveItem();
        }

        Changed?.Invoke();
        // For Text, activeItem is null again after the commit, so the tool itself is tested to
        // still report that the press was handled.
        return activeItem is not null || ActiveTool == GalriNor.App.CAD.Sketching.SketchTool.Text;
    }

    /// <summary>
    /// Feeds a pointer move into the current operation and returns true only when the preview or
    /// the items changed. The eraser keeps erasing while dragging; the fill tool has no preview, so
    /// it returns false here.
    /// </summary>
    public bool ExtendOperation(ScPoint point, float tolerance, float minDistance = 0.0001f, bool ignoreMinDistance = false, float pressure = 1f)
    {
        if (!IsEnabled)
        {
            return false;
        }

        if (ActiveTool == GalriNor.App.CAD.Sketching.SketchTool.Eraser)
        {
            return EraseAt(point, tolerance);
        }

        if (activeItem is null)
        {
            return false;
        }

        // Strokes grow by appending points, but only when the new point lies farther than the
        // threshold from the last one, which skips near-duplicate samples.
        if (activeItem is StrokeItem)
        {
            ScPoint lastPoint = activeItem.Points[activeItem.Points.Count - 1];
            // Thresholds below 0.0001 are raised to it, so minDistance 0.00001 gives 0.0001;
            // ignoreMinDistance uses that floor directly.
            double threshold = ignoreMinDistance ? 0.0001 : global::System.Math.Max(minDistance, 0.0001f);
            if (ScPoint.PreciseDistance(lastPoint, point) > threshold)
            {
                activeItem.AddPointWithPressure(point, pressure);
                return true;
            }

            return false;
        }

        // Two-point items keep their first point as the anchor and move the second to the pointer.
        // A move within the threshold of the current end is ignored.
        if (activeItem.Points.Count >= 2)
        {
            double endThreshold = ignoreMinDistance ? 0.0001 : global::System.Math.Max(minDistance, 0.0001f);
            if (ScPoint.PreciseDistance(activeItem.Points[1], point) <= endThreshold)
            {
                return false;
            }

            activeItem.SetPoint(1, point);
            return true;
        }

        // Items with fewer than two points are not reshaped.
        return false;
    }

    /// <summary>
    /// Returns true whenever a preview existed, even if validation discarded it.
    /// </summary>
    public bool TryCommitOperation()
    {
        return CommitActiveItem();
    }

    /// <summary>
    /// Discards the preview without recording history; returns false when there was none.
    /// </summary>
    public bool CancelActiveOperation()
    {
        if (activeItem is null)
        {
            return false;
        }

        activeItem = null;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Any preview is discarded first. Then the newest entry is reversed and moved to the redo
    /// list; with an empty undo list only the cancel happens.
    /// </summary>
    public void Undo()
    {
        CancelActiveOperation();
        if (!TryPop(undoStack, out HistoryEntry entry))
        {
            return;
        }

        ApplyUndo(entry);
        PushBounded(redoStack, entry);
        RaiseItemsChanged();
    }

    /// <summary>
    /// Mirror of Undo. It returns the entry to the undo list through PushBounded, which, unlike
    /// PushHistory, keeps the remaining redo entries.
    /// </summary>
    public void Redo()
    {
        CancelActiveOperation();
        if (!TryPop(redoStack, out HistoryEntry entry))
        {
            return;
        }

        ApplyRedo(entry);
        PushBounded(undoStack, entry);
        RaiseItemsChanged();
    }

    /// <summary>
    /// A copy of the list goes into the history entry before clearing, so undo can restore it.
    /// Clearing an empty canvas records nothing.
    /// </summary>
    public void ClearItems()
    {
        CancelActiveOperation();
        if (items.Count == 0)
        {
            return;
        }

        PushHistory(new HistoryEntry.ClearedItemsEntry(items.ToList()));
        items.Clear();
        RaiseItemsChanged();
    }

    /// <summary>
    /// New layers go one ZOrder above the last layer in the list and become active. A blank name
    /// gets the default prefix followed by the new count, so a third layer gets the number 3.
    /// </summary>
    public global::System.Guid AddLayer(string name = null)
    {
        int zOrder = layers.Count == 0 ? 0 : layers[layers.Count - 1].ZOrder + 1;
        CanvasLayer layer = new CanvasLayer
        {
            Name = string.IsNullOrWhiteSpace(name) ? StringTable.bSa() + (layers.Count + 1) : name.Trim(),
            ZOrder = zOrder
        };
        layers.Add(layer);
        activeLayerId = layer.Id;
        Changed?.Invoke();
        return layer.Id;
    }

    /// <summary>
    /// Copies a layer and its items into a new layer placed above all others, which becomes the
    /// active layer. The copies get new ids; an unknown layer id copies nothing and returns false.
    /// </summary>
    public bool DuplicateLayer(global::System.Guid layerId)
    {
        CanvasLayer source = layers.FirstOrDefault(layer => layer.Id == layerId);
        if (source == null)
        {
            return false;
        }

        CanvasLayer copy = new CanvasLayer
        {
            Name = source.Name + " copy",
            IsVisible = source.IsVisible,
            IsLocked = source.IsLocked,
            ZOrder = layers.Max(layer => layer.ZOrder) + 1
        };
        layers.Add(copy);
        // ToList snapshots the matching items first. Adding clones to items while enumerating the
        // lazy Where over that same list would throw.
        foreach (CanvasItem item in items.Where(item => item.LayerId == layerId).ToList())
        {
            // Each clone gets a new id so source and copy stay distinct, and it is appended after
            // all existing items.
            CanvasItem clone = item.Clone();
            clone.Id = global::System.Guid.NewGuid();
            clone.LayerId = copy.Id;
            items.Add(clone);
        }

        activeLayerId = copy.Id;
        RaiseItemsChanged();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Refuses to remove the last remaining layer or an unknown id. A preview on the removed layer
    /// is cancelled first.
    /// </summary>
    public bool RemoveLayer(global::System.Guid layerId)
    {
        if (layers.Count <= 1)
        {
            return false;
        }

        int index = layers.FindIndex(layer => layer.Id == layerId);
        if (index < 0)
        {
            return false;
        }

        if (activeItem is not null && activeItem.LayerId == layerId)
        {
            CancelActiveOperation();
        }

        CanvasLayer removedLayer = layers[index];
        // Snapshot taken before the items are removed; undo puts this whole list back.
        System.Collections.Generic.List<CanvasItem> previousItems = items.ToList();
        layers.RemoveAt(index);
        // Removing a layer deletes its items; the history entry keeps the layer and the whole item
        // list so that one undo restores both.
        items.RemoveAll(item => item.LayerId == layerId);
        PushHistory(new HistoryEntry.LayerRemovedEntry(removedLayer, index, previousItems));
        // When the active layer is removed, the first layer in the list becomes active.
        if (activeLayerId == layerId)
        {
            activeLayerId = layers[0].Id;
        }

        RaiseItemsChanged();
        return true;
    }

    /// <summary>
    /// Returns false for the layer that is already active or for an id that matches no layer.
    /// Otherwise any preview is discarded, since it was stamped with the old layer.
    /// </summary>
    public bool SetActiveLayer(global::System.Guid layerId)
    {
        if (activeLayerId == layerId || layers.TrueForAll(layer => layer.Id != layerId))
        {
            return false;
        }

        CancelActiveOperation();
        activeLayerId = layerId;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// A real change bumps LayerRenderVersion. An unknown id or an unchanged value returns false
    /// and raises no event.
    /// </summary>
    public bool SetLayerVisible(global::System.Guid layerId, bool isVisible)
    {
        CanvasLayer layer = layers.FirstOrDefault(l => l.Id == layerId);
        if (layer == null || layer.IsVisible == isVisible)
        {
            return false;
        }

        layer.IsVisible = isVisible;
        LayerRenderVersion++;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Locking the layer that holds the preview cancels that preview. Locking does not bump
    /// LayerRenderVersion.
    /// </summary>
    public bool SetLayerLocked(global::System.Guid layerId, bool isLocked)
    {
        CanvasLayer layer = layers.FirstOrDefault(l => l.Id == layerId);
        if (layer == null || layer.IsLocked == isLocked)
        {
            return false;
        }

        layer.IsLocked = isLocked;
        if (isLocked && activeItem is not null && activeItem.LayerId == layerId)
        {
            CancelActiveOperation();
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Names are trimmed and must be non-blank and unique among the other layers, ignoring case.
    /// Renaming a layer to a case variant of its own name is therefore allowed.
    /// </summary>
    public bool RenameLayer(global::System.Guid layerId, string name)
    {
        CanvasLayer layer = layers.FirstOrDefault(l => l.Id == layerId);
        string newName = name.Trim();
        if (layer == null || string.IsNullOrWhiteSpace(newName) || layers.Any(l => l.Id != layerId && l.Name.Equals(newName, System.StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        layer.Name = newName;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The target index counts from the bottom of the stack. The list is first sorted by ZOrder,
    /// then the layer is moved and all layers are renumbered from 0. For example, with ZOrders 0, 1
    /// and 2, moving the top layer to 0 gives it ZOrder 0 and shifts the others to 1 and 2.
    /// Out-of-range targets are clamped, and moving to the current index returns false.
    /// </summary>
    public bool MoveLayer(global::System.Guid layerId, int targetIndex)
    {
        layers.Sort((left, right) => left.ZOrder.CompareTo(right.ZOrder));
        int currentIndex = layers.FindIndex(l => l.Id == layerId);
        if (currentIndex < 0)
        {
            return false;
        }

        int newIndex = global::System.Math.Clamp(targetIndex, 0, layers.Count - 1);
        if (newIndex == currentIndex)
        {
            return false;
        }

        CanvasLayer layer = layers[currentIndex];
        layers.RemoveAt(currentIndex);
        layers.Insert(newIndex, layer);
        for (int i = 0; i < layers.Count; i++)
        {
            layers[i].ZOrder = i;
        }

        LayerRenderVersion++;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Builds a separate document, with each item's points copied into a new list.
    /// </summary>
    public GalriNor.App.CAD.Sketching.SketchpadDocument ToDocument()
    {
        return new GalriNor.App.CAD.Sketching.SketchpadDocument
        {
            Items = items.Select(ToItemDocument).ToList(),
            Layers = layers.Select(ToLayerDocument).ToList()
        };
    }

    /// <summary>
    /// Replaces everything: the preview, items and both histories are dropped. Layers are added in
    /// ZOrder order, or one default layer if the document has none, and the lowest layer becomes
    /// active. A null document gives an empty canvas with one layer.
    /// </summary>
    public void LoadDocument(GalriNor.App.CAD.Sketching.SketchpadDocument document)
    {
        activeItem = null;
        items.Clear();
        undoStack.Clear();
        redoStack.Clear();
        layers.Clear();
        System.Collections.Generic.List<GalriNor.App.CAD.Sketching.SketchLayerDocument> layerDocuments = document?.Layers;
        if (layerDocuments != null && layerDocuments.Count > 0)
        {
            foreach (GalriNor.App.CAD.Sketching.SketchLayerDocument layerDocument in document.Layers.OrderBy(l => l.ZOrder))
            {
                layers.Add(FromLayerDocument(layerDocument));
            }
        }
        else
        {
            layers.Add(new CanvasLayer { Name = StringTable.dEm(), ZOrder = 0 });
        }

        activeLayerId = layers[0].Id;
        // Items of unknown type are skipped. Items whose layer id matches no loaded layer are
        // moved to the first layer.
        if (document?.Items != null)
        {
            foreach (GalriNor.App.CAD.Sketching.SketchItemDocument itemDocument in document.Items)
            {
                CanvasItem item = FromItemDocument(itemDocument);
                if (item != null)
                {
                    if (layers.TrueForAll(l => l.Id != item.LayerId))
                    {
                        item.LayerId = layers[0].Id;
                    }

                    items.Add(item);
                }
            }
        }

        // Both version counters move, but only Changed is raised, not ItemsChanged.
        ItemsVersion++;
        LayerRenderVersion++;
        Changed?.Invoke();
    }

    /// <summary>
    /// Ends the preview either way. A valid item is appended with an undo entry recording its
    /// index. An invalid one, such as a single-point stroke or an unstretched line, is dropped with
    /// only Changed raised.
    /// </summary>
    private bool CommitActiveItem()
    {
        if (activeItem is null)
        {
            return false;
        }

        CanvasItem item = activeItem;
        activeItem = null;
        if (IsValidItem(item))
        {
            int index = items.Count;
            items.Add(item);
            PushHistory(new HistoryEntry.ItemAddedEntry(item, index));
            RaiseItemsChanged();
        }
        else
        {
            Changed?.Invoke();
        }

        return true;
    }

    /// <summary>
    /// Strokes start with the press point. The highlighter limits opacity to 0.35 and raises
    /// thickness to at least 8, so thickness 3 and opacity 1 become 8 and 0.35.
    /// ApplyCurrentProperties sets these two values again by the same rules.
    /// </summary>
    private StrokeItem CreateStroke(
        ScPoint point,
        bool isHighlighter,
        GalriNor.App.CAD.Sketching.SketchStrokeKind kind = GalriNor.App.CAD.Sketching.SketchStrokeKind.Pen)
    {
        StrokeItem stroke = new()
        {
            IsHighlighter = isHighlighter,
            Kind = kind,
            Points = [point]
        };
        stroke.Opacity = isHighlighter ? global::System.Math.Min(CurrentOpacity, 0.35f) : CurrentOpacity;
        stroke.Thickness = isHighlighter ? global::System.Math.Max(CurrentThickness, 8f) : CurrentThickness;
        return ApplyCurrentProperties(stroke);
    }

    /// <summary>
    /// Handwriting thickness is clamped to 1 through 8, so 12 becomes 8.
    /// </summary>
    private StrokeItem CreateHandwriting(ScPoint point)
    {
        StrokeItem stroke = new()
        {
            IsHandwriting = true,
            Points = [point]
        };
        stroke.Opacity = CurrentOpacity;
        stroke.Thickness = global::System.Math.Clamp(CurrentThickness, 1f, 8f);
        return ApplyCurrentProperties(stroke);
    }

    /// <summary>
    /// Both points start at the press point, giving a zero-length item that ExtendOperation
    /// stretches by moving the second point. Left unmoved, it fails validation.
    /// </summary>
    private T CreateTwoPointItem<T>(T item, ScPoint point)
        where T : CanvasItem
    {
        item.Points = [point, point];
        return ApplyCurrentProperties(item);
    }

    private VariantItemFive CreateTextNote(ScPoint point)
    {
        VariantItemFive note = new()
        {
            Points = [point],
            NoteText = CurrentText
        };
        return ApplyCurrentProperties(note);
    }

    /// <summary>
    /// Stamps every current setting, the creation time and the active layer onto a new item.
    /// Thickness and opacity follow the same highlighter and handwriting limits as the create
    /// methods.
    /// </summary>
    private T ApplyCurrentProperties<T>(T item)
        where T : CanvasItem
    {
        item.GroupName = StringTable.dEN();
        item.Color = CurrentColor;
        item.Style = CurrentStyle;
        item.Thickness = item is StrokeItem { IsHighlighter: true } ? global::System.Math.Max(CurrentThickness, 8f) :
            item is StrokeItem { IsHandwriting: true } ? global::System.Math.Clamp(CurrentThickness, 1f, 8f) : CurrentThickness;
        item.Opacity = item is StrokeItem { IsHighlighter: true } ? global::System.Math.Min(CurrentOpacity, 0.35f) : CurrentOpacity;
        item.TextHeight = CurrentTextHeight;
        item.CreatedUtc = global::System.DateTimeOffset.UtcNow;
        item.LayerId = activeLayerId;
        return item;
    }

    /// <summary>
    /// Scans from the newest item, so the topmost hit is removed, and removes at most one item per
    /// call. Items on hidden or locked layers are skipped, while items whose layer is missing can
    /// still be erased.
    /// </summary>
    private bool EraseAt(ScPoint point, float tolerance)
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (IsItemEditable(items[i]) && HitTest(items[i], point, tolerance))
            {
                CanvasItem item = items[i];
                items.RemoveAt(i);
                PushHistory(new HistoryEntry.ItemRemovedEntry(item, i));
                RaiseItemsChanged();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Flips IsFilled on the topmost editable hit among the item types made by the Ellipse and
    /// Rectangle tools. It records both values so undo and redo can set them directly.
    /// </summary>
    private bool ToggleFillAt(ScPoint point, float tolerance)
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if ((items[i] is VariantItemThree or VariantItemFour) && IsItemEditable(items[i]) && HitTest(items[i], point, tolerance))
            {
                CanvasItem item = items[i];
                bool previous = item.IsFilled;
                item.IsFilled = !previous;
                PushHistory(new HistoryEntry.FillChangedEntry(item, previous, item.IsFilled));
                RaiseItemsChanged();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A bounds test comes first, widened by half the item's thickness: tolerance 2 and thickness 3
    /// give 3.5. Tolerances below 0.001 count as 0.001 in that test.
    /// </summary>
    private static bool HitTest(CanvasItem item, ScPoint point, float tolerance)
    {
        double boundsTolerance = global::System.Math.Max(tolerance, 0.001f) + global::System.Math.Max(item.Thickness * 0.5f, 0f);
        if (!item.IsWithinBounds(point, boundsTolerance))
        {
            return false;
        }

        // Text notes are hit within twice the tolerance of their anchor.
        if (item is VariantItemFive)
        {
            return item.Points.Count > 0 && ScPoint.Distance(item.Points[0], point) <= tolerance * 2f;
        }

        // Items from the Ellipse and Rectangle tools are hit anywhere inside the box spanned by
        // their two points, grown by the tolerance, whether filled or not.
        if (item is VariantItemThree or VariantItemFour
            && item.Points.Count >= 2)
        {
            float minX = global::System.MathF.Min(item.Points[0].X, item.Points[1].X) - tolerance;
            float maxX = global::System.MathF.Max(item.Points[0].X, item.Points[1].X) + tolerance;
            float minY = global::System.MathF.Min(item.Points[0].Y, item.Points[1].Y) - tolerance;
            float maxY = global::System.MathF.Max(item.Points[0].Y, item.Points[1].Y) + tolerance;
            return point.X >= minX && point.X <= maxX && point.Y >= minY && point.Y <= maxY;
        }

        // Other items are hit within the tolerance of any segment between consecutive points; a
        // one-point item is tested against that point.
        for (int i = 1; i < item.Points.Count; i++)
        {
            if (GeometryOps.DistanceToSegment(point, item.Points[i - 1], item.Points[i]) <= tolerance)
            {
                return true;
            }
        }

        return item.Points.Count == 1 && ScPoint.Distance(item.Points[0], point) <= tolerance;
    }

    /// <summary>
    /// The version is bumped before the events fire, so handlers see the new value.
    /// </summary>
    private void RaiseItemsChanged()
    {
        ItemsVersion++;
        ItemsChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns whether a preview existed; callers use this to decide whether to raise Changed.
    /// </summary>
    private bool ApplyToActive(global::System.Action<CanvasItem> apply)
    {
        if (activeItem is null)
        {
            return false;
        }

        apply(activeItem);
        return true;
    }

    /// <summary>
    /// A new edit invalidates every redo step.
    /// </summary>
    private void PushHistory(HistoryEntry entry)
    {
        PushBounded(undoStack, entry);
        redoStack.Clear();
    }

    private static void PushBounded(global::System.Collections.Generic.List<HistoryEntry> history, HistoryEntry entry)
    {
        history.Add(entry);
        // The oldest entry is dropped first, so at most MaxHistoryEntries (30) steps can be undone.
        if (history.Count > MaxHistoryEntries)
        {
            history.RemoveAt(0);
        }
    }

    /// <summary>
    /// Takes the newest entry from the end. Returns false with a null entry when the list is empty.
    /// </summary>
    private static bool TryPop(global::System.Collections.Generic.List<HistoryEntry> history, out HistoryEntry entry)
    {
        if (history.Count == 0)
        {
            entry = null;
            return false;
        }

        entry = history[history.Count - 1];
        history.RemoveAt(history.Count - 1);
        return true;
    }

    /// <summary>
    /// Entries hold the live item objects, so restoring works by reference. For an added item the
    /// recorded index is tried first, with a search by reference as the fallback if the list has
    /// shifted. Removed items go back at their index, clamped to the current count.
    /// </summary>
    private void ApplyUndo(HistoryEntry entry)
    {
        switch (entry)
        {
            case HistoryEntry.ItemAddedEntry added:
                if (added.Index >= 0 && added.Index < items.Count && items[added.Index] == added.Item)
                {
                    items.RemoveAt(added.Index);
                }
                else
                {
                    items.Remove(added.Item);
                }

                break;
            case HistoryEntry.ItemRemovedEntry removed:
                items.Insert(global::System.Math.Clamp(removed.Index, 0, items.Count), removed.Item);
                break;
            case HistoryEntry.ClearedItemsEntry cleared:
                items.Clear();
                items.AddRange(cleared.Items);
                break;
            case HistoryEntry.FillChangedEntry fill:
                fill.Item.IsFilled = fill.Previous;
                break;
            // Undoing a layer removal puts the layer back at its old position and swaps in the
            // full item list captured before the removal. This restores that layer's items at
            // their old positions.
            case HistoryEntry.LayerRemovedEntry layerRemoved:
                layers.Insert(global::System.Math.Clamp(layerRemoved.Index, 0, layers.Count), layerRemoved.Layer);
                items.Clear();
                items.AddRange(layerRemoved.Items);
                LayerRenderVersion++;
                break;
        }
    }

    /// <summary>
    /// Repeats each edit: it reinserts an added item, removes an erased one by index or by
    /// reference, clears the items, or sets the new fill value.
    /// </summary>
    private void ApplyRedo(HistoryEntry entry)
    {
        switch (entry)
        {
            case HistoryEntry.ItemAddedEntry added:
                items.Insert(global::System.Math.Clamp(added.Index, 0, items.Count), added.Item);
                break;
            case HistoryEntry.ItemRemovedEntry removed:
                if (removed.Index >= 0 && removed.Index < items.Count && items[removed.Index] == removed.Item)
                {
                    items.RemoveAt(removed.Index);
                }
                else
                {
                    items.Remove(removed.Item);
                }

                break;
            case HistoryEntry.ClearedItemsEntry:
                items.Clear();
                break;
            case HistoryEntry.FillChangedEntry fill:
                fill.Item.IsFilled = fill.Current;
                break;
            // Removes the layer object and its items again, and moves the active layer to the
            // first one if the removed layer was active.
            case HistoryEntry.LayerRemovedEntry layerRemoved:
                layers.Remove(layerRemoved.Layer);
                items.RemoveAll(item => item.LayerId == layerRemoved.Layer.Id);
                if (activeLayerId == layerRemoved.Layer.Id)
                {
                    activeLayerId = layers[0].Id;
                }

                LayerRenderVersion++;
                break;
        }
    }

    /// <summary>
    /// Strokes need at least two points, and a text note needs its one anchor and non-blank text.
    /// Every other item needs two points more than 0.0001 apart.
    /// </summary>
    private static bool IsValidItem(CanvasItem item)
    {
        return item is StrokeItem
            ? item.Points.Count >= 2
            : item is VariantItemFive
            ? item.Points.Count == 1 && !string.IsNullOrWhiteSpace(item.NoteText)
            : item.Points.Count >= 2 && ScPoint.Distance(item.Points[0], item.Points[1]) > 0.0001f;
    }

    /// <summary>
    /// Ids and layer ids are written as strings. StrokeKind is the enum name for strokes and a
    /// fixed table value for other items.
    /// </summary>
    private static GalriNor.App.CAD.Sketching.SketchItemDocument ToItemDocument(CanvasItem item)
    {
        return new GalriNor.App.CAD.Sketching.SketchItemDocument
        {
            Id = item.Id.ToString(),
            Type = item.ItemType,
            GroupName = item.GroupName,
            Points = item.Points.ToList(),
            Color = item.Color,
            Thickness = item.Thickness,
            Opacity = item.Opacity,
            TextHeight = item.TextHeight,
            Style = item.Style,
            IsFilled = item.IsFilled,
            StrokeKind = item is StrokeItem stroke ? stroke.Kind.ToString() : StringTable.BAh(),
            CreatedUtc = item.CreatedUtc,
            NoteText = item.NoteText,
            IsHighlighter = item is StrokeItem { IsHighlighter: true },
            IsHandwriting = item is StrokeItem { IsHandwriting: true },
            LayerId = item.LayerId.ToString()
        };
    }

    private static GalriNor.App.CAD.Sketching.SketchLayerDocument ToLayerDocument(CanvasLayer layer)
    {
        return new GalriNor.App.CAD.Sketching.SketchLayerDocument
        {
            Id = layer.Id.ToString(),
            Name = layer.Name,
            IsVisible = layer.IsVisible,
            IsLocked = layer.IsLocked,
            ZOrder = layer.ZOrder
        };
    }

    /// <summary>
    /// A blank name is replaced by a table default, and an unparsable id leaves the id the layer
    /// was constructed with.
    /// </summary>
    private static CanvasLayer FromLayerDocument(GalriNor.App.CAD.Sketching.SketchLayerDocument document)
    {
        CanvasLayer layer = new()
        {
            Name = string.IsNullOrWhiteSpace(document.Name) ? StringTable.HN() : document.Name,
            IsVisible = document.IsVisible,
            IsLocked = document.IsLocked,
            ZOrder = document.ZOrder
        };
        if (global::System.Guid.TryParse(document.Id, out global::System.Guid id))
        {
            layer.Id = id;
        }

        return layer;
    }

    /// <summary>
    /// Maps the stored type text to an item class. Unknown types give null, which LoadDocument
    /// skips.
    /// </summary>
    private static CanvasItem FromItemDocument(GalriNor.App.CAD.Sketching.SketchItemDocument document)
    {
        CanvasItem item = document.Type switch
        {
            var type when type == StringTable.dEn() => new StrokeItem
            {
                IsHighlighter = document.IsHighlighter,
                IsHandwriting = document.IsHandwriting,
                Kind = System.Enum.TryParse(document.StrokeKind, true, out GalriNor.App.CAD.Sketching.SketchStrokeKind kind) ? kind : GalriNor.App.CAD.Sketching.SketchStrokeKind.Pen
            },
            var _ when document.Type == StringTable.BAT() => new VariantItemTwo(),
            var _ when document.Type == StringTable.aUy() => new VariantItemOne(),
            var _ when document.Type == StringTable.auL() => new VariantItemThree(),
            var _ when document.Type == StringTable.aua() => new VariantItemFour(),
            var _ when document.Type == StringTable.Ky() => new VariantItemFive(),
            _ => null
        };
        if (item == null)
        {
            return null;
        }

        if (global::System.Guid.TryParse(document.Id, out global::System.Guid id))
        {
            item.Id = id;
        }

        // Missing or out-of-range values fall back to defaults and are clamped: thickness 0
        // becomes 3 and 30 becomes 24, and opacity 0 becomes 1. Loaded thickness may reach 24,
        // above the 18 that SetCurrentProperties allows.
        item.GroupName = string.IsNullOrWhiteSpace(document.GroupName) ? StringTable.dEN() : document.GroupName;
        item.Points = document.Points.ToList();
        item.Color = string.IsNullOrWhiteSpace(document.Color) ? StringTable.cXG() : document.Color;
        item.Thickness = global::System.Math.Clamp(document.Thickness <= 0f ? 3f : document.Thickness, 1f, 24f);
        item.Opacity = global::System.Math.Clamp(document.Opacity <= 0f ? 1f : document.Opacity, 0.05f, 1f);
        item.TextHeight = global::System.Math.Clamp(document.TextHeight <= 0f ? 2.5f : document.TextHeight, 0.05f, 1000f);
        item.Style = string.IsNullOrWhiteSpace(document.Style) ? StringTable.BaW() : document.Style;
        item.IsFilled = document.IsFilled;
        // A default timestamp is replaced with the load time.
        item.CreatedUtc = document.CreatedUtc == default
            ? global::System.DateTimeOffset.UtcNow
            : document.CreatedUtc;
        item.NoteText = document.NoteText;
        // An unparsable layer id leaves the item's own default. LoadDocument then moves the item
        // to the first layer if that default matches no layer.
        if (global::System.Guid.TryParse(document.LayerId, out global::System.Guid layerId))
        {
            item.LayerId = layerId;
        }

        return item;
    }

    private bool IsActiveLayer(CanvasLayer layer) => layer.Id == activeLayerId;

    /// <summary>
    /// An item whose layer no longer exists counts as editable; otherwise its layer must be visible
    /// and unlocked.
    /// </summary>
    private bool IsItemEditable(CanvasItem item) =>
        layers.FirstOrDefault(l => l.Id == item.LayerId) is not CanvasLayer layer || (layer.IsVisible && !layer.IsLocked);

    private void ApplyStyle(CanvasItem item) => item.Style = CurrentStyle;

    private void ApplyColor(CanvasItem item) => item.Color = CurrentColor;

    /// <summary>
    /// Reuses the highlighter and handwriting limits, so changing thickness mid-stroke keeps them.
    /// </summary>
    private void ApplyThickness(CanvasItem item) => item.Thickness = activeItem is StrokeItem { IsHighlighter: true }
        ? global::System.Math.Max(CurrentThickness, 8f)
        : activeItem is StrokeItem { IsHandwriting: true }
            ? global::System.Math.Clamp(CurrentThickness, 1f, 8f)
            : CurrentThickness;

    private void ApplyOpacity(CanvasItem item) => item.Opacity = activeItem is StrokeItem { IsHighlighter: true } ? global::System.Math.Min(CurrentOpacity, 0.35f) : CurrentOpacity;

    private void ApplyTextHeight(CanvasItem item) => item.TextHeight = CurrentTextHeight;

    /// <summary>
    /// Only text notes carry note text. Other previews stay unchanged, though ApplyToActive still
    /// reports a change.
    /// </summary>
    private void ApplyNoteText(CanvasItem item)
    {
        if (item is VariantItemFive)
        {
            item.NoteText = CurrentText;
        }
    }

    /// <summary>
    /// History records. Each holds what its undo and redo need: item references, indexes, fill
    /// values, and for clears and layer removals a full item list.
    /// </summary>
    private abstract record HistoryEntry
    {
        public sealed record ItemAddedEntry(CanvasItem Item, int Index) : HistoryEntry;

        public sealed record ItemRemovedEntry(CanvasItem Item, int Index) : HistoryEntry;

        public sealed record ClearedItemsEntry(System.Collections.Generic.List<CanvasItem> Items) : HistoryEntry;

        public sealed record FillChangedEntry(CanvasItem Item, bool Previous, bool Current) : HistoryEntry;

        public sealed record LayerRemovedEntry(CanvasLayer Layer, int Index, System.Collections.Generic.List<CanvasItem> Items) : HistoryEntry;
    }
}
