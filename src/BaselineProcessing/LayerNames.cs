using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalriNor.App.Models.Gnss;
using Localization;

namespace BaselineProcessing;

/// <summary>
/// Folders of a GNSS project's output: the root and its CAD, RTKLIB and graphics subfolders.
/// </summary>
public sealed record GnssProjectLayout(string RootFolder, string CadFolder, string RtklibFolder, string GraphicsFolder);

/// <summary>
/// Where a GNSS project writes its output, and the project settings that output rests on: the
/// CAD layer names and the RTKLIB tool paths. A project gets a folder of its own once it has been
/// saved to a project file; before that, output goes to the default output folder.
/// </summary>
public static class LayerNames
{
    private const string CadFolderName = "CAD";
    private const string ProjectOutputSuffix = "_GNSS";

    /// <summary>
    /// True once the project has been saved to a project file, which gives it a folder.
    /// </summary>
    public static bool HasProjectFolder(GnssProject project)
        => !string.IsNullOrWhiteSpace(project.ProjectFilePath);

    /// <summary>
    /// The project's folders, without creating them. The root is the project's output folder when
    /// one is set, else a folder named after the project beside its project file, else one under
    /// the default output folder.
    /// </summary>
    public static GnssProjectLayout GetLayout(GnssProject project)
    {
        string root;
        if (!string.IsNullOrWhiteSpace(project.OutputFolder))
        {
            root = Path.GetFullPath(project.OutputFolder.Trim());
        }
        else if (HasProjectFolder(project))
        {
            string projectFile = Path.GetFullPath(project.ProjectFilePath);
            string folder = Path.GetDirectoryName(projectFile) ?? string.Empty;
            root = Path.Combine(folder, SafeName(Path.GetFileNameWithoutExtension(projectFile)) + ProjectOutputSuffix);
        }
        else
        {
            root = ResolveOutputFolder(SafeName(project.ProjectName));
        }

        return new GnssProjectLayout(
            root,
            Path.Combine(root, CadFolderName),
            Path.Combine(root, StringTable.RtklibFolderName()),
            Path.Combine(root, StringTable.GraphicsFolderName()));
    }

    /// <summary>
    /// The project's folders, created when missing; the root is kept as the project's output folder.
    /// </summary>
    public static GnssProjectLayout Ensure(GnssProject project)
    {
        GnssProjectLayout layout = GetLayout(project);
        Directory.CreateDirectory(layout.RootFolder);
        Directory.CreateDirectory(layout.CadFolder);
        Directory.CreateDirectory(layout.RtklibFolder);
        Directory.CreateDirectory(layout.GraphicsFolder);
        project.OutputFolder = layout.RootFolder;
        return layout;
    }

    /// <summary>
    /// A folder under the default output folder in Documents, one level per part; blank parts are
    /// left out, so no parts gives the default output folder itself.
    /// </summary>
    public static string ResolveOutputFolder(params string[] parts)
    {
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
        {
            documents = AppContext.BaseDirectory;
        }

        IEnumerable<string> segments = new[] { documents, StringTable.DefaultOutputFolderName() }
            .Concat(parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(SafeName));
        return Path.Combine(segments.ToArray());
    }

    /// <summary>
    /// The output folder for a file converted on behalf of a project: beside the project file when
    /// there is one, else the default output folder.
    /// </summary>
    public static string ResolveOutputFolder(string? projectFilePath)
    {
        if (!string.IsNullOrWhiteSpace(projectFilePath))
        {
            string? folder = Path.GetDirectoryName(Path.GetFullPath(projectFilePath));
            if (!string.IsNullOrWhiteSpace(folder))
            {
                return folder;
            }
        }

        return ResolveOutputFolder(Array.Empty<string>());
    }

    /// <summary>
    /// True when the RTKLIB post-processor the project points at is there.
    /// </summary>
    public static bool HasPostProcessorExecutable(GnssProject project)
    {
        string path = project.ProcessingSettings.Rnx2RtkpExecutablePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return File.Exists(Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path));
    }

    /// <summary>
    /// True when a CAD output layer name is blank, as in projects saved before the names were kept.
    /// </summary>
    public static bool NeedsLayerNameUpgrade(GnssProject project)
    {
        GnssCadOutputSettings cad = project.CadOutputSettings;
        return cad is null
            || string.IsNullOrWhiteSpace(cad.ControlLayerName)
            || string.IsNullOrWhiteSpace(cad.BaselineLayerName)
            || string.IsNullOrWhiteSpace(cad.TextStyleName);
    }

    /// <summary>
    /// Gives the blank CAD output layer and style names their defaults.
    /// </summary>
    public static void UpgradeLayerNames(GnssProject project)
    {
        var defaults = new GnssCadOutputSettings();
        project.CadOutputSettings ??= defaults;
        GnssCadOutputSettings cad = project.CadOutputSettings;
        if (string.IsNullOrWhiteSpace(cad.ControlLayerName))
        {
            cad.ControlLayerName = defaults.ControlLayerName;
        }

        if (string.IsNullOrWhiteSpace(cad.BaselineLayerName))
        {
            cad.BaselineLayerName = defaults.BaselineLayerName;
        }

        if (string.IsNullOrWhiteSpace(cad.TextStyleName))
        {
            cad.TextStyleName = defaults.TextStyleName;
        }
    }

    /// <summary>
    /// Fills what a project needs before it is used or saved; true when anything was changed.
    /// </summary>
    public static bool Repair(GnssProject project)
    {
        bool changed = false;
        if (NeedsLayerNameUpgrade(project))
        {
            UpgradeLayerNames(project);
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(project.OutputFolder) && !Path.IsPathRooted(project.OutputFolder.Trim()))
        {
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Makes the output folder a full, trimmed path.
    /// </summary>
    public static void Normalize(GnssProject project)
    {
        if (!string.IsNullOrWhiteSpace(project.OutputFolder))
        {
            project.OutputFolder = Path.GetFullPath(project.OutputFolder.Trim());
        }
    }

    /// <summary>
    /// Settings a project takes when it is first tied to a project file: the CAD layer names and,
    /// when none is set, the output folder beside the project file.
    /// </summary>
    public static void ApplyDefaults(GnssProject project)
    {
        UpgradeLayerNames(project);
        if (string.IsNullOrWhiteSpace(project.OutputFolder))
        {
            project.OutputFolder = GetLayout(project).RootFolder;
        }
    }

    private static string SafeName(string? name)
    {
        string text = string.IsNullOrWhiteSpace(name) ? "GNSS" : name.Trim();
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(text.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
