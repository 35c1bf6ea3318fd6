/*
 * Picks a free project name under a root directory and chooses a storage service by platform.
 * ResolveUniqueName returns the trimmed request when the root is missing or ProjectExists finds no
 * match; otherwise it tries hyphen-numbered variants. The factory returns the Windows service
 * unless running on Android.
 */
using System;
using System.IO;

namespace GalriNor.App.Services.Project;

internal static class ProjectStorageNaming
{
    public static string ResolveUniqueName(string rootPath, string requestedName)
    {
        string candidate = string.IsNullOrWhiteSpace(requestedName) ? "T000001" : requestedName.Trim();
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            return candidate;
        }

        if (!ProjectExists(rootPath, candidate))
        {
            return candidate;
        }

        string prefix = candidate;
        int index = 2;
        int hyphen = candidate.LastIndexOf('-');
        // A positive number after the last hyphen is continued: with "Plan-3" taken, "Plan-4" is
        // tried next, while "Plan" or "Plan-0" start at "Plan-2" or "Plan-0-2".
        if (hyphen > 0 && int.TryParse(candidate[(hyphen + 1)..], out int suffixed) && suffixed > 0)
        {
            prefix = candidate[..hyphen];
            index = suffixed + 1;
        }

        for (int candidateIndex = index; candidateIndex < int.MaxValue; candidateIndex++)
        {
            string next = $"{prefix}-{candidateIndex}";
            if (!ProjectExists(rootPath, next))
            {
                return next;
            }
        }

        // Reached only if every numbered variant exists; the GUID is formatted as 32 hex digits
        // without hyphens.
        return $"{prefix}-{Guid.NewGuid():N}";
    }

    private static bool ProjectExists(string rootPath, string projectName)
    {
        string directory = Path.Combine(rootPath, projectName);
        string csvFile = projectName + ".csv";
        return Directory.Exists(directory) || File.Exists(Path.Combine(directory, csvFile));
    }
}

public static class ProjectStorageServiceFactory
{
    public static IProjectStorageService Create(
        GalriNor.App.Models.AppSettings settings,
        global::Platform.SettingsStore log)
    {
        if (!OperatingSystem.IsAndroid())
        {
            return new WindowsProjectStorageService();
        }

        return new AndroidProjectStorageService(settings, log, null);
    }
}
