/*
 * Gathers the document list and the callbacks ShutdownCoordinator needs, so prompting, saving,
 * cleanup and status reporting reach it only through these delegates; required members must be set
 * at construction.
 */
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;

namespace Platform;

public sealed class ShutdownContext
{
    public required IReadOnlyList<CadOpenDocument> OpenDocuments { get; init; }

    public required Func<int, Task<SaveChangesChoice>> ConfirmUnsavedChangesAsync { get; init; }

    public required Func<CadOpenDocument, Task<bool>> SaveDocumentAsync { get; init; }

    public required Func<bool> IsExitBlocked { get; init; }

    public required Func<Task> CleanupBeforeExitAsync { get; init; }

    public Action? RequestCloseMainWindow { get; init; }

    public Action<string>? ReportStatus { get; init; }
}
