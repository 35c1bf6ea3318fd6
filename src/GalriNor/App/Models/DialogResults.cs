/*
 * Immutable records carry the options and outcomes that dialogs return for corner monuments,
 * corner treatment, point creation and project creation. CreateProjectResult builds the project
 * folder and file paths from the three parts it stores.
 */
using System;

namespace GalriNor.App.Models;

public sealed record CreateCornerMonDialogResult(CreateCornerMonDialogAction Action, CreateCornerMonOptions Options);

public sealed record CornerTreatmentDialogResult(CornerTreatmentOptions Options);

/// <summary>
/// Only Mode, Elevation and TinName are required; the rest have defaults, so points start numbering
/// at 1 unless a caller says otherwise.
/// </summary>
public sealed record CreatePointsOptions(
    CreatePointsMode Mode,
    double Elevation,
    string TinName,
    int StartPointNumber = 1,
    string Description = "Spot Ht",
    bool UseTinElevationForPolyline = false);

public sealed record CreatePointsDialogResult(CreatePointsOptions Options);

public sealed record CreateProjectFolderSelection(string FolderPath, string? Bookmark = null);

public sealed class CreateProjectResult
{
    public CreateProjectResult(string parentDirectory, string projectFolderName, string fileName)
    {
        ParentDirectory = parentDirectory;
        ProjectFolderName = projectFolderName;
        FileName = fileName;
    }

    public string ParentDirectory { get; }

    public string ProjectFolderName { get; }

    public string FileName { get; }

    /// <summary>
    /// Recomputed on each read: parent C:\Jobs, folder Lot5 and file a.gal give C:\Jobs\Lot5\a.gal.
    /// If the folder name is rooted, Path.Combine drops the parent entirely.
    /// </summary>
    public string ProjectDirectory => System.IO.Path.Combine(ParentDirectory, ProjectFolderName);

    public string ProjectFilePath => System.IO.Path.Combine(ProjectDirectory, FileName);
}

public sealed record CreateCornerMonOptions(
    string BoundaryMonumentLabel,
    string NewMonumentLabel,
    bool SkipBoundaryMonumentLabel,
    bool SkipNewMonumentLabel,
    bool AddBoundaryDoubleCircle,
    bool SkipWipeout,
    bool ReduceMotherLotMonumentDiameter50);
