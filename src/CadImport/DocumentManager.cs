/*
 * Keeps the list of open CAD documents and tracks which one is active. Every creation path adds
 * the document, activates it and then raises OpenDocumentsChanged, so ActiveDocumentChanged always
 * fires first. At least one document is kept open: closing the last one creates a fresh untitled
 * document. All documents from every manager share one static clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Terrain;

namespace CadImport;

public sealed class DocumentManager {
    /// <summary>
    /// Static, so documents from every manager instance are handed the same clipboard.
    /// </summary>
    private static readonly ClipboardService SharedClipboard = new();

    private readonly List<CadOpenDocument> openDocuments = new();
    /// <summary>
    /// Only untitled documents take a number, and it is never reset, so numbers are not reused
    /// after a close.
    /// </summary>
    private int nextUntitledNumber = 1;

    public DocumentManager() {
        // After construction there is always an active document.
        ActiveDocument = CreateUntitledDocument();
    }

    public event Action ActiveDocumentChanged;
    public event Action OpenDocumentsChanged;

    public IReadOnlyList<CadOpenDocument> OpenDocuments => openDocuments;

    public CadOpenDocument ActiveDocument { get; private set; }

    public ClipboardService Clipboard => SharedClipboard;

    public CadOpenDocument CreateUntitledDocument() {
        // The name is a localized prefix followed by the number, and UntitledNumber is set only
        // here. For example, the first two calls give numbers 1 and 2.
        var document = new CadOpenDocument($"{StringTable.dav()}{nextUntitledNumber}", nextUntitledNumber, SharedClipboard);
        nextUntitledNumber++;
        openDocuments.Add(document);
        ActivateDocument(document);
        OpenDocumentsChanged?.Invoke();
        return document;
    }

    public CadOpenDocument OpenFromFile(string filePath, string displayName) {
        // A blank display name falls back to the file name without its extension. Nothing here
        // checks whether the file is already open; FindOpenDocument is the lookup for that.
        var document = new CadOpenDocument(
            string.IsNullOrWhiteSpace(displayName) ? Path.GetFileNameWithoutExtension(filePath) : displayName,
            null,
            SharedClipboard) { FilePath = filePath };
        openDocuments.Add(document);
        ActivateDocument(document);
        OpenDocumentsChanged?.Invoke();
        return document;
    }

    public CadOpenDocument OpenBridgeDocument(string sourceFilePath, string displayName) {
        var document = new CadOpenDocument(
            string.IsNullOrWhiteSpace(displayName) ? Path.GetFileNameWithoutExtension(sourceFilePath) : displayName,
            null,
            SharedClipboard) { BridgeSourceFilePath = sourceFilePath };
        openDocuments.Add(document);
        ActivateDocument(document);
        OpenDocumentsChanged?.Invoke();
        return document;
    }

    public CadOpenDocument FindOpenDocument(string filePath) {
        // filePath must be non-empty for GetFullPath. Documents without a FilePath, such as
        // untitled and bridge documents, never match, and paths compare case-insensitively.
        var targetFullPath = Path.GetFullPath(filePath);
        return openDocuments.FirstOrDefault(document =>
            !string.IsNullOrWhiteSpace(document.FilePath)
            && Path.GetFullPath(document.FilePath).Equals(targetFullPath, StringComparison.OrdinalIgnoreCase));
    }

    public void ActivateDocument(CadOpenDocument document) {
        // Documents not in the list are ignored, so a closed document cannot become active.
        if (!openDocuments.Contains(document))
            return;

        // Both the outgoing and incoming cached hashes are dropped, so their dirty state is
        // recomputed on the next check.
        ActiveDocument?.ClearCachedStateHash();
        document.ClearCachedStateHash();
        ActiveDocument = document;
        ActiveDocumentChanged?.Invoke();
    }

    public void CloseDocument(CadOpenDocument document) {
        if (!openDocuments.Remove(document))
            return;

        ReleaseDocumentCaches(document);
        // Returning here skips the final event, because CreateUntitledDocument already raises it.
        if (openDocuments.Count == 0) {
            CreateUntitledDocument();
            return;
        }

        if (ReferenceEquals(ActiveDocument, document))
            ActivateDocument(openDocuments[openDocuments.Count - 1]);
        OpenDocumentsChanged?.Invoke();
    }

    public void RefreshActiveDocument() {
        ActiveDocument?.ClearCachedStateHash();
        // Drops the cached hash so listeners re-reading dirty state see current values.
        OpenDocumentsChanged?.Invoke();
    }

    private static void ReleaseDocumentCaches(CadOpenDocument document) {
        // The spatial index for each TIN surface is keyed by surface id, so it must be invalidated
        // when the drawing goes away.
        foreach (ScEntity entity in document.Engine.Entities) {
            if (entity is ScTinSurface surface)
                TinSurfaceSpatialIndexCache.Invalidate(surface.Id);
        }
    }
}
