using System;
using System.IO;
using Localization;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Project;

namespace App.Validation;

/// <summary>
/// Paths of the files that the export commands write beside the drawing.
/// </summary>
public static class ProjectFileResolver
{
    /// <summary>
    /// The DLSD XML output of a complex: named after the complex, in the drawing's folder, or in
    /// the default project folder when the drawing has not been saved.
    /// </summary>
    public static string ResolveDefaultCoordinateOutputPath(string? activeDocumentPath, string complexName, string defaultProjectDirectory)
    {
        string? directory = string.IsNullOrWhiteSpace(activeDocumentPath) ? null : Path.GetDirectoryName(activeDocumentPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = defaultProjectDirectory;
        }

        return Path.Combine(directory, complexName + StringTable.bts());
    }

    /// <summary>
    /// The folder projects and reports of the open drawing go to: the drawing's own folder (or
    /// that of the file it was brought in from), the storage root on Android public storage, and
    /// Documents when there is neither.
    /// </summary>
    public static string ResolveProjectDirectory(CadOpenDocument document, IProjectStorageService storage)
    {
        string sourcePath = string.IsNullOrWhiteSpace(document.FilePath)
            ? document.BridgeSourceFilePath ?? string.Empty
            : document.FilePath;
        string? directory = storage.IsAndroidPublicStorage
            ? storage.GetStorageRoot()
            : string.IsNullOrWhiteSpace(sourcePath) ? null : Path.GetDirectoryName(sourcePath);
        return string.IsNullOrWhiteSpace(directory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : directory;
    }
}
