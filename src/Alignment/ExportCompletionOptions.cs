using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalriNor.App.Services.UI;

namespace Alignment;

/// <summary>
/// Content and actions for the export completion dialog.
/// </summary>
public sealed record ExportCompletionOptions(
    string Title,
    string Message,
    string OutputFolderPath,
    IReadOnlyList<string>? OutputFilePaths = null,
    Func<IReadOnlyList<string>, Task<ExportCompletionOpenFilesResult>>? OpenFilesAsync = null,
    bool ShowOpenFilesButton = true);
