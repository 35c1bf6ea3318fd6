/*
 * Checks whether a chosen root folder holds each required child folder, and creates those folders
 * on demand. ValidateFolder resolves the root to a full path and turns the required list into a
 * checklist through BuildChildren. It then picks one of five outcomes and attaches user-facing
 * texts to each. EnsureFolderStructure creates the same folders in the same order. Both methods
 * read one shared static list, so a name added there changes validation and creation together.
 */
using System.IO;
using CloudSync2;
using GalriNor.App.Services.Cloud;

namespace CloudSync;

/// <summary>
/// Validates and prepares only the managed SeltaNo folder tree.
/// </summary>
public sealed class CloudFolderValidator : IFolderValidator
{
    /// <summary>
    /// This order sets both the creation order and the checklist order. ".seltano-sync" is the
    /// same folder name the metadata store uses.
    /// </summary>
    private static readonly string[] RequiredFolders = new[]
    {
        SeltaNoManagedFolders.Projects,
        SeltaNoManagedFolders.References,
        SeltaNoManagedFolders.Backups,
        SeltaNoManagedFolders.Exports,
        SeltaNoManagedFolders.Templates,
        SeltaNoManagedFolders.Logs,
        ".seltano-sync"
    };

    public IReadOnlyList<string> RequiredFolderNames => RequiredFolders;

    /// <summary>
    /// Checks only direct children. A missing child folder is reported as "will be created",
    /// not as a configured-folder failure.
    /// </summary>
    public SeltaNoFolderValidationResult ValidateFolder(string rootPath)
    {
        // Blank input gets a checklist with every item marked absent, and both flags set to false.
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return new SeltaNoFolderValidationResult(
                string.Empty,
                false,
                false,
                BuildChildren(null),
                "This local folder is not ready.",
                "Please choose a local SeltaNo folder.");
        }

        string fullRoot;
        try
        {
            // GetFullPath throws on a malformed path, and any such exception becomes a not-valid
            // result that keeps the raw input.
            fullRoot = Path.GetFullPath(rootPath);
        }
        catch
        {
            return new SeltaNoFolderValidationResult(
                rootPath,
                false,
                false,
                BuildChildren(null),
                "This local folder is not ready.",
                "The selected SeltaNo folder path is not valid.");
        }

        if (!Directory.Exists(fullRoot))
        {
            return new SeltaNoFolderValidationResult(
                fullRoot,
                false,
                false,
                BuildChildren(fullRoot),
                "This local folder is not ready.",
                "The selected SeltaNo folder does not exist.");
        }

        var children = BuildChildren(fullRoot);
        var missing = children.Where(child => child.IsRequired && !child.Exists).Select(child => child.Name).ToArray();
        // The first flag is true only here, when no required child is absent. The second flag is
        // true here and in the next outcome, which is exactly when the root directory exists.
        if (missing.Length == 0)
        {
            return new SeltaNoFolderValidationResult(
                fullRoot,
                true,
                true,
                children,
                "SeltaNo folders are ready.",
                string.Empty);
        }

        var first = missing[0];
        // Example: with one folder missing, its name goes into the text; with three missing, the
        // count 3 goes in instead.
        var message = missing.Length == 1
            ? $"SeltaNo will create or use the {first} folder here."
            : $"SeltaNo will create or use {missing.Length} missing SeltaNo folders here.";

        return new SeltaNoFolderValidationResult(
            fullRoot,
            false,
            true,
            children,
            message,
            "This local folder is ready.");
    }

    public void EnsureFolderStructure(string rootPath)
    {
        // The path is not resolved first, so a relative root is combined against the current
        // directory. CreateDirectory also creates the root itself and leaves existing folders as
        // they are.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        foreach (var folderName in RequiredFolders)
        {
            Directory.CreateDirectory(Path.Combine(rootPath, folderName));
        }
    }

    private static IReadOnlyList<ChecklistItem> BuildChildren(string? rootPath)
    {
        var children = new List<ChecklistItem>();
        // Existence is tested for each child under the root. With a null or blank root, every item
        // is reported absent without touching the disk.
        children.AddRange(RequiredFolders.Select(folderName => new ChecklistItem(
            folderName,
            !string.IsNullOrWhiteSpace(rootPath) && Directory.Exists(Path.Combine(rootPath, folderName)),
            IsRequired: true)));
        return children.AsReadOnly();
    }
}
