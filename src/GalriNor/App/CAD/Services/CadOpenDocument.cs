/*
 * Represents one open drawing and builds its engine, command history, input controller, grip
 * editor and parcel label synchronizer over one shared CadDrawing. Dirty tracking combines the
 * engine's own save check with a hash of document-level state: registered application names, app
 * metadata and sidecar data, serialized as camelCase JSON. The hash is computed lazily and cached
 * until cleared. MarkStateSaved sets the baseline both checks compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Validation;
using CadImport;
using Geometry;
using Localization;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Services;

public sealed class CadOpenDocument {
    private static readonly JsonSerializerOptions StateSerializerOptions = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The grip editor and label synchronizer read this through lambdas and so see replacements.
    /// The input controller holds the instance and is updated through SetSidecarData.
    /// </summary>
    private CadNodSidecarData nodSidecarData = new();
    private string savedStateHash = string.Empty;
    /// <summary>
    /// Null means stale. In-place edits to RegisteredApplications or AppMetadata do not clear it,
    /// so ClearCachedStateHash must be called after them.
    /// </summary>
    private string cachedStateHash;

    public CadOpenDocument(string drawingName, int? untitledNumber, ClipboardService clipboard) {
        DrawingName = drawingName;
        UntitledNumber = untitledNumber;
        Engine = new CadDrawing();
        CommandLine = new CommandHistory();
        CommandManager = new CadInputController(Engine, CommandLine, clipboard, nodSidecarData);
        GripService = new GripEditor(Engine, () => nodSidecarData);
        DynamicParcelUpdates = new ParcelLabelSynchronizer(Engine, () => nodSidecarData);
        Engine.MarkSaved();
        // Taking the baseline here makes a new document start clean.
        MarkStateSaved();
    }

    public string DrawingName { get; set; }

    public string FilePath { get; set; }

    public string BridgeSourceFilePath { get; set; }

    public CadNodSidecarData NodSidecarData {
        get => nodSidecarData;
        set {
            // Null becomes an empty instance, so the field is never null.
            nodSidecarData = value ?? new CadNodSidecarData();
            cachedStateHash = null;
            CommandManager?.SetSidecarData(nodSidecarData);
        }
    }

    public List<string> RegisteredApplications { get; set; } = new() { StringTable.bLc() };

    public Dictionary<string, object> AppMetadata { get; set; } = new();

    public int? UntitledNumber { get; }

    public CadDrawing Engine { get; }

    public CommandHistory CommandLine { get; }

    public CadInputController CommandManager { get; }

    public GripEditor GripService { get; }

    public ParcelLabelSynchronizer DynamicParcelUpdates { get; }

    public float PreviousZoomScale { get; set; } = 1f;

    public float PreviousPanX { get; set; } = 40f;

    public float PreviousPanY { get; set; } = 40f;

    public bool HasPreviousView { get; set; }

    public bool ShouldPlaceOriginLowerLeftOnNextPaint { get; set; } = true;

    public bool IsDirty => HasUnsavedChanges();

    public string DisplayName {
        get {
            // Precedence: the saved file name with its extension, then the bridge source file
            // name, then DrawingName.
            if (!string.IsNullOrWhiteSpace(FilePath))
                return Path.GetFileName(FilePath);
            if (!string.IsNullOrWhiteSpace(BridgeSourceFilePath))
                return Path.GetFileName(BridgeSourceFilePath);
            return DrawingName;
        }
    }

    /// <summary>
    /// Appends a localized marker when unsaved changes are detected.
    /// </summary>
    public string TabTitle => ShouldShowDirtyMarker() ? DisplayName + StringTable.bW() : DisplayName;

    public bool HasEntities() => Engine.HasEntities();

    public bool HasUnsavedChanges() => IsDirtyAfterOptionalSave(false);

    public bool IsDirtyAfterOptionalSave(bool refresh) {
        if (refresh)
            ClearCachedStateHash();
        // When refresh is true, the cached hash is dropped and refresh is passed to the engine. If
        // the engine reports a change, the state hash is not computed at all.
        return Engine.CheckSnapshotChanged(refresh) || HasStateChanged();
    }

    /// <summary>
    /// Uses a different engine check than HasUnsavedChanges, combined with the possibly cached
    /// state hash.
    /// </summary>
    public bool ShouldShowDirtyMarker() => Engine.DetectChangesSinceSave() || HasStateChanged();

    public void ClearCachedStateHash() {
        cachedStateHash = null;
    }

    public bool IsEmptyAndUnchanged() => Engine.IsEmpty() && !HasStateChanged();

    public void MarkStateSaved() {
        Engine.MarkSaved();
        // The hash taken here is the baseline; it is compared ordinally in HasStateChanged.
        savedStateHash = ComputeStateHash();
        cachedStateHash = null;
    }

    private bool HasStateChanged() {
        cachedStateHash ??= ComputeStateHash();
        return !string.Equals(cachedStateHash, savedStateHash, StringComparison.Ordinal);
    }

    private string ComputeStateHash() {
        // Names are normalized so that order, surrounding spaces and case-only duplicates do not
        // change the hash; metadata and sidecar data are hashed as they are.
        var state = new PersistedDocumentState {
            RegisteredApplications = NormalizeApplicationNames(RegisteredApplications),
            AppMetadata = AppMetadata,
            NodSidecarData = NodSidecarData
        };
        return JsonHasher.ComputeHash(state, StateSerializerOptions);
    }

    /// <summary>
    /// Example: [" B", "a", "A", ""] drops the blank entry, trims " B" to "B", keeps the first of
    /// "a" and "A", and sorts to ["a", "B"].
    /// </summary>
    private static List<string> NormalizeApplicationNames(IEnumerable<string> names) =>
        names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// This is the shape that gets serialized and hashed, so adding a property changes every
    /// computed hash and makes existing baselines differ.
    /// </summary>
    private sealed class PersistedDocumentState {
        public List<string> RegisteredApplications { get; init; } = new();

        public Dictionary<string, object> AppMetadata { get; init; } = new();

        public CadNodSidecarData NodSidecarData { get; init; } = new();
    }
}
