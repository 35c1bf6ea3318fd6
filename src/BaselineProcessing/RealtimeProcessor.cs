/*
 * Locates the RTKLIB real-time tools rtkrcv.exe and str2str.exe for a project and reports whether
 * both exist. ResolveRealtimeTools resolves the RTKLIB root, resolves each tool path, checks that
 * each file exists and writes a status string back to the project's realtime settings.
 * RealtimeToolStatus carries the paths, the existence flags and the messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed class RealtimeToolResolver
{
    public RealtimeToolStatus ResolveRealtimeTools(GnssProject project)
    {
        var settings = project.RealtimeSettings;
        var rtklibDirectory = RtklibInstallChecker.ResolveRoot(project.ProcessingSettings.RtklibDirectory);
        var rtkrcvPath = ResolveToolPath(settings.RtkrcvExecutablePath, rtklibDirectory, "rtkrcv.exe");
        var str2strPath = ResolveToolPath(settings.Str2strExecutablePath, rtklibDirectory, "str2str.exe");
        var result = new RealtimeToolStatus
        {
            RtkrcvPath = rtkrcvPath,
            Str2strPath = str2strPath,
            RtkrcvExists = File.Exists(rtkrcvPath),
            Str2strExists = File.Exists(str2strPath)
        };
        if (!result.RtkrcvExists)
            result.Messages.Add("rtkrcv.exe was not found.");
        if (!result.Str2strExists)
            result.Messages.Add("str2str.exe was not found.");
        result.Ready = result.RtkrcvExists && result.Str2strExists;
        // If both tools are missing, the status becomes "rtkrcv.exe was not found.; str2str.exe
        // was not found."
        project.RealtimeSettings.Status = result.Ready ? "Ready" : string.Join("; ", result.Messages);
        return result;
    }

    /// <summary>
    /// A rooted configured path is returned as it is, even if the file is missing. A relative one
    /// is tried against the current directory, then the app base directory. Otherwise the result is
    /// the default under rtklibDirectory\RTKLIB_bin.
    /// </summary>
    private static string ResolveToolPath(string? configuredPath, string rtklibDirectory, string defaultToolName)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            if (Path.IsPathRooted(configuredPath))
                return configuredPath;

            var currentDirectoryPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, configuredPath));
            if (File.Exists(currentDirectoryPath))
                return currentDirectoryPath;

            var appDirectoryPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, configuredPath));
            if (File.Exists(appDirectoryPath))
                return appDirectoryPath;
        }
        return Path.Combine(rtklibDirectory, "RTKLIB_bin", defaultToolName);
    }
}

/// <summary>
/// The resolver sets Ready to true only when both executables exist.
/// </summary>
public sealed class RealtimeToolStatus
{
    public bool Ready { get; set; }
    public string RtkrcvPath { get; set; } = string.Empty;
    public string Str2strPath { get; set; } = string.Empty;
    public bool RtkrcvExists { get; set; }
    public bool Str2strExists { get; set; }
    public List<string> Messages { get; set; } = new();
}
