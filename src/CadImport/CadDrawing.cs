/*
 * Holds an in-memory CAD drawing: its entities, block definitions, layers, selection, undo and
 * redo history, and drafting and display settings. Undoable edit methods build an undo action from
 * the entity list before they change anything. Added entities are subscribed to geometry-change
 * notifications, and each change invalidates a spatial index that is rebuilt lazily on the next
 * query and calls MarkDirty, which bumps the version counters. Picking and box, window, polygon
 * and polyline queries take candidates from that index, drop entities on hidden or frozen layers,
 * then run a per-entity test. Unsaved-change detection hashes a normalized document snapshot and
 * compares it with the hash taken at the last MarkSaved, throttled by change version and by the
 * cost of the previous check. Restore paths set isRestoring so that undo pushes, the dirty flag
 * and change events are suppressed while content is swapped, and deferred update scopes hold
 * geometry-change events until the outermost scope commits.
 */
using System.Diagnostics;
using System.Text.Json;
using Collections;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Sketching;
using w;
using SkiaSharp;
using CadUndoCommands;
using Localization;
using Geometry;

namespace CadImport;

public sealed class CadDrawing
{
    /// <summary>Layers and colours of the geo labels (point, parcel, area and claimant labels).</summary>
    public const string GeoRootLayerName = "GeoLabel";
    /// <summary>
    /// Each geo sub-layer name is the root name plus a suffix, so the point layer is
    /// "GeoLabel-Point", and the parcel and area layers follow the same pattern.
    /// </summary>
    public const string GeoPointLayerName = GeoRootLayerName + "-Point";
    public const string GeoParcelLayerName = GeoRootLayerName + "-Parcel";
    public const string GeoAreaLayerName = GeoRootLayerName + "-Area";
    /// <summary>
    /// Unlike the constants around it, the claimant layer name and the two colours below are
    /// properties that read StringTable on every access, so they can't be used where a compile-time
    /// constant is required.
    /// </summary>
    public static string GeoClaimantLayerName => StringTable.ClaimantLayer();
    public static string ClaimantLayerColor => StringTable.ClaimantLayerColor();
    public static string TextLayerColor => StringTable.TextLayerColor1();
    /// <summary>
    /// The general layer colour and the point layer colour are the same text value.
    /// </summary>
    public const string LayerColor = "7 White";
    public const string PointLayerColor = "7 White";

    /// <summary>The solid linetype name.</summary>
    public const string Continuous = "Continuous";

    /// <summary>
    /// Camel-case naming only changes the JSON property names that CreateSnapshot hashes, so every
    /// snapshot must use these same options or two equal drawings would hash differently.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// While true, PushUndo ignores new actions, MarkDirty leaves IsDirty alone,
    /// OnEntityGeometryChanged raises no event and EndDeferredUpdate drops the ids it has
    /// collected.
    /// </summary>
    private bool isRestoring;
    /// <summary>
    /// Incremented by MarkDirty, InvalidateSpatialIndex and BumpRenderVersion, and exposed through
    /// RenderContentVersion. It only grows, so a value that differs from an earlier read means at
    /// least one of those calls has happened since.
    /// </summary>
    private long renderContentVersion;
    /// <summary>
    /// Only MarkDirty increments this; the snapshot checks use it to tell whether anything changed
    /// since the last hash comparison.
    /// </summary>
    private long changeVersion;
    /// <summary>
    /// Cached result of the last hash comparison, with the time it finished and how long it took;
    /// DetectChangesSinceSave returns the cached result while ShouldRecheckSnapshot holds off a new
    /// hash.
    /// </summary>
    private bool lastSnapshotChanged;
    private long lastSnapshotCheckTimestamp;
    private TimeSpan lastSnapshotCheckDuration;
    /// <summary>
    /// A new snapshot check waits at least this many times the duration of the previous one.
    /// </summary>
    private const double SnapshotRecheckFactor = 50.0;
    /// <summary>
    /// Number of open DeferredUpdateScope instances. BeginDeferredUpdate increments it and
    /// EndDeferredUpdate decrements it, and events are held back while it is above zero.
    /// </summary>
    private int deferredUpdateDepth;
    private readonly List<GalriNor.App.CAD.Entities.ScEntity> entities = new List<GalriNor.App.CAD.Entities.ScEntity>();
    private readonly List<GalriNor.App.CAD.Entities.ScBlockDefinition> blockDefinitions = new List<GalriNor.App.CAD.Entities.ScBlockDefinition>();
    /// <summary>
    /// The last element is the next action to undo. Any PushUndo clears redoStack, so a new edit
    /// after an undo discards the redo branch.
    /// </summary>
    private readonly List<IUndoAction> undoStack = new List<IUndoAction>();
    private readonly List<IUndoAction> redoStack = new List<IUndoAction>();
    private readonly SpatialEntityIndex spatialIndex;
    /// <summary>
    /// Ids of entities whose geometry changed while a deferred scope was open, each stored once.
    /// </summary>
    private readonly List<Guid> deferredChangedIds;
    /// <summary>
    /// Starts true so the first query builds the index; AttachEntity, DetachEntity, geometry
    /// changes and the bulk replace paths set it again.
    /// </summary>
    private bool spatialIndexDirty;
    /// <summary>
    /// The changeVersion value at the last hash comparison; -1 means no comparison has been made
    /// since the last save.
    /// </summary>
    private long snapshotCheckedVersion;
    /// <summary>
    /// Hash from CreateSnapshot taken at construction and at every MarkSaved; the snapshot checks
    /// compare against it.
    /// </summary>
    private string savedSnapshot;
    private readonly ViewTransform viewport;
    private readonly SelectionManager selection;
    private readonly LayerManager layers;
    private readonly TextStyleTable textStyles;
    private float polarTrackingAngleDegrees;
    private float pickToleranceScreenPixels;
    private float boundaryGapTolerance;
    private GalriNor.App.CAD.Models.CadDrawingUnitsSettings drawingUnits;
    private readonly GalriNor.App.CAD.Models.CadPointDisplaySettings pointDisplaySettings;
    private GalriNor.App.CAD.Models.PointLabelSettings pointLabelSettings;
    private GalriNor.App.CAD.Models.CadRenderingOptions renderingOptions;
    private readonly GalriNor.App.CAD.Models.GridSettings gridSettings;
    private readonly GalriNor.App.CAD.Models.OsnapSettings osnapSettings;
    private readonly ObjectSnapper snapService;
    private readonly SketchpadModel sketchpad;
    private readonly ExtentsTracker temporaryOverlays;
    private bool orthoModeEnabled;
    private bool polarTrackingEnabled;
    private string currentLayerName;
    private string currentColorName;
    private string currentLineTypeName;
    /// <summary>
    /// Starts at -1 and is reset to -1 by ResetDocument; ApplyActiveProperties passes any new value
    /// through CadLineWeight.Normalize.
    /// </summary>
    private float currentLineWeight;
    private float defaultLineWeight;
    private bool lineWeightDisplayEnabled;
    private bool isDirty;
    public const int DefaultUndoEntryLimit = 50;
    public const int DefaultUndoWeightLimit = 200000;
    public const int DefaultMinUndoEntries = 5;
    /// <summary>
    /// Limits used by TrimUndoHistory; changing them takes effect at the next PushUndo, not at
    /// once.
    /// </summary>
    private int maxUndoEntries;
    private int maxUndoWeight;
    private int minUndoEntriesKept;
    /// <summary>
    /// Null until RecordRenderedBounds accepts a finite rectangle with non-negative width and
    /// height.
    /// </summary>
    private SKRect? lastRenderedWorldViewBounds;

    /// <summary>
    /// Builds empty collections and default settings, wires change events, and last of all records
    /// the saved snapshot. CreateSnapshot passes this drawing to the file service, so it runs only
    /// after every field it may read has been set.
    /// </summary>
    public CadDrawing()
    {
        spatialIndex = new SpatialEntityIndex();
        deferredChangedIds = new List<Guid>();
        spatialIndexDirty = true;
        // -1 matches MarkSaved's reset value, so no hash comparison counts as done yet.
        snapshotCheckedVersion = -1L;
        savedSnapshot = string.Empty;
        selection = new SelectionManager();
        viewport = new ViewTransform();
        layers = new LayerManager();
        textStyles = new TextStyleTable();
        DrawingUnits = new GalriNor.App.CAD.Models.CadDrawingUnitsSettings();
        polarTrackingAngleDegrees = 45f;
        pickToleranceScreenPixels = 12f;
        boundaryGapTolerance = 0.05f;
        maxUndoEntries = DefaultUndoEntryLimit;
        maxUndoWeight = DefaultUndoWeightLimit;
        minUndoEntriesKept = DefaultMinUndoEntries;
        pointDisplaySettings = new GalriNor.App.CAD.Models.CadPointDisplaySettings();
        PointLabelSettings = new GalriNor.App.CAD.Models.PointLabelSettings();
        RenderingOptions = GalriNor.App.CAD.Models.CadRenderingOptions.ForCurrentPlatform();
        gridSettings = new GalriNor.App.CAD.Models.GridSettings();
        osnapSettings = new GalriNor.App.CAD.Models.OsnapSettings();
        snapService = new ObjectSnapper(this);
        sketchpad = new SketchpadModel();
        temporaryOverlays = new ExtentsTracker();
        // Overlay and selection changes only bump the render version. Sketchpad item changes also
        // mark the drawing dirty, because sketchpad content counts as an edit.
        TemporaryOverlays.Changed += new Action(this.BumpRenderVersion);
        Sketchpad.ItemsChanged += new Action(this.MarkDirty);
        Sketchpad.ItemsChanged += new Action(this.BumpRenderVersion);
        Selection.SelectionChanged += new Action(this.BumpRenderVersion);
        currentLayerName = StringTable.n();
        currentColorName = StringTable.bHx();
        currentLineTypeName = StringTable.bHv();
        currentLineWeight = -1f;
        // IsDirty is still false here, so a fresh drawing starts as saved and unchanged.
        savedSnapshot = this.CreateSnapshot();
    }

    public long RenderContentVersion => renderContentVersion;

    /// <summary>
    /// Bumps only the render version and leaves changeVersion and IsDirty alone, for changes that
    /// alter what is drawn but not the drawing content.
    /// </summary>
    private void BumpRenderVersion()
        => renderContentVersion++;

    public ViewTransform Viewport => viewport;

    public SelectionManager Selection => selection;

    public LayerManager Layers => layers;

    public TextStyleTable TextStyles => textStyles;

    public GalriNor.App.CAD.Models.CadDrawingUnitsSettings DrawingUnits
    {
        get => drawingUnits;
        private set => drawingUnits = value;
    }

    public GalriNor.App.CAD.Models.CadPointDisplaySettings PointDisplaySettings => pointDisplaySettings;

    public GalriNor.App.CAD.Models.PointLabelSettings PointLabelSettings
    {
        get => pointLabelSettings;
        private set => pointLabelSettings = value;
    }

    public GalriNor.App.CAD.Models.CadRenderingOptions RenderingOptions
    {
        get => renderingOptions;
        private set => renderingOptions = value;
    }

    public GalriNor.App.CAD.Models.GridSettings GridSettings => gridSettings;

    public GalriNor.App.CAD.Models.OsnapSettings OsnapSettings => osnapSettings;

    public ObjectSnapper SnapService => snapService;

    public SketchpadModel Sketchpad => sketchpad;

    public ExtentsTracker TemporaryOverlays => temporaryOverlays;

    public bool OrthoModeEnabled
    {
        get => orthoModeEnabled;
        private set => orthoModeEnabled = value;
    }

    public bool PolarTrackingEnabled
    {
        get => polarTrackingEnabled;
        private set => polarTrackingEnabled = value;
    }

    public float PolarTrackingAngleDegrees
    {
        get => polarTrackingAngleDegrees;
        private set => polarTrackingAngleDegrees = value;
    }

    public float PickToleranceScreenPixels
    {
        get => pickToleranceScreenPixels;
        set => pickToleranceScreenPixels = value;
    }

    public float BoundaryGapTolerance
    {
        get => boundaryGapTolerance;
        set => boundaryGapTolerance = value;
    }

    /// <summary>
    /// List order is insertion order; ReplaceEntity keeps the replaced entity's slot, and
    /// DeleteEntitiesOnLayer keeps the relative order of the entities it leaves.
    /// </summary>
    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> Entities => entities;

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScBlockDefinition> BlockDefinitions => blockDefinitions;

    /// <summary>
    /// Filtered again on every enumeration. Entities whose layer name matches no layer are
    /// included, because IsEntityVisible treats an unknown layer as visible.
    /// </summary>
    public IEnumerable<GalriNor.App.CAD.Entities.ScEntity> VisibleEntities => entities.Where(new Func<GalriNor.App.CAD.Entities.ScEntity, bool>(this.IsEntityVisible));

    public string CurrentLayerName
    {
        get => currentLayerName;
        private set => currentLayerName = value;
    }

    public string CurrentColorName
    {
        get => currentColorName;
        private set => currentColorName = value;
    }

    public string CurrentLineTypeName
    {
        get => currentLineTypeName;
        private set => currentLineTypeName = value;
    }

    public float CurrentLineWeight
    {
        get => currentLineWeight;
        private set => currentLineWeight = value;
    }

    public float DefaultLineWeight
    {
        get => defaultLineWeight;
        private set => defaultLineWeight = value;
    }

    public bool LineWeightDisplayEnabled
    {
        get => lineWeightDisplayEnabled;
        private set => lineWeightDisplayEnabled = value;
    }

    public bool IsDirty
    {
        get => isDirty;
        private set => isDirty = value;
    }

    public bool CanUndo => undoStack.Count > 0;

    public bool CanRedo => redoStack.Count > 0;

    /// <summary>
    /// Null when the undo stack is empty; otherwise the name of the action Undo would reverse next.
    /// </summary>
    public string NextUndoActionName => undoStack.Count > 0 ? undoStack[^1].Name : null;

    public int UndoHistoryDepth => undoStack.Count;

    public int MaxUndoEntries { get => maxUndoEntries; set => maxUndoEntries = value; }

    public int MaxUndoWeight { get => maxUndoWeight; set => maxUndoWeight = value; }

    public int MinUndoEntriesKept { get => minUndoEntriesKept; set => minUndoEntriesKept = value; }

    public SKRect? LastRenderedWorldViewBounds
    {
        get => lastRenderedWorldViewBounds;
        private set => lastRenderedWorldViewBounds = value;
    }

    public event Action? DraftingPropertiesChanged;

    public event Action<GalriNor.App.CAD.Entities.ScEntity>? EntityGeometryChanged;

    public event Action? DrawingRestored;

    /// <summary>
    /// Each call must be matched by Commit, Cancel or Dispose on the returned scope; until the
    /// outermost scope completes, geometry-change events are collected rather than raised.
    /// </summary>
    public DeferredUpdateScope BeginDeferredUpdate()
    {
        deferredUpdateDepth++;
        return new DeferredUpdateScope(this);
    }

    /// <summary>
    /// Visibility filtering runs over the whole results list, including any items the caller put
    /// there before. It walks backwards so RemoveAt does not shift the unvisited items.
    /// </summary>
    public void CollectVisibleEntitiesInRect(SkiaSharp.SKRect bounds, List<GalriNor.App.CAD.Entities.ScEntity> results)
    {
        this.EnsureSpatialIndex();
        spatialIndex.Query(bounds, results);
        for (int index = results.Count - 1; index >= 0; index--)
        {
            if (!this.IsEntityVisible(results[index]))
                results.RemoveAt(index);
        }
    }

    /// <summary>
    /// Forces a rebuild now, even when no change has been recorded, by marking the index dirty and
    /// rebuilding it at once.
    /// </summary>
    public void RefreshSpatialIndex()
    {
        this.InvalidateSpatialIndex();
        this.EnsureSpatialIndex();
    }

    /// <summary>
    /// A rejected rectangle (NaN, infinite or with negative size) leaves the previous bounds in
    /// place.
    /// </summary>
    public void RecordRenderedBounds(SKRect bounds)
    {
        if (IsFiniteRect(bounds) && bounds.Width >= 0f && bounds.Height >= 0f)
        {
            LastRenderedWorldViewBounds = bounds;
        }
    }

    /// <summary>
    /// A layer found by name becomes the current layer, and its stored name replaces the argument,
    /// so "walls" passed for a layer named "Walls" stores "Walls". A name that matches no layer is
    /// still stored as the current layer name.
    /// </summary>
    public void ApplyActiveProperties(string layerName, string colorName, string lineTypeName, float lineWeight)
    {
        GalriNor.App.CAD.Models.CadLayer cadLayer = Layers.FindLayer(layerName);
        if (cadLayer != null && !cadLayer.IsCurrent)
        {
            Layers.SetCurrentLayer(cadLayer.Name);
            layerName = cadLayer.Name;
        }
        string previousLayer = CurrentLayerName;
        string previousColor = CurrentColorName;
        string previousLineType = CurrentLineTypeName;
        float previousLineWeight = CurrentLineWeight;
        CurrentLayerName = layerName;
        CurrentColorName = colorName;
        CurrentLineTypeName = lineTypeName;
        // The line weight is normalized before it is stored and before the comparison below, so
        // two inputs that normalize to the same value don't count as a change.
        CurrentLineWeight = GalriNor.App.CAD.Models.CadLineWeight.Normalize(lineWeight);
        // The drawing is marked dirty even when nothing differs; only the event below depends on a
        // real change.
        this.MarkDirty();
        // Names are compared case-insensitively, so changing "Red" to "red" stores the new text
        // but raises no event. The line-weight test with float.Epsilon works as an exact
        // inequality.
        if (!previousLayer.Equals(CurrentLayerName, StringComparison.OrdinalIgnoreCase) || !previousColor.Equals(CurrentColorName, StringComparison.OrdinalIgnoreCase) || !previousLineType.Equals(CurrentLineTypeName, StringComparison.OrdinalIgnoreCase) || Math.Abs(previousLineWeight - CurrentLineWeight) > float.Epsilon)
        {
            DraftingPropertiesChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns quietly when the layer manager rejects the name; otherwise the active colour, line
    /// type and weight are kept and only the layer changes.
    /// </summary>
    public void SetCurrentLayer(string layerName)
    {
        if (!Layers.SetCurrentLayer(layerName))
            return;

        GalriNor.App.CAD.Models.CadLayer cadLayer = Layers.CurrentLayer;
        this.ApplyActiveProperties(cadLayer.Name, CurrentColorName, CurrentLineTypeName, CurrentLineWeight);
    }

    /// <summary>
    /// A null lineWeight keeps the layer's existing weight, normalized again. When the layer is
    /// current, its new colour, line type and weight replace the active drafting properties as
    /// well.
    /// </summary>
    public void UpdateLayerProperties(GalriNor.App.CAD.Models.CadLayer layer, string colorName, string lineTypeName, float? lineWeight = null)
    {
        layer.ColorName = colorName;
        layer.LineTypeName = lineTypeName;
        layer.LineWeight = GalriNor.App.CAD.Models.CadLineWeight.Normalize(lineWeight ?? layer.LineWeight);
        this.MarkDirty();
        if (layer.IsCurrent)
            this.ApplyActiveProperties(layer.Name, layer.ColorName, layer.LineTypeName, layer.LineWeight);
    }

    public void SetDefaultLineWeight(float lineWeight)
    {
        // Negative inputs are mapped through CadLineWeight.ToNonNegative, so the stored default is
        // never below zero.
        DefaultLineWeight = GalriNor.App.CAD.Models.CadLineWeight.ToNonNegative(lineWeight);
        this.MarkDirty();
    }

    public void SetLineWeightDisplay(bool enabled)
    {
        LineWeightDisplayEnabled = enabled;
        this.MarkDirty();
    }

    public void ApplyDrawingUnits(GalriNor.App.CAD.Models.CadDrawingUnitsSettings settings, bool markDirty = true)
    {
        // Stores a clone rather than the caller's instance and clamps precisions on that clone, so
        // later changes to the argument don't reach the drawing. Restore paths pass markDirty
        // false.
        DrawingUnits = settings.Clone();
        DrawingUnits.ClampPrecisions();
        if (markDirty)
            this.MarkDirty();
    }

    public void SetPointDisplayStyle(string? styleName, float size, bool screenRelative)
    {
        // A blank style name falls back to StringTable.bMo(), and a size of 0 or less is raised to
        // 0.001. Unlike the other setters, this one always raises DraftingPropertiesChanged.
        PointDisplaySettings.StyleName = string.IsNullOrWhiteSpace(styleName) ? StringTable.bMo() : styleName.Trim();
        PointDisplaySettings.Size = MathF.Max(size, 0.001f);
        PointDisplaySettings.IsScreenRelative = screenRelative;
        this.MarkDirty();
        DraftingPropertiesChanged?.Invoke();
    }

    public void ApplyPointLabelSettings(GalriNor.App.CAD.Models.PointLabelSettings settings, bool markDirty = true)
    {
        // A null argument is replaced with default settings before Sanitized runs, so the stored
        // settings object is never null.
        PointLabelSettings = (settings ?? new GalriNor.App.CAD.Models.PointLabelSettings()).Sanitized();
        if (markDirty)
            this.MarkDirty();
    }

    public void ApplyRenderingOptions(GalriNor.App.CAD.Models.CadRenderingOptions options)
    {
        // A null argument selects the platform defaults. Rendering options only bump the render
        // version and reset the overlay extents; they do not mark the drawing dirty.
        RenderingOptions = options ?? GalriNor.App.CAD.Models.CadRenderingOptions.ForCurrentPlatform();
        TemporaryOverlays.ResetExtents();
        this.BumpRenderVersion();
    }

    /// <summary>
    /// Passes the entity weight, the layer weight and the drawing default to
    /// CadLineWeight.ResolveWithFallbacks; when the entity's layer is not found, the constant -3.0
    /// is passed in place of the layer weight.
    /// </summary>
    public int GetResolvedLineWeight(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        GalriNor.App.CAD.Models.CadLayer cadLayer = Layers.FindLayer(entity.LayerName);
        return GalriNor.App.CAD.Models.CadLineWeight.ResolveWithFallbacks(entity.LineWeight, cadLayer?.LineWeight ?? -3.0f, DefaultLineWeight);
    }

    public SkiaSharp.SKColor ResolveEntityColor(GalriNor.App.CAD.Entities.ScEntity entity, bool darkBackground)
    {
        // A blank colour becomes the StringTable.bHx() value, which IsByLayerColor matches, so an
        // entity without a colour takes its layer's colour.
        string colorName = string.IsNullOrWhiteSpace(entity.ColorName) ? StringTable.bHx() : entity.ColorName.Trim();
        if (IsByLayerColor(colorName))
        {
            string layerColor = Layers.FindLayer(entity.LayerName)?.ColorName ?? string.Empty;
            // When the layer is missing, has no colour, or its colour is itself one of the
            // IsByLayerColor or IsByBlockColor values, the StringTable.bvO() colour is used
            // instead of recursing.
            if (string.IsNullOrWhiteSpace(layerColor) || IsByLayerColor(layerColor) || IsByBlockColor(layerColor))
                return GalriNor.App.CAD.Entities.ScEntity.ParseColorSpec(StringTable.bvO(), darkBackground);
            return GalriNor.App.CAD.Entities.ScEntity.ParseColorSpec(layerColor, darkBackground);
        }
        // IsByBlockColor names also resolve to the StringTable.bvO() colour here; this method does
        // not look at any enclosing block reference.
        if (IsByBlockColor(colorName))
        {
            return GalriNor.App.CAD.Entities.ScEntity.ParseColorSpec(StringTable.bvO(), darkBackground);
        }
        return GalriNor.App.CAD.Entities.ScEntity.ParseColorSpec(colorName, darkBackground);
    }

    public bool SetLayerFrozen(GalriNor.App.CAD.Models.CadLayer layer, bool frozen)
    {
        // The current layer can't be frozen, and the call returns false. Unfreezing, or freezing a
        // layer already frozen, always returns true and marks the drawing dirty.
        if (layer.IsCurrent && frozen)
            return false;

        layer.IsFrozen = frozen;
        this.MarkDirty();
        if (frozen)
        {
            // After freezing, the selection is narrowed to entities that are still visible, so
            // frozen entities can't stay selected.
            Selection.SetSelectionRange(entities, Selection.SelectedEntities.Where(new Func<GalriNor.App.CAD.Entities.ScEntity, bool>(this.IsEntityVisible)));
        }

        return true;
    }

    public bool SetLayerVisible(GalriNor.App.CAD.Models.CadLayer layer, bool visible)
    {
        // Returns false without marking dirty when the layer already has the requested state;
        // hiding a layer also drops its entities from the selection.
        if (layer.IsOn == visible)
            return false;

        layer.IsOn = visible;
        this.MarkDirty();
        if (!visible)
        {
            Selection.SetSelectionRange(entities, Selection.SelectedEntities.Where(new Func<GalriNor.App.CAD.Entities.ScEntity, bool>(this.IsEntityVisible)));
        }

        return true;
    }

    public bool IsEntityVisible(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        GalriNor.App.CAD.Models.CadLayer cadLayer = Layers.FindLayer(entity.LayerName);
        // An entity whose layer name matches no layer counts as visible; otherwise the layer must
        // be on and not frozen.
        return cadLayer == null || (cadLayer.IsOn && !cadLayer.IsFrozen);
    }

    /// <summary>
    /// Renames without an undo entry. Entities are moved to the new name by case-insensitive match,
    /// and when the renamed layer was current the active properties follow it through
    /// SetCurrentLayer.
    /// </summary>
    public bool RenameLayer(string oldName, string newName)
    {
        string layerName = oldName;
        if (!Layers.RenameLayer(layerName, newName))
            return false;

        foreach (GalriNor.App.CAD.Entities.ScEntity item in entities.Where(entity => entity.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase)))
            item.SetLayerName(newName);

        if (CurrentLayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            this.SetCurrentLayer(newName);

        this.MarkDirty();
        return true;
    }

    /// <summary>
    /// Builds an anti-aliased stroke paint from the active colour and line weight; a negative
    /// weight goes through ToNonNegative before the pixel width is computed. SKPaint is disposable,
    /// and the caller owns the returned paint.
    /// </summary>
    public SkiaSharp.SKPaint CreateCurrentPaint(bool darkBackground)
    {
        return new SkiaSharp.SKPaint
        {
            Color = GalriNor.App.CAD.Entities.ScEntity.ParseColorSpec(CurrentColorName, darkBackground),
            IsAntialias = true,
            StrokeWidth = GalriNor.App.CAD.Models.CadLineWeight.GetPixelWidth(GalriNor.App.CAD.Models.CadLineWeight.ToNonNegative(CurrentLineWeight), LineWeightDisplayEnabled),
            Style = SkiaSharp.SKPaintStyle.Stroke
        };
    }

    /// <summary>
    /// The undo action is built from the entity list before the entity is added. The selection is
    /// then reset, so adding an entity also clears what was selected.
    /// </summary>
    public void AddEntityWithUndo(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        this.PushUndo(new PrimaryEntityGroup(StringTable.ddt(), entities));
        this.AddEntityInternal(entity);
        Selection.ResetSelection(entities);
    }

    /// <summary>
    /// Adds with no undo entry and no selection change; it subscribes the entity to geometry
    /// changes and invalidates the spatial index through AttachEntity.
    /// </summary>
    public void AddEntityInternal(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        entities.Add(entity);
        this.AttachEntity(entity);
        this.MarkDirty();
    }

    /// <summary>
    /// The input is read once into a list so a lazy sequence is not enumerated twice. An empty
    /// input returns an empty array and leaves the drawing untouched, and no undo entry is
    /// recorded.
    /// </summary>
    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> AddEntities(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> newEntities)
    {
        List<GalriNor.App.CAD.Entities.ScEntity> list = newEntities.ToList();
        if (list.Count == 0)
            return Array.Empty<GalriNor.App.CAD.Entities.ScEntity>();

        foreach (GalriNor.App.CAD.Entities.ScEntity item in list)
        {
            entities.Add(item);
            this.AttachEntity(item);
        }

        this.MarkDirty();
        return list;
    }

    /// <summary>
    /// An empty input records no undo entry. Otherwise one undo action covers the whole batch, so a
    /// single Undo removes every entity added here.
    /// </summary>
    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> AddEntitiesWithUndo(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> newEntities, string actionName)
    {
        List<GalriNor.App.CAD.Entities.ScEntity> list = newEntities.ToList();
        if (list.Count == 0)
            return Array.Empty<GalriNor.App.CAD.Entities.ScEntity>();

        this.PushUndo(new PrimaryEntityGroup(actionName, entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity item in list)
            this.AddEntityInternal(item);

        Selection.ResetSelection(entities);
        this.MarkDirty();
        return list;
    }

    /// <summary>
    /// Existing definitions win over incoming ones with the same name (case-insensitive). Incoming
    /// references to that name are rebound to the definition the drawing keeps before the entities
    /// are added.
    /// </summary>
    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> AddBlockDefinitionsAndEntities(IEnumerable<GalriNor.App.CAD.Entities.ScBlockDefinition> definitions, IEnumerable<GalriNor.App.CAD.Entities.ScEntity> newEntities, string actionName)
    {
        List<GalriNor.App.CAD.Entities.ScBlockDefinition> definitionList = definitions.ToList();
        List<GalriNor.App.CAD.Entities.ScEntity> entityList = newEntities.ToList();
        if (definitionList.Count == 0 && entityList.Count == 0)
            return Array.Empty<GalriNor.App.CAD.Entities.ScEntity>();

        this.PushUndo(new EntitiesUndoAction(actionName, entities, blockDefinitions));
        foreach (GalriNor.App.CAD.Entities.ScBlockDefinition item in definitionList)
        {
            // When a same-named definition already exists, that definition is used and the check
            // below skips adding; otherwise the incoming one is added. A later duplicate in the
            // same batch then finds the one added first.
            GalriNor.App.CAD.Entities.ScBlockDefinition scBlockDefinition = this.FindBlockDefinition(item.Name) ?? item;
            if (this.FindBlockDefinition(scBlockDefinition.Name) == null)
                this.AddBlockDefinition(scBlockDefinition);
            this.RebindBlockReferences(entityList, scBlockDefinition);
        }

        foreach (GalriNor.App.CAD.Entities.ScEntity item in entityList)
        {
            entities.Add(item);
            this.AttachEntity(item);
        }

        Selection.ResetSelection(entities);
        this.MarkDirty();
        return entityList;
    }

    /// <summary>
    /// The requested name is passed through CreateUniqueBlockName first, so the created definition
    /// never collides with an existing one. The definition is added with no undo entry.
    /// </summary>
    public GalriNor.App.CAD.Entities.ScBlockDefinition CreateBlockDefinition(string name, GalriNor.App.CAD.Entities.ScPoint basePoint, IEnumerable<GalriNor.App.CAD.Entities.ScEntity> blockEntities, string description = "", string units = "Unitless", bool allowExplode = true)
    {
        GalriNor.App.CAD.Entities.ScBlockDefinition scBlockDefinition = new GalriNor.App.CAD.Entities.ScBlockDefinition(this.CreateUniqueBlockName(name), basePoint, blockEntities, description, units, allowExplode, null);
        this.AddBlockDefinition(scBlockDefinition);
        return scBlockDefinition;
    }

    /// <summary>
    /// A definition whose name is already present, in any letter case, is ignored without marking
    /// the drawing dirty.
    /// </summary>
    public void AddBlockDefinition(GalriNor.App.CAD.Entities.ScBlockDefinition definition)
    {
        if (this.FindBlockDefinition(definition.Name) != null)
            return;

        blockDefinitions.Add(definition);
        this.MarkDirty();
    }

    public void AddBlockDefinitionWithUndo(GalriNor.App.CAD.Entities.ScBlockDefinition definition, string actionName)
    {
        this.PushUndo(new EntitiesUndoAction(actionName, entities, blockDefinitions));
        this.AddBlockDefinition(definition);
    }

    /// <summary>
    /// Linear, case-insensitive search that returns the first match, or null.
    /// </summary>
    public GalriNor.App.CAD.Entities.ScBlockDefinition? FindBlockDefinition(string name)
    {
        return blockDefinitions.FirstOrDefault(definition => definition.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A blank base name falls back to StringTable.aur(). If "Door" is taken, the loop tries
    /// "Door1", then "Door2", and so on until a name is free. For the StringTable.ddU() base name,
    /// the StringTable.Bbc() text is placed between the name and the number.
    /// </summary>
    public string CreateUniqueBlockName(string baseName = "ClipboardBlock")
    {
        string name = string.IsNullOrWhiteSpace(baseName) ? StringTable.aur() : baseName.Trim();
        if (this.FindBlockDefinition(name) == null)
            return name;

        int suffix = 1;
        string candidate;
        do
        {
            candidate = !name.Equals(StringTable.ddU(), StringComparison.OrdinalIgnoreCase)
                ? $"{name}{suffix}"
                : $"{name}{StringTable.Bbc()}{suffix.ToString()}";
            suffix++;
        }
        while (this.FindBlockDefinition(candidate) != null);
        return candidate;
    }

    /// <summary>
    /// The definition is added only when no definition with that name exists, while the reference
    /// is always added; both changes share one undo entry.
    /// </summary>
    public void InsertBlockWithUndo(GalriNor.App.CAD.Entities.ScBlockDefinition definition, GalriNor.App.CAD.Entities.ScBlockReference reference, string actionName)
    {
        this.PushUndo(new EntitiesUndoAction(actionName, entities, blockDefinitions));
        this.AddBlockDefinition(definition);
        this.AddEntityInternal(reference);
        Selection.ResetSelection(entities);
        this.MarkDirty();
    }

    /// <summary>
    /// Only entities still in the drawing are removed, and a null replacement reference just
    /// removes them. The definition is added first, so it is present before the reference that uses
    /// it.
    /// </summary>
    public void ReplaceEntitiesWithBlock(GalriNor.App.CAD.Entities.ScBlockDefinition definition, IEnumerable<GalriNor.App.CAD.Entities.ScEntity> replacedEntities, GalriNor.App.CAD.Entities.ScBlockReference replacementReference, string actionName)
    {
        this.PushUndo(new EntitiesUndoAction(actionName, entities, blockDefinitions));
        this.AddBlockDefinition(definition);
        IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> list = replacedEntities.Where(new Func<GalriNor.App.CAD.Entities.ScEntity, bool>(entities.Contains)).ToList();
        foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in list)
            this.RemoveEntity(scEntity);

        if (replacementReference != null)
            this.AddEntityInternal(replacementReference);

        Selection.ResetSelection(entities);
        this.MarkDirty();
    }

    /// <summary>
    /// Unlike ExplodeBlockReferences, this does not check CanExplode. The reference is removed and
    /// each entity returned by GetEntities is added to the drawing.
    /// </summary>
    public void ExplodeBlockReference(GalriNor.App.CAD.Entities.ScBlockReference reference)
    {
        this.PushUndo(new EntitiesUndoAction(StringTable.ddu(), entities, blockDefinitions));
        this.RemoveEntity(reference);
        foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in reference.GetEntities())
            this.AddEntityInternal(scEntity);

        Selection.ResetSelection(entities);
        this.MarkDirty();
    }

    public int ExplodeBlockReferences(IEnumerable<GalriNor.App.CAD.Entities.ScBlockReference> references)
    {
        // Keeps references that are in the drawing and whose definition allows exploding, without
        // duplicates; when none remain, no undo entry is made and 0 is returned.
        List<GalriNor.App.CAD.Entities.ScBlockReference> list = references.Where(new Func<GalriNor.App.CAD.Entities.ScBlockReference, bool>(this.CanExplode)).Distinct().ToList();
        if (list.Count == 0)
            return 0;

        this.PushUndo(new EntitiesUndoAction(StringTable.ddV(), entities, blockDefinitions));
        foreach (GalriNor.App.CAD.Entities.ScBlockReference scBlockReference in list)
        {
            // The exploded entities are taken from the reference before it is removed, and all
            // references in the batch share one undo entry.
            IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> exploded = scBlockReference.GetEntities();
            this.RemoveEntity(scBlockReference);
            foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in exploded)
                this.AddEntityInternal(scEntity);
        }

        Selection.ResetSelection(entities);
        this.MarkDirty();
        return list.Count;
    }

    /// <summary>
    /// Adds source layers whose names are not already present and returns their names. Existing
    /// layers keep their own properties, and the drawing is marked dirty only when at least one
    /// layer was added.
    /// </summary>
    public IReadOnlyList<string> ImportMissingLayers(DrawingSnapshot snapshot)
    {
        List<string> list = new List<string>();
        foreach (GalriNor.App.CAD.Models.CadLayer sourceLayer in snapshot.SourceLayers)
        {
            if (Layers.FindLayer(sourceLayer.Name) == null)
            {
                Layers.ImportLayer(sourceLayer);
                list.Add(sourceLayer.Name);
            }
        }

        if (list.Count > 0)
            this.MarkDirty();
        return list;
    }

    /// <summary>
    /// Records the undo entry before removing; RemoveEntity tolerates an entity that is not in the
    /// drawing.
    /// </summary>
    public void DeleteEntityWithUndo(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        this.PushUndo(new QueryEntityGroup(StringTable.ddv(), entities));
        this.RemoveEntity(entity);
    }

    /// <summary>
    /// Only an entity actually removed is detached, but it is removed from the selection and the
    /// drawing is marked dirty either way.
    /// </summary>
    public void RemoveEntity(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        if (entities.Remove(entity))
            this.DetachEntity(entity);

        Selection.RemoveEntity(entity);
        this.MarkDirty();
    }

    public int RemoveEntitiesWithUndo(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> removedEntities, string actionName)
    {
        // Entities not in the drawing are filtered out first, so an input with none of them
        // returns 0 and records no undo entry.
        List<GalriNor.App.CAD.Entities.ScEntity> list = removedEntities.Where(new Func<GalriNor.App.CAD.Entities.ScEntity, bool>(entities.Contains)).ToList();
        if (list.Count == 0)
            return 0;

        this.PushUndo(new QueryEntityGroup(actionName, entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity item in list)
        {
            RemoveEntity(item);
        }

        this.MarkDirty();
        return list.Count;
    }

    public void ReplaceEntity(GalriNor.App.CAD.Entities.ScEntity original, GalriNor.App.CAD.Entities.ScEntity replacement)
    {
        this.RecordUndoCheckpoint();
        // The replacement takes the original's slot in the list, and becomes the only selected
        // entity.
        int index = entities.IndexOf(original);
        if (index < 0)
            return;

        original.IsSelected = false;
        this.DetachEntity(original);
        entities[index] = replacement;
        this.AttachEntity(replacement);
        Selection.SetSelection(entities, replacement);
        this.MarkDirty();
    }

    public int DeleteEntitiesOnLayer(string layerName)
    {
        // Bulk removal by case-insensitive layer name; a blank name or a layer without entities
        // returns 0 before any undo entry is made.
        string targetLayer = layerName;
        if (string.IsNullOrWhiteSpace(targetLayer))
            return 0;

        List<GalriNor.App.CAD.Entities.ScEntity> list = entities.Where(entity => entity.LayerName.Equals(targetLayer, StringComparison.OrdinalIgnoreCase)).ToList();
        if (list.Count == 0)
            return 0;

        // The undo action name is built by placing the layer name between two StringTable texts.
        this.PushUndo(new EntitiesUndoAction(StringTable.ddW() + targetLayer + StringTable.ddw(), entities, null));
        HashSet<GalriNor.App.CAD.Entities.ScEntity> exactMatches = new HashSet<GalriNor.App.CAD.Entities.ScEntity>(list);
        // The matching entities are removed and detached. The rest keep their relative order,
        // and the index is rebuilt.
        List<GalriNor.App.CAD.Entities.ScEntity> remaining = entities.Where(entity => !exactMatches.Contains(entity)).ToList();
        entities.Clear();
        foreach (GalriNor.App.CAD.Entities.ScEntity removed in list)
        {
            this.DetachEntity(removed);
            Selection.RemoveEntity(removed);
        }
        entities.AddRange(remaining);
        InvalidateSpatialIndex();
        this.MarkDirty();
        return list.Count;
    }

    /// <summary>
    /// Passes null instead of the block definitions, unlike RecordNamedUndoCheckpoint, which passes
    /// the current definitions.
    /// </summary>
    public void RecordUndoCheckpoint()
    {
        this.PushUndo(new EntitiesUndoAction(StringTable.ddX(), entities, null));
    }

    public void RecordNamedUndoCheckpoint(string actionName = "Drawing edit")
    {
        this.PushUndo(new EntitiesUndoAction(actionName, entities, blockDefinitions));
    }

    /// <summary>
    /// Ignored while a restore is running. Otherwise the action is appended, the redo branch is
    /// cleared, the history is trimmed and the drawing is marked dirty.
    /// </summary>
    public void PushUndo(IUndoAction action)
    {
        if (isRestoring)
            return;

        undoStack.Add(action);
        redoStack.Clear();
        this.TrimUndoHistory();
        this.MarkDirty();
    }

    // Bound the undo stack by entry count and estimated weight, trimming the
    // oldest entries beyond a configurable minimum kept.
    private void TrimUndoHistory()
    {
        // First the entry cap: with 52 entries and a limit of 50, the two oldest are marked for
        // removal, and this cut is not limited by MinUndoEntriesKept. The weights of the entries
        // left are then summed for the weight pass.
        int maxEntries = Math.Max(0, undoStack.Count - MaxUndoEntries);
        long totalWeight = 0;
        for (int i = maxEntries; i < undoStack.Count; i++)
            totalWeight += undoStack[i].ApproximateUndoWeight;
        int keepFrom = maxEntries;

        // Honor the weight cap while always leaving at least MinUndoEntriesKept.
        while (undoStack.Count - keepFrom > MinUndoEntriesKept && totalWeight > MaxUndoWeight)
        {
            totalWeight -= undoStack[keepFrom].ApproximateUndoWeight;
            keepFrom++;
        }

        // A single RemoveRange drops all marked entries from the front, which holds the oldest
        // actions.
        if (keepFrom > 0)
            undoStack.RemoveRange(0, keepFrom);
    }

    public bool Undo()
    {
        if (undoStack.Count == 0)
            return false;

        // The action is popped, given the current drawing through Capture, then undone and moved
        // to the redo stack, in that order. Overlay extents are reset, and DrawingRestored is
        // raised after the drawing is marked dirty.
        IUndoAction command = undoStack[^1];
        undoStack.RemoveAt(undoStack.Count - 1);
        command.Capture(this);
        command.Undo(this);
        redoStack.Add(command);
        TemporaryOverlays.ResetExtents();
        this.MarkDirty();
        DrawingRestored?.Invoke();
        return true;
    }

    public bool Redo()
    {
        if (redoStack.Count == 0)
            return false;

        IUndoAction command = redoStack[^1];
        redoStack.RemoveAt(redoStack.Count - 1);
        // Redo does not call Capture; it applies the action and returns it to the undo stack
        // without clearing the redo branch, which only PushUndo does.
        command.Redo(this);
        undoStack.Add(command);
        TemporaryOverlays.ResetExtents();
        this.MarkDirty();
        DrawingRestored?.Invoke();
        return true;
    }

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> GetSelectedEntities()
    {
        return Selection.SelectedEntities;
    }

    /// <summary>
    /// The float offsets are passed through to the double-precision version, so both share one undo
    /// path.
    /// </summary>
    public void TranslateEntities(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> movedEntities, float dx, float dy)
    {
        this.TranslateEntitiesPrecise(movedEntities, dx, dy);
    }

    public void TranslateEntitiesPrecise(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> movedEntities, double dx, double dy)
    {
        // The undo entry is recorded even when the sequence of entities is empty.
        this.PushUndo(new QuietEntityGroup(StringTable.ddx(), entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity item in movedEntities)
        {
            item.Translate(dx, dy);
        }

        this.MarkDirty();
    }

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> CopyAndTranslateEntities(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> sourceEntities, float dx, float dy)
    {
        this.PushUndo(new PrimaryEntityGroup(StringTable.ddY(), entities));
        List<GalriNor.App.CAD.Entities.ScEntity> list = new List<GalriNor.App.CAD.Entities.ScEntity>();
        foreach (GalriNor.App.CAD.Entities.ScEntity item in sourceEntities)
        {
            // Each copy is a clone with a new identity, moved by the offset. The copies, not the
            // sources, become the selection.
            GalriNor.App.CAD.Entities.ScEntity copy = item.Clone();
            copy.ResetIdentity();
            copy.Translate(dx, dy);
            this.AddEntityInternal(copy);
            list.Add(copy);
        }

        Selection.SetSelectionRange(entities, list);
        this.MarkDirty();
        return list;
    }

    public void RotateEntities(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> rotatedEntities, GalriNor.App.CAD.Entities.ScPoint center, float angle)
    {
        // One undo entry covers the whole rotation; entities are rotated in place about the shared
        // centre.
        this.PushUndo(new RouteEntityGroup(StringTable.ddy(), entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity item in rotatedEntities)
        {
            item.RotateAbout(center, angle);
        }

        this.MarkDirty();
    }

    public void ScaleEntities(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> scaledEntities, GalriNor.App.CAD.Entities.ScPoint center, double factor)
    {
        this.PushUndo(new RegionEntityGroup(StringTable.ddZ(), entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity item in scaledEntities)
        {
            item.ScaleAbout(center, factor);
        }

        this.MarkDirty();
    }

    public int ScaleNamedBlockReferences(string blockName, double scale)
    {
        // A scale of 0 or below throws before anything changes.
        if (scale <= 0.0)
            throw new ArgumentOutOfRangeException(StringTable.cHE(), StringTable.ddz());

        // Blank blockName selects every block reference except those whose name starts with
        // StringTable.bW() (ordinal match); otherwise names must match case-insensitively. The
        // same factor is applied to both axes.
        List<GalriNor.App.CAD.Entities.ScBlockReference> list = entities.OfType<GalriNor.App.CAD.Entities.ScBlockReference>().Where(reference => !reference.BlockName.StartsWith(StringTable.bW(), StringComparison.Ordinal) && (string.IsNullOrWhiteSpace(blockName) || reference.BlockName.Equals(blockName, StringComparison.OrdinalIgnoreCase))).ToList();
        if (list.Count == 0)
            return 0;

        this.PushUndo(new EntitiesUndoAction(StringTable.dEA(), entities, blockDefinitions));
        foreach (GalriNor.App.CAD.Entities.ScBlockReference scBlockReference in list)
            scBlockReference.SetScale(scale, scale);

        this.MarkDirty();
        return list.Count;
    }

    /// <summary>
    /// Despite the name, this unions the cached bounds of every visible entity, whether selected or
    /// not, and returns null when no entity is visible.
    /// </summary>
    public SKRect? GetSelectionBounds()
    {
        SKRect bounds = default(SKRect);
        bool hasBounds = false;
        for (int i = 0; i < entities.Count; i++)
        {
            GalriNor.App.CAD.Entities.ScEntity entity = entities[i];
            if (!this.IsEntityVisible(entity))
                continue;

            if (!hasBounds)
            {
                bounds = entity.GetCachedBounds();
                hasBounds = true;
            }
            else
            {
                bounds.Union(entity.GetCachedBounds());
            }
        }

        if (!hasBounds)
            return null;

        return bounds;
    }

    public GalriNor.App.CAD.Entities.ScEntity? HitTestEntity(GalriNor.App.CAD.Entities.ScPoint point)
    {
        return HitTestEntityWithTolerance(point, PickToleranceScreenPixels);
    }

    public GalriNor.App.CAD.Entities.ScEntity? HitTestEntityWithTolerance(GalriNor.App.CAD.Entities.ScPoint point, float tolerancePixels)
    {
        return HitTestEntities(point, tolerancePixels).FirstOrDefault();
    }

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> HitTestEntities(GalriNor.App.CAD.Entities.ScPoint point, float tolerancePixels)
    {
        // A point with a NaN or infinite ordinate yields no hits rather than an exception.
        if (!IsFinitePoint(point))
            return Array.Empty<GalriNor.App.CAD.Entities.ScEntity>();

        double preciseZoomScale = double.IsFinite(Viewport.PreciseZoomScale) &&
                                   Viewport.PreciseZoomScale > 0
            ? Viewport.PreciseZoomScale
            : 1e-7f;
        // Screen pixels become world units: 12 px at zoom 4 gives 3 world units. Tolerances under
        // 1 px count as 1 px.
        double pixelWorld = Math.Max(1, tolerancePixels) / preciseZoomScale;
        if (!double.IsFinite(pixelWorld))
            return Array.Empty<GalriNor.App.CAD.Entities.ScEntity>();

        // The radius is at least two float steps of the point's ordinates, so at coordinates
        // around 10,000,000, where one float step is 1, the box is never smaller than 2 units each
        // way.
        double radius = Math.Max(pixelWorld, GetPointPadding(point));
        SKRect skRect = new SKRect(
            ToFiniteFloat(point.PreciseX - radius),
            ToFiniteFloat(point.PreciseY - radius),
            ToFiniteFloat(point.PreciseX + radius),
            ToFiniteFloat(point.PreciseY + radius));
        if (!IsFiniteRect(skRect))
            return Array.Empty<GalriNor.App.CAD.Entities.ScEntity>();

        CadRenderDiagnostics.HitTestCount++;
        List<GalriNor.App.CAD.Entities.ScEntity> candidates = new List<GalriNor.App.CAD.Entities.ScEntity>();
        try
        {
            // A failure inside the spatial query returns no hits instead of propagating.
            this.CollectVisibleEntitiesInRect(skRect, candidates);
        }
        catch (Exception)
        {
            return Array.Empty<GalriNor.App.CAD.Entities.ScEntity>();
        }
        List<(GalriNor.App.CAD.Entities.ScEntity Entity, float Distance, int DrawOrder)> hits = new List<(GalriNor.App.CAD.Entities.ScEntity Entity, float Distance, int DrawOrder)>();
        for (int i = 0; i < candidates.Count; i++)
        {
            GalriNor.App.CAD.Entities.ScEntity scEntity = candidates[i];
            float distance;
            try
            {
                // A candidate whose distance test throws, or returns a non-finite distance, is
                // skipped and not reported as a hit.
                distance = scEntity.GetHitDistance(point, ToFiniteFloat(pixelWorld));
            }
            catch (Exception)
            {
                continue;
            }
            if (!float.IsFinite(distance))
                continue;

            hits.Add((scEntity, distance, scEntity.SpatialDrawOrder));
        }

        // Nearest hits come first, and ties go to the higher draw order; two hits at distance 0
        // with draw orders 3 and 7 return the order-7 entity first.
        return hits.OrderBy(hit => hit.Distance)
                    .ThenByDescending(hit => hit.DrawOrder)
                    .Select(hit => hit.Entity)
                    .ToList();
    }

    // Clicked point ordinates only need one-ULP padding for the spatial query.
    private static double GetPointPadding(GalriNor.App.CAD.Entities.ScPoint point)
    {
        // Uses the spacing of adjacent float values at each ordinate, since the spatial query runs
        // on float rectangles; the larger of the two steps is doubled.
        double halfWidth = GetFloatUlp(point.PreciseX);
        double halfHeight = GetFloatUlp(point.PreciseY);
        double radius = Math.Max(halfWidth, halfHeight) * 2d;
        return double.IsFinite(radius) ? radius : 0d;
    }

    private static double GetFloatUlp(double ordinate)
    {
        // Returns 0 for values with no finite neighbour, such as float.MaxValue, whose next value
        // is infinity.
        float value = ToFiniteFloat(ordinate);
        if (!float.IsFinite(value))
            return 0d;

        float next = MathF.BitIncrement(value);
        return float.IsFinite(next) ? Math.Abs(next - value) : 0d;
    }

    public GalriNor.App.CAD.Entities.ScEntity? SelectEntityAt(GalriNor.App.CAD.Entities.ScPoint point)
    {
        return SelectEntityAtWithTolerance(point, PickToleranceScreenPixels);
    }

    /// <summary>
    /// A miss passes null to SetSelection, so clicking empty space clears the selection.
    /// </summary>
    public GalriNor.App.CAD.Entities.ScEntity? SelectEntityAtWithTolerance(GalriNor.App.CAD.Entities.ScPoint point, float tolerancePixels)
    {
        GalriNor.App.CAD.Entities.ScEntity scEntity = HitTestEntityWithTolerance(point, tolerancePixels);
        Selection.SetSelection(entities, scEntity);
        return scEntity;
    }

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> SelectEntitiesInBox(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2, bool crossing)
    {
        List<GalriNor.App.CAD.Entities.ScEntity> list = this.QueryEntitiesInBox(corner1, corner2, crossing);
        Selection.SetSelectionRange(entities, list);
        return list;
    }

    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> SelectEntitiesInWindow(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2)
    {
        List<GalriNor.App.CAD.Entities.ScEntity> list = this.QueryEntitiesInWindow(corner1, corner2);
        Selection.SetSelectionRange(entities, list);
        return list;
    }

    /// <summary>
    /// Only visible targets are used, without duplicates; the returned list is what was actually
    /// added or removed.
    /// </summary>
    public IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> ApplySelection(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> targets, bool remove)
    {
        List<GalriNor.App.CAD.Entities.ScEntity> list = targets.Where(new Func<GalriNor.App.CAD.Entities.ScEntity, bool>(this.IsEntityVisible)).Distinct().ToList();
        if (remove)
            Selection.RemoveFromSelection(entities, list);
        else
            Selection.AddToSelection(entities, list);

        return list;
    }

    public int DeleteSelectedEntities()
    {
        // The selection is copied first because RemoveEntity also removes each entity from the
        // selection being read.
        List<GalriNor.App.CAD.Entities.ScEntity> list = Selection.SelectedEntities.ToList();
        if (list.Count == 0)
            return 0;

        this.PushUndo(new QueryEntityGroup(StringTable.dEa(), entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in list)
            this.RemoveEntity(scEntity);

        return list.Count;
    }

    /// <summary>
    /// Nothing selected or matched records no undo entry; box and window deletes share the same
    /// undo action name.
    /// </summary>
    public int DeleteEntitiesInBox(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2, bool crossing)
    {
        List<GalriNor.App.CAD.Entities.ScEntity> list = this.QueryEntitiesInBox(corner1, corner2, crossing);
        if (list.Count == 0)
            return 0;

        this.PushUndo(new QueryEntityGroup(StringTable.dEB(), entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in list)
            this.RemoveEntity(scEntity);

        return list.Count;
    }

    public int DeleteEntitiesInWindow(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2)
    {
        List<GalriNor.App.CAD.Entities.ScEntity> list = this.QueryEntitiesInWindow(corner1, corner2);
        if (list.Count == 0)
            return 0;

        this.PushUndo(new QueryEntityGroup(StringTable.dEB(), entities));
        foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in list)
            this.RemoveEntity(scEntity);

        return list.Count;
    }

    /// <summary>
    /// Hit-tests with the default pick tolerance and, on a hit, deletes through the single-entity
    /// undo path; returns the deleted entity or null.
    /// </summary>
    public GalriNor.App.CAD.Entities.ScEntity? DeletePickedEntity(GalriNor.App.CAD.Entities.ScPoint point)
    {
        GalriNor.App.CAD.Entities.ScEntity scEntity = HitTestEntity(point);
        if (scEntity != null)
            this.DeleteEntityWithUndo(scEntity);

        return scEntity;
    }

    /// <summary>
    /// Returns the world point of the vertex nearest the screen point, or null. The best distance
    /// starts at the tolerance, so only vertices within it count, and with &lt;= a later vertex at
    /// equal distance replaces an earlier one.
    /// </summary>
    public GalriNor.App.CAD.Entities.ScPoint? FindNearestVertex(SKPoint screenPoint, float tolerancePixels)
    {
        GalriNor.App.CAD.Entities.ScPoint? result = null;
        float bestDistance = tolerancePixels;
        GalriNor.App.CAD.Entities.ScPoint scPoint = Viewport.ScreenToWorld(screenPoint);
        // The candidate box is the tolerance in world units around the point; at zoom 2 with 12 px
        // tolerance, each half side is 6 units.
        float halfSize = MathF.Max(1f, tolerancePixels) / Viewport.ZoomScale;
        SKRect bounds = new SKRect(scPoint.X - halfSize, scPoint.Y - halfSize, scPoint.X + halfSize, scPoint.Y + halfSize);
        List<GalriNor.App.CAD.Entities.ScEntity> candidates = new List<GalriNor.App.CAD.Entities.ScEntity>();
        this.CollectVisibleEntitiesInRect(bounds, candidates);
        for (int i = 0; i < candidates.Count; i++)
        {
            foreach (GalriNor.App.CAD.Entities.ScPoint item in candidates[i].GetPoints())
            {
                float distance = ScreenDistance(screenPoint, Viewport.WorldToScreen(item));
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    result = item;
                }
            }
        }

        return result;
    }

    private static float ScreenDistance(SKPoint first, SKPoint second)
    {
        float dx = second.X - first.X;
        float dy = second.Y - first.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// These two helpers decide the ResolveEntityColor branches; each accepts two StringTable
    /// names, compared case-insensitively.
    /// </summary>
    private static bool IsByLayerColor(string colorName)
    {
        return colorName.Equals(StringTable.bHx(), StringComparison.OrdinalIgnoreCase) || colorName.Equals(StringTable.bHY(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsByBlockColor(string colorName)
    {
        return colorName.Equals(StringTable.bHw(), StringComparison.OrdinalIgnoreCase) || colorName.Equals(StringTable.bHX(), StringComparison.OrdinalIgnoreCase);
    }

    public List<GalriNor.App.CAD.Entities.ScEntity> QueryEntitiesInBox(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2, bool crossing)
    {
        // The crossing flag only picks the mode passed to IsEntityWithinRect; the spatial
        // candidates are the same either way.
        RectSelectionMode mode = crossing ? RectSelectionMode.Vertical : RectSelectionMode.Horizontal;
        return this.QueryEntitiesInRect(corner1, corner2, mode);
    }

    public List<GalriNor.App.CAD.Entities.ScEntity> QueryEntitiesInWindow(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2)
    {
        // The mode comes from comparing the two corners through Intersections.CompareByX rather
        // than from a caller flag.
        return this.QueryEntitiesInRect(corner1, corner2, Intersections.CompareByX(corner1, corner2));
    }

    private List<GalriNor.App.CAD.Entities.ScEntity> QueryEntitiesInRect(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2, RectSelectionMode mode)
    {
        // CreateRect orders the corners, so either corner may be given first.
        SKRect bounds = CreateRect(corner1, corner2);
        List<GalriNor.App.CAD.Entities.ScEntity> list = new List<GalriNor.App.CAD.Entities.ScEntity>();
        List<GalriNor.App.CAD.Entities.ScEntity> candidates = new List<GalriNor.App.CAD.Entities.ScEntity>();
        this.CollectVisibleEntitiesInRect(bounds, candidates);
        for (int i = 0; i < candidates.Count; i++)
        {
            GalriNor.App.CAD.Entities.ScEntity scEntity = candidates[i];
            // The spatial index only narrows candidates by bounds; this test decides membership
            // for the given mode.
            if (Intersections.IsEntityWithinRect(scEntity, bounds, mode))
            {
                list.Add(scEntity);
            }
        }

        return list;
    }

    public List<GalriNor.App.CAD.Entities.ScEntity> QueryEntitiesInPolygon(IReadOnlyList<GalriNor.App.CAD.Entities.ScPoint> polygon, bool crossing)
    {
        // Fewer than three vertices can't enclose an area, so the result is empty.
        if (polygon.Count < 3)
            return new List<GalriNor.App.CAD.Entities.ScEntity>();

        // The polygon's bounding box only preselects candidates; the entity's own polygon test
        // decides the match.
        SKRect bounds = GetPointsBounds(polygon);
        List<GalriNor.App.CAD.Entities.ScEntity> list = new List<GalriNor.App.CAD.Entities.ScEntity>();
        List<GalriNor.App.CAD.Entities.ScEntity> candidates = new List<GalriNor.App.CAD.Entities.ScEntity>();
        this.CollectVisibleEntitiesInRect(bounds, candidates);
        foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in candidates)
        {
            bool matches;
            if (crossing)
                matches = scEntity.SelectCrossingPolygon(polygon);
            else
                matches = scEntity.SelectInsidePolygon(polygon);

            if (matches)
                list.Add(scEntity);
        }

        return list;
    }

    public List<GalriNor.App.CAD.Entities.ScEntity> QueryEntitiesNearPolyline(IReadOnlyList<GalriNor.App.CAD.Entities.ScPoint> polyline)
    {
        // A polyline needs at least two points to have a segment.
        if (polyline.Count < 2)
            return new List<GalriNor.App.CAD.Entities.ScEntity>();

        SKRect bounds = GetPointsBounds(polyline);
        // The bounds are padded by the pick tolerance in world units, at least 0.01: 12 px at zoom
        // 100 gives 0.12, so entities just outside the line's box are still tested.
        float padding = MathF.Max(PickToleranceScreenPixels / MathF.Max(Viewport.ZoomScale, 1E-07f), 0.01f);
        bounds.Inflate(padding, padding);
        List<GalriNor.App.CAD.Entities.ScEntity> list = new List<GalriNor.App.CAD.Entities.ScEntity>();
        List<GalriNor.App.CAD.Entities.ScEntity> candidates = new List<GalriNor.App.CAD.Entities.ScEntity>();
        this.CollectVisibleEntitiesInRect(bounds, candidates);
        foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in candidates)
        {
            if (scEntity.SelectTouchingPolygon(polyline))
            {
                list.Add(scEntity);
            }
        }

        return list;
    }

    private static SKRect CreateRect(GalriNor.App.CAD.Entities.ScPoint corner1, GalriNor.App.CAD.Entities.ScPoint corner2)
    {
        return new SKRect(
            ToFiniteFloat(Math.Min(corner1.PreciseX, corner2.PreciseX)),
            ToFiniteFloat(Math.Min(corner1.PreciseY, corner2.PreciseY)),
            ToFiniteFloat(Math.Max(corner1.PreciseX, corner2.PreciseX)),
            ToFiniteFloat(Math.Max(corner1.PreciseY, corner2.PreciseY)));
    }

    private static SKRect GetPointsBounds(IReadOnlyList<GalriNor.App.CAD.Entities.ScPoint> points)
    {
        // Callers check the point count first, so points[0] exists; the box is built in double
        // precision and narrowed to float only at the end.
        double preciseMinX = points[0].PreciseX;
        double preciseMaxX = points[0].PreciseX;
        double preciseMinY = points[0].PreciseY;
        double preciseMaxY = points[0].PreciseY;
        for (int i = 1; i < points.Count; i++)
        {
            GalriNor.App.CAD.Entities.ScPoint scPoint = points[i];
            preciseMinX = Math.Min(preciseMinX, scPoint.PreciseX);
            preciseMaxX = Math.Max(preciseMaxX, scPoint.PreciseX);
            preciseMinY = Math.Min(preciseMinY, scPoint.PreciseY);
            preciseMaxY = Math.Max(preciseMaxY, scPoint.PreciseY);
        }

        return new SKRect(ToFiniteFloat(preciseMinX), ToFiniteFloat(preciseMinY), ToFiniteFloat(preciseMaxX), ToFiniteFloat(preciseMaxY));
    }

    // Saturate to the finite range instead of letting the cast produce an
    // infinite bound, which would break every consumer of these bounds.
    private static float ToFiniteFloat(double value)
    {
        // NaN and infinite inputs become 0, while finite values beyond the float range clamp, so
        // 1e39 becomes float.MaxValue.
        if (!double.IsFinite(value))
            return 0f;
        if (value > float.MaxValue)
            return float.MaxValue;
        if (value < float.MinValue)
            return float.MinValue;
        return (float)value;
    }

    /// <summary>
    /// Replaces the entities with clones of the input, so the caller's instances are not shared,
    /// and keeps the current block definitions and layers. isRestoring suppresses undo pushes and
    /// the dirty flag while the swap runs.
    /// </summary>
    public void ReplaceEntities(IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> newEntities)
    {
        isRestoring = true;
        DetachAllEntities();
        entities.Clear();
        entities.AddRange(newEntities.Select(new Func<GalriNor.App.CAD.Entities.ScEntity, GalriNor.App.CAD.Entities.ScEntity>(entity => entity.Clone())));
        AttachAllEntities();
        RebindBlockReferences();
        Selection.ResetSelection(entities);
        isRestoring = false;
    }

    public void ReplaceDocumentContent(IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> newEntities, IReadOnlyList<GalriNor.App.CAD.Entities.ScBlockDefinition> definitions)
    {
        isRestoring = true;
        // Definitions are replaced before the entities are attached, so RebindBlockReferences
        // resolves references against the new set.
        blockDefinitions.Clear();
        blockDefinitions.AddRange(definitions.Select(new Func<GalriNor.App.CAD.Entities.ScBlockDefinition, GalriNor.App.CAD.Entities.ScBlockDefinition>(definition => definition.Clone())));
        DetachAllEntities();
        entities.Clear();
        entities.AddRange(newEntities.Select(new Func<GalriNor.App.CAD.Entities.ScEntity, GalriNor.App.CAD.Entities.ScEntity>(entity => entity.Clone())));
        AttachAllEntities();
        RebindBlockReferences();
        Selection.ResetSelection(entities);
        isRestoring = false;
    }

    public void ReplaceDocumentContentWithLayers(IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> newEntities, IReadOnlyList<GalriNor.App.CAD.Entities.ScBlockDefinition> definitions, IReadOnlyList<GalriNor.App.CAD.Models.CadLayer> newLayers, string currentLayer)
    {
        isRestoring = true;
        blockDefinitions.Clear();
        blockDefinitions.AddRange(definitions.Select(new Func<GalriNor.App.CAD.Entities.ScBlockDefinition, GalriNor.App.CAD.Entities.ScBlockDefinition>(definition => definition.Clone())));
        DetachAllEntities();
        entities.Clear();
        entities.AddRange(newEntities.Select(new Func<GalriNor.App.CAD.Entities.ScEntity, GalriNor.App.CAD.Entities.ScEntity>(entity => entity.Clone())));
        AttachAllEntities();
        RebindBlockReferences();
        Selection.ResetSelection(entities);
        // Layers are swapped after the entities, and the current layer name is taken from the
        // layer manager so it matches a layer that exists.
        Layers.ReplaceLayers(newLayers, currentLayer);
        CurrentLayerName = Layers.CurrentLayer.Name;
        isRestoring = false;
        // The index is invalidated again after isRestoring is cleared, and
        // DraftingPropertiesChanged tells listeners the active layer may have changed.
        InvalidateSpatialIndex();
        DraftingPropertiesChanged?.Invoke();
    }

    public void ReplaceEntitiesAndLayers(IReadOnlyList<GalriNor.App.CAD.Entities.ScEntity> newEntities, IReadOnlyList<GalriNor.App.CAD.Models.CadLayer> newLayers, string currentLayer)
    {
        isRestoring = true;
        DetachAllEntities();
        entities.Clear();
        entities.AddRange(newEntities.Select(new Func<GalriNor.App.CAD.Entities.ScEntity, GalriNor.App.CAD.Entities.ScEntity>(entity => entity.Clone())));
        AttachAllEntities();
        RebindBlockReferences();
        Selection.ResetSelection(entities);
        Layers.ReplaceLayers(newLayers, currentLayer);
        CurrentLayerName = Layers.CurrentLayer.Name;
        isRestoring = false;
        InvalidateSpatialIndex();
        DraftingPropertiesChanged?.Invoke();
    }

    /// <summary>
    /// Returns the drawing to an empty default state, clears both history stacks and restores the
    /// default drafting properties, units, view, grid and snap settings. The final MarkSaved takes
    /// a new baseline snapshot, so the empty drawing reads as saved.
    /// </summary>
    public void ResetDocument()
    {
        isRestoring = true;
        DetachAllEntities();
        entities.Clear();
        blockDefinitions.Clear();
        undoStack.Clear();
        redoStack.Clear();
        Selection.ResetSelection(entities);
        Layers.ResetLayers();
        CurrentLayerName = StringTable.n();
        CurrentColorName = StringTable.bHx();
        CurrentLineTypeName = StringTable.bHv();
        CurrentLineWeight = -1.0f;
        DefaultLineWeight = 0f;
        LineWeightDisplayEnabled = false;
        ApplyDrawingUnits(new GalriNor.App.CAD.Models.CadDrawingUnitsSettings(), false);
        ApplyPointLabelSettings(new GalriNor.App.CAD.Models.PointLabelSettings(), false);
        // The view is reset to zoom 1 with an offset of 40 on each axis.
        Viewport.SetView(1f, 40f, 40f);
        CopyGridSettings(new GalriNor.App.CAD.Models.GridSettings());
        CopyOsnapSettings(new GalriNor.App.CAD.Models.OsnapSettings());
        Sketchpad.Disable();
        Sketchpad.LoadDocument(null);
        TemporaryOverlays.ResetExtents();
        isRestoring = false;
        InvalidateSpatialIndex();
        MarkSaved();
        DraftingPropertiesChanged?.Invoke();
    }

    /// <summary>
    /// Unlike the Replace methods, this stores the passed entities and definitions as they are,
    /// without cloning, and clears both history stacks because the loaded state is a new baseline.
    /// </summary>
    public void LoadDocumentState(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> newEntities, IEnumerable<GalriNor.App.CAD.Models.CadLayer> newLayers, string currentLayer, string currentColor, string currentLineType, float currentLineWeightValue, float defaultLineWeightValue, bool lineWeightDisplay, GalriNor.App.CAD.Models.CadDrawingUnitsSettings units, GalriNor.App.CAD.Models.GridSettings grid, GalriNor.App.CAD.Models.OsnapSettings osnap, float zoomScale, float offsetX, float offsetY, IEnumerable<GalriNor.App.CAD.Entities.ScBlockDefinition>? drawingBlockDefinitions = null)
    {
        isRestoring = true;
        DetachAllEntities();
        entities.Clear();
        blockDefinitions.Clear();
        if (drawingBlockDefinitions != null)
            blockDefinitions.AddRange(drawingBlockDefinitions);

        entities.AddRange(newEntities);
        AttachAllEntities();
        RebindBlockReferences();
        undoStack.Clear();
        redoStack.Clear();
        Selection.ResetSelection(entities);
        Layers.ReplaceLayers(newLayers, currentLayer);
        CurrentLayerName = Layers.CurrentLayer.Name;
        // A blank colour or line type falls back to the same StringTable defaults the constructor
        // uses.
        CurrentColorName = string.IsNullOrWhiteSpace(currentColor) ? StringTable.bHx() : currentColor;
        CurrentLineTypeName = string.IsNullOrWhiteSpace(currentLineType) ? StringTable.bHv() : currentLineType;
        CurrentLineWeight = GalriNor.App.CAD.Models.CadLineWeight.Normalize(currentLineWeightValue);
        DefaultLineWeight = GalriNor.App.CAD.Models.CadLineWeight.ToNonNegative(defaultLineWeightValue);
        LineWeightDisplayEnabled = lineWeightDisplay;
        ApplyDrawingUnits(units ?? new GalriNor.App.CAD.Models.CadDrawingUnitsSettings(), false);
        Viewport.SetView(zoomScale, offsetX, offsetY);
        // Grid and snap values are copied into the drawing's existing settings objects, which are
        // readonly fields, so references to GridSettings and OsnapSettings stay valid.
        CopyGridSettings(grid);
        CopyOsnapSettings(osnap);
        Sketchpad.Disable();
        TemporaryOverlays.ResetExtents();
        isRestoring = false;
        InvalidateSpatialIndex();
        // MarkSaved runs after isRestoring is cleared and records the loaded state as the saved
        // snapshot.
        MarkSaved();
        DraftingPropertiesChanged?.Invoke();
    }

    public void ApplyGridSettings(GalriNor.App.CAD.Models.GridSettings settings, bool markDirty = true)
    {
        CopyGridSettings(settings);
        if (markDirty)
            this.MarkDirty();
    }

    public void ApplyOsnapSettings(GalriNor.App.CAD.Models.OsnapSettings settings, bool markDirty = true)
    {
        CopyOsnapSettings(settings);
        if (markDirty)
            this.MarkDirty();
    }

    /// <summary>
    /// Ortho and polar toggles don't mark the drawing dirty, and they are not part of the saved
    /// snapshot.
    /// </summary>
    public void SetOrthoMode(bool enabled)
    {
        OrthoModeEnabled = enabled;
    }

    public void SetPolarTracking(bool enabled)
    {
        PolarTrackingEnabled = enabled;
    }

    public void SetPolarAngle(float angleDegrees)
    {
        // Zero or negative angles fall back to 45 degrees.
        PolarTrackingAngleDegrees = angleDegrees > 0 ? angleDegrees : 45f;
    }

    /// <summary>
    /// Always bumps both counters, even during a restore; only the IsDirty flag is held back then.
    /// </summary>
    public void MarkDirty()
    {
        renderContentVersion++;
        changeVersion++;
        if (!isRestoring)
            IsDirty = true;
    }

    /// <summary>
    /// Resetting the checked version to -1 makes the next snapshot check compare against the new
    /// baseline.
    /// </summary>
    public void MarkSaved()
    {
        IsDirty = false;
        savedSnapshot = this.CreateSnapshot();
        snapshotCheckedVersion = -1L;
    }

    public bool HasEntities()
        => entities.Count > 0;

    public bool HasSnapshotChanged()
        => CheckSnapshotChanged(false);

    /// <summary>
    /// A drawing that isn't dirty returns false without hashing. Otherwise the hash is recomputed
    /// when forced or when changeVersion has moved since the last check, and the result and its
    /// cost are cached.
    /// </summary>
    public bool CheckSnapshotChanged(bool force)
    {
        if (!IsDirty)
            return false;

        if (force || snapshotCheckedVersion != changeVersion)
        {
            long timestamp = Stopwatch.GetTimestamp();
            // Dirty is only a coarse flag; an undo back to the saved state leaves it set, and this
            // hash comparison is what shows the content matches again.
            lastSnapshotChanged = !string.Equals(this.CreateSnapshot(), savedSnapshot, StringComparison.Ordinal);
            snapshotCheckedVersion = changeVersion;
            lastSnapshotCheckTimestamp = Stopwatch.GetTimestamp();
            lastSnapshotCheckDuration = Stopwatch.GetElapsedTime(timestamp, lastSnapshotCheckTimestamp);
        }

        return lastSnapshotChanged;
    }

    /// <summary>
    /// Rechecks only when something changed and the throttle allows it. Otherwise it returns the
    /// last cached result, or true when no comparison has been made since the last save.
    /// </summary>
    public bool DetectChangesSinceSave()
    {
        if (!IsDirty)
            return false;

        if (snapshotCheckedVersion != changeVersion && this.ShouldRecheckSnapshot())
        {
            return this.CheckSnapshotChanged(false);
        }

        return snapshotCheckedVersion < 0 || lastSnapshotChanged;
    }

    private bool ShouldRecheckSnapshot()
    {
        if (deferredUpdateDepth > 0)
            return false;

        // Example: if the last hash took 2 ms, the next one waits at least 100 ms, so a slow
        // snapshot can't run on every call.
        return Stopwatch.GetElapsedTime(lastSnapshotCheckTimestamp) >= lastSnapshotCheckDuration * SnapshotRecheckFactor;
    }

    /// <summary>
    /// Empty means no entities and no difference from the saved snapshot; a drawing with only
    /// setting changes still counts as non-empty.
    /// </summary>
    public bool IsEmpty()
        => !HasEntities() && !HasSnapshotChanged();

    private string CreateSnapshot()
    {
        // Builds the same document the file service would save, then blanks the parts that should
        // not count as content changes before hashing.
        CadDrawingDocument cadDrawingDocument = new CadDrawingFileService().CreateDocument(this, string.Empty, null);
        cadDrawingDocument.DrawingName = string.Empty;
        cadDrawingDocument.CurrentLayer = string.Empty;
        cadDrawingDocument.CurrentColor = string.Empty;
        cadDrawingDocument.CurrentLineType = string.Empty;
        cadDrawingDocument.CurrentLineWeight = -1f;
        cadDrawingDocument.CurrentTextStyle = string.Empty;
        // The viewport, grid and snap settings, xdata, registered applications, sidecar data and
        // project metadata are replaced with fresh defaults, so differences in them never show up
        // as unsaved changes.
        cadDrawingDocument.Viewport = new CadViewportDocument();
        cadDrawingDocument.GridSettings = new GridSettings();
        cadDrawingDocument.SnapSettings = new OsnapSettings();
        cadDrawingDocument.XData = new CadXData();
        cadDrawingDocument.RegisteredApplications = new List<string>();
        cadDrawingDocument.NodEquivalentData = new CadNodSidecarData();
        cadDrawingDocument.ProjectMetadata = new Dictionary<string, object?>();
        // Clearing IsCurrent on every layer means switching the current layer alone doesn't change
        // the hash.
        foreach (CadLayer layer in cadDrawingDocument.Layers)
        {
            layer.IsCurrent = false;
        }

        // The document is serialized with camel-case names and hashed; CheckSnapshotChanged
        // compares this string ordinally with savedSnapshot.
        return JsonHasher.ComputeHash(cadDrawingDocument, SnapshotJsonOptions);
    }

    private void CopyGridSettings(GalriNor.App.CAD.Models.GridSettings settings)
    {
        GridSettings.GridEnabled = settings.GridEnabled;
        GridSettings.GridXSpacing = settings.GridXSpacing;
        GridSettings.GridYSpacing = settings.GridYSpacing;
        GridSettings.SnapToGridEnabled = settings.SnapToGridEnabled;
        GridSettings.SnapXSpacing = settings.SnapXSpacing;
        GridSettings.SnapYSpacing = settings.SnapYSpacing;
        GridSettings.EqualSnapSpacing = settings.EqualSnapSpacing;
        GridSettings.ShowMinorGrid = settings.ShowMinorGrid;
        GridSettings.MajorGridEvery = settings.MajorGridEvery;
    }

    private void CopyOsnapSettings(GalriNor.App.CAD.Models.OsnapSettings settings)
    {
        OsnapSettings.Enabled = settings.Enabled;
        OsnapSettings.Endpoint = settings.Endpoint;
        OsnapSettings.Midpoint = settings.Midpoint;
        OsnapSettings.Center = settings.Center;
        OsnapSettings.Intersection = settings.Intersection;
        OsnapSettings.Perpendicular = settings.Perpendicular;
        OsnapSettings.Node = settings.Node;
        OsnapSettings.Insertion = settings.Insertion;
        OsnapSettings.Nearest = settings.Nearest;
        // A snap tolerance of zero or below falls back to 12 pixels, matching the default pick
        // tolerance.
        OsnapSettings.SnapToleranceScreenPixels = settings.SnapToleranceScreenPixels <= 0f ? 12f : settings.SnapToleranceScreenPixels;
    }

    public void SetBlockDefinitions(IEnumerable<GalriNor.App.CAD.Entities.ScBlockDefinition> definitions)
    {
        // The input is read into a list before Clear, so passing BlockDefinitions itself still
        // works. When names repeat, the first definition wins, and the drawing is not marked
        // dirty.
        List<GalriNor.App.CAD.Entities.ScBlockDefinition> list = definitions.ToList();
        blockDefinitions.Clear();
        foreach (GalriNor.App.CAD.Entities.ScBlockDefinition scBlockDefinition in list)
        {
            if (this.FindBlockDefinition(scBlockDefinition.Name) == null)
                blockDefinitions.Add(scBlockDefinition);
        }

        RebindBlockReferences();
    }

    public bool ReplaceBlockDefinitionWithUndo(GalriNor.App.CAD.Entities.ScBlockDefinition definition, string actionName)
    {
        // Checked first so that no undo entry is recorded when there is nothing to replace.
        if (!this.ContainsBlockDefinition(definition))
            return false;

        this.PushUndo(new EntitiesUndoAction(actionName, entities, blockDefinitions));
        return ReplaceBlockDefinition(definition);
    }

    public bool ReplaceBlockDefinition(GalriNor.App.CAD.Entities.ScBlockDefinition definition)
    {
        // Matches the first definition with the same Id or, failing that, the same name in any
        // letter case, then rebinds every reference to pick up the new definition.
        int index = blockDefinitions.FindIndex(existing => existing.Id == definition.Id || existing.Name.Equals(definition.Name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return false;

        blockDefinitions[index] = definition;
        RebindBlockReferences();
        this.MarkDirty();
        return true;
    }

    private bool ContainsBlockDefinition(GalriNor.App.CAD.Entities.ScBlockDefinition definition)
    {
        return blockDefinitions.Any(existing => existing.Id == definition.Id || existing.Name.Equals(definition.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebinds top-level entities and the contents of every definition, each pass with its own
    /// visited set.
    /// </summary>
    private void RebindBlockReferences()
    {
        this.RebindBlockReferences(entities, null, new HashSet<Guid>());
        foreach (GalriNor.App.CAD.Entities.ScBlockDefinition scBlockDefinition in blockDefinitions)
        {
            this.RebindBlockReferences(scBlockDefinition.Entities, null, new HashSet<Guid>());
        }
    }

    private void RebindBlockReferences(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> source, GalriNor.App.CAD.Entities.ScBlockDefinition? definition)
    {
        this.RebindBlockReferences(source, definition, new HashSet<Guid>());
    }

    private void RebindBlockReferences(IEnumerable<GalriNor.App.CAD.Entities.ScEntity> source, GalriNor.App.CAD.Entities.ScBlockDefinition? definition, HashSet<Guid> visited)
    {
        foreach (GalriNor.App.CAD.Entities.ScBlockReference scBlockReference in source.OfType<GalriNor.App.CAD.Entities.ScBlockReference>())
        {
            // A reference whose name matches the given definition uses it directly; any other
            // reference is looked up by name, and one that finds no definition keeps its current
            // definition.
            GalriNor.App.CAD.Entities.ScBlockDefinition? resolved = definition != null && scBlockReference.BlockName.Equals(definition.Name, StringComparison.OrdinalIgnoreCase)
                ? definition
                : this.FindBlockDefinition(scBlockReference.BlockName);
            if (resolved != null)
                scBlockReference.ReplaceDefinition(resolved);

            GalriNor.App.CAD.Entities.ScBlockDefinition effective = resolved ?? scBlockReference.Definition;
            // Each definition's contents are visited once per pass by Id, which stops endless
            // recursion when definitions nest each other or are shared by many references.
            if (!visited.Add(effective.Id))
                continue;

            // Nested references are resolved by lookup only, because null is passed as the
            // preferred definition.
            this.RebindBlockReferences(effective.Entities, null, visited);
        }
    }

    private void AttachAllEntities()
    {
        for (int i = 0; i < entities.Count; i++)
        {
            AttachEntity(entities[i]);
        }
    }

    private void DetachAllEntities()
    {
        for (int i = 0; i < entities.Count; i++)
        {
            DetachEntity(entities[i]);
        }
    }

    private void AttachEntity(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        // Unsubscribing first keeps a single subscription even when the same entity is attached
        // twice.
        entity.GeometryChanged -= new Action<GalriNor.App.CAD.Entities.ScEntity>(this.OnEntityGeometryChanged);
        entity.GeometryChanged += new Action<GalriNor.App.CAD.Entities.ScEntity>(this.OnEntityGeometryChanged);
        InvalidateSpatialIndex();
    }

    private void DetachEntity(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        entity.GeometryChanged -= new Action<GalriNor.App.CAD.Entities.ScEntity>(this.OnEntityGeometryChanged);
        InvalidateSpatialIndex();
    }

    /// <summary>
    /// The drawing is marked dirty and the index invalidated at once; only the public event is
    /// delayed while a deferred scope is open, and it is not raised during a restore.
    /// </summary>
    private void OnEntityGeometryChanged(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        InvalidateSpatialIndex();
        this.MarkDirty();
        if (deferredUpdateDepth > 0)
        {
            if (!deferredChangedIds.Contains(entity.Id))
                deferredChangedIds.Add(entity.Id);
            return;
        }

        if (!isRestoring)
        {
            try
            {
                EntityGeometryChanged?.Invoke(entity);
            }
            catch (Exception ex)
            {
                // Listener failures are logged with a description of the entity and then rethrown
                // to the caller.
                CadDiagnostics.WriteErrorLog(StringTable.dEb(), ex, this, (GripEditor?)null, null, DescribeEntity(entity));
                throw;
            }
        }
    }

    private void EndDeferredUpdate(bool commit)
    {
        // A completion with no open scope only clears the collected ids.
        if (deferredUpdateDepth <= 0)
        {
            deferredChangedIds.Clear();
            return;
        }

        deferredUpdateDepth--;
        if (deferredUpdateDepth > 0)
        {
            // An inner scope that cancels discards every id collected so far, including those from
            // outer scopes; an inner commit keeps them for the outermost scope.
            if (!commit)
                deferredChangedIds.Clear();
            return;
        }

        // Only the outermost committed scope outside a restore raises events; a cancel or restore
        // at that level drops the batch.
        if (!commit || isRestoring || deferredChangedIds.Count == 0)
        {
            deferredChangedIds.Clear();
            return;
        }

        // The ids are copied and the shared list cleared before handlers run, so handlers that
        // record new changes don't alter the list being iterated.
        List<Guid> changedIds = deferredChangedIds.ToList();
        deferredChangedIds.Clear();
        List<GalriNor.App.CAD.Entities.ScEntity> matches;
        foreach (Guid id in changedIds)
        {
            // Entities are looked up again by Id, so one removed since its change gets no event,
            // and every entity sharing that Id gets one.
            matches = entities.Where(candidate => candidate.Id == id).ToList();
            foreach (GalriNor.App.CAD.Entities.ScEntity scEntity in matches)
            {
                try
                {
                    EntityGeometryChanged?.Invoke(scEntity);
                }
                catch (Exception ex)
                {
                    CadDiagnostics.WriteErrorLog(StringTable.dEC(), ex, this, (GripEditor?)null, null, DescribeEntity(scEntity));
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Builds a diagnostic text from the entity's type name, Id, handle and layer, joined by
    /// StringTable separators.
    /// </summary>
    private static string DescribeEntity(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        return StringTable.dEc() + entity.GetType().Name + StringTable.dED() + entity.Id.ToString() + StringTable.dEd() + entity.Handle + StringTable.dEE() + entity.LayerName;
    }

    /// <summary>
    /// Rebuilds from the full entity list only when something has invalidated the index since the
    /// last build, and counts each rebuild in the render diagnostics.
    /// </summary>
    private void EnsureSpatialIndex()
    {
        if (!spatialIndexDirty)
            return;

        spatialIndex.Rebuild(entities);
        spatialIndexDirty = false;
        CadRenderDiagnostics.SpatialRebuildCount++;
    }

    private void InvalidateSpatialIndex()
    {
        // Invalidating the index also bumps the render version, since anything that moves entities
        // changes what is drawn.
        spatialIndexDirty = true;
        renderContentVersion++;
    }

    private static bool IsFinitePoint(GalriNor.App.CAD.Entities.ScPoint point)
    {
        // Checks the float ordinates, not the double-precision ones.
        return float.IsFinite(point.X) && float.IsFinite(point.Y);
    }

    private static bool IsFiniteRect(SkiaSharp.SKRect rect)
    {
        return float.IsFinite(rect.Left) && float.IsFinite(rect.Top) && float.IsFinite(rect.Right) && float.IsFinite(rect.Bottom);
    }

    /// <summary>
    /// Used by ExplodeBlockReferences: the reference must still be in the drawing and its
    /// definition must allow exploding.
    /// </summary>
    private bool CanExplode(GalriNor.App.CAD.Entities.ScBlockReference reference)
    {
        return entities.Contains(reference) && reference.Definition.AllowExplode;
    }

    /// <summary>
    /// Returned by BeginDeferredUpdate. Disposing commits, Cancel discards the collected events,
    /// and the owner is cleared at the first completion, so later Commit, Cancel or Dispose calls
    /// do nothing. Calling Cancel and then leaving a using block ends the scope only once.
    /// </summary>
    public sealed class DeferredUpdateScope : IDisposable
    {
        private CadDrawing? owner;

        internal DeferredUpdateScope(CadDrawing drawing)
        {
            owner = drawing;
        }

        public void Commit()
        {
            this.Complete(true);
        }

        public void Cancel()
        {
            this.Complete(false);
        }

        public void Dispose()
        {
            this.Commit();
        }

        private void Complete(bool commit)
        {
            CadDrawing? drawing = owner;
            if (drawing == null)
                return;

            // The owner is cleared before EndDeferredUpdate runs, so a handler that reaches this
            // scope again can't end it twice.
            owner = null;
            drawing.EndDeferredUpdate(commit);
        }
    }
}
