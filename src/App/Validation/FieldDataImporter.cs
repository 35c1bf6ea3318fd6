/*
 * Brings a CAD field-data file (.sab or .dwg) received over Bluetooth into a field-data folder and
 * reports the resulting path or an error message. ImportAsync first settles on a target folder.
 * Off Windows, it passes a receive request to the injected Bluetooth service and maps that
 * service's answer. On Windows, it launches the system transfer tool and watches the target folder
 * and a Downloads folder for a supported file written since the start time. It waits until that
 * file can be opened for reading, then moves or copies it into the target folder under a name that
 * does not collide. Most failures come back as failure results with a message, while cancellation
 * surfaces as an exception from the waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;

namespace App.Validation;

public sealed class FieldDataImporter
{
    /// <summary>
    /// Used both for the non-Windows receive request and by IsSupportedCad, which matches them
    /// case-insensitively, so ".DWG" also qualifies.
    /// </summary>
    private static readonly string[] SupportedExtensions =
    [
        ".sab",
        ".dwg"
    ];

    private readonly IBluetoothReceiveService bluetoothReceiveService;

    public FieldDataImporter(IBluetoothReceiveService? bluetoothReceiveService = null)
    {
        // When no service is injected, the platform's current implementation is used.
        this.bluetoothReceiveService = bluetoothReceiveService ?? PlatformBluetoothReceiveServices.Current;
    }

    public async Task<ImportFieldDataBluetoothReceiveResult> ImportAsync(
        string? currentFieldDataPath,
        CancellationToken cancellationToken = default)
    {
        // The caller's path wins when it normalizes to a value; otherwise My Documents is used, or
        // the Desktop when My Documents is blank.
        var receiveFolder = ImportFieldDataService.NormalizeFolderPath(currentFieldDataPath) ?? DetermineReceiveFolder();
        if (string.IsNullOrWhiteSpace(receiveFolder))
        {
            return ImportFieldDataBluetoothReceiveResult.CreateFailure("受信フォルダを特定できませんでした。");
        }

        // Off Windows the whole receive, including the ten-minute limit, is left to the service,
        // and nothing here watches or moves files.
        if (!OperatingSystem.IsWindows())
        {
            var request = new BluetoothReceiveRequest(
                receiveFolder,
                SupportedExtensions,
                TimeSpan.FromMinutes(10));

            var receiveResult = await bluetoothReceiveService.ReceiveFileAsync(request, cancellationToken);
            // Success needs both the Succeeded flag and a non-blank path; otherwise the service's
            // own message is passed through.
            return receiveResult.Succeeded && !string.IsNullOrWhiteSpace(receiveResult.FilePath)
                ? ImportFieldDataBluetoothReceiveResult.CreateSuccess(receiveResult.FilePath)
                : ImportFieldDataBluetoothReceiveResult.CreateFailure(receiveResult.Message);
        }

        // Created before watching because WaitForNewReceiveAsync silently drops folders that do
        // not exist.
        Directory.CreateDirectory(receiveFolder);

        var searchFolders = new List<string> { receiveFolder };
        var downloadsFolder = DetermineDownloadsFolder();
        // Downloads is searched only when it differs from the receive folder ignoring case, so one
        // folder is not scanned twice.
        if (!string.IsNullOrWhiteSpace(downloadsFolder)
            && !searchFolders.Contains(downloadsFolder, StringComparer.OrdinalIgnoreCase))
        {
            searchFolders.Add(downloadsFolder);
        }

        // Captured in local time before the tool starts, matching the local timestamps read later,
        // so a file that lands right after launch still counts as new.
        var receiveStart = DateTime.Now;
        // This returns false only when Process.Start throws; whether the user actually completes a
        // transfer is found out by the wait below.
        if (!TryOpenBluetoothTransferFolder())
        {
            return ImportFieldDataBluetoothReceiveResult.CreateFailure("Bluetooth受信フォルダを開けませんでした。Windows側で Bluetooth ファイル転送を起動してください。");
        }

        var receivedPath = await WaitForNewReceiveAsync(searchFolders, receiveStart, TimeSpan.FromMinutes(10), cancellationToken);
        if (string.IsNullOrWhiteSpace(receivedPath))
        {
            return ImportFieldDataBluetoothReceiveResult.CreateFailure("Windows標準の受信フォルダでCADファイルを確認できませんでした。");
        }

        var movedPath = MoveReceivedFileToFieldDataFolder(receivedPath, receiveFolder);
        return string.IsNullOrWhiteSpace(movedPath)
            ? ImportFieldDataBluetoothReceiveResult.CreateFailure("受信したCADファイルを現場データフォルダへ移動できませんでした。")
            : ImportFieldDataBluetoothReceiveResult.CreateSuccess(movedPath);
    }

    private static string? DetermineReceiveFolder()
    {
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return string.IsNullOrWhiteSpace(myDocuments)
            ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            : myDocuments;
    }

    /// <summary>
    /// My Documents\Downloads is tried before the public Documents\Downloads; only an existing
    /// folder is returned, else null.
    /// </summary>
    private static string? DetermineDownloadsFolder()
    {
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var publicDocuments = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);

        var candidates = new[]
        {
            Path.Combine(myDocuments, "Downloads"),
            Path.Combine(publicDocuments, "Downloads")
        };

        return candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));
    }

    private static bool TryOpenBluetoothTransferFolder()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "fsquirt.exe",
                UseShellExecute = true
            });

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first new supported file that becomes readable, or null when no folder exists,
    /// the timeout passes or nothing qualifies.
    /// </summary>
    private static async Task<string?> WaitForNewReceiveAsync(
        IEnumerable<string> searchFolders,
        DateTime cutoff,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var folders = searchFolders
            .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (folders.Count == 0)
        {
            return null;
        }

        // A file may already have arrived before the watchers start, so a quick scan runs first
        // and that file gets five seconds to become readable.
        var immediateCandidate = FindRecentCandidate(folders, cutoff);
        if (!string.IsNullOrWhiteSpace(immediateCandidate))
        {
            var confirmedPath = await WaitForStableCandidateAsync(immediateCandidate, TimeSpan.FromSeconds(5), cancellationToken);
            if (!string.IsNullOrWhiteSpace(confirmedPath))
            {
                return confirmedPath;
            }
        }

        // Continuations run asynchronously so that a watcher thread calling TrySetResult does not
        // run the awaiting code inline.
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var watchers = new List<FileSystemWatcher>();

        // Each event starts an unawaited check; the first stable candidate wins through
        // TrySetResult and any later ones are ignored.
        FileSystemEventHandler handleChange = (_, eventArgs) =>
            _ = CompleteIfCandidateAsync(eventArgs.FullPath, completion, cutoff, cancellationToken);
        RenamedEventHandler handleRename = (_, eventArgs) =>
            _ = CompleteIfCandidateAsync(eventArgs.FullPath, completion, cutoff, cancellationToken);

        try
        {
            foreach (var folder in folders)
            {
                var watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };

                watcher.Created += handleChange;
                watcher.Changed += handleChange;
                watcher.Renamed += handleRename;
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }

            // Cancellation marks the completion canceled, so awaiting it below throws instead of
            // returning null.
            await using var cancellationRegistration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            var timeoutTask = Task.Delay(timeout, cancellationToken);
            // If the delay finishes first, the timeout has passed and null is returned.
            var completedTask = await Task.WhenAny(completion.Task, timeoutTask);

            return completedTask == completion.Task
                ? await completion.Task
                : null;
        }
        finally
        {
            // Watchers are disposed on every exit path, including cancellation, so no further
            // events are raised.
            foreach (var watcher in watchers)
            {
                watcher.Dispose();
            }
        }
    }

    private static async Task CompleteIfCandidateAsync(
        string path,
        TaskCompletionSource<string?> completion,
        DateTime cutoff,
        CancellationToken cancellationToken)
    {
        if (!IsRecentCandidate(path, cutoff))
        {
            return;
        }

        // A file raised by an event gets ten seconds, twice the initial scan's allowance, to be
        // released by the writer.
        var candidatePath = await WaitForStableCandidateAsync(path, TimeSpan.FromSeconds(10), cancellationToken);
        if (!string.IsNullOrWhiteSpace(candidatePath))
        {
            completion.TrySetResult(candidatePath);
        }
    }

    private static bool IsRecentCandidate(string path, DateTime cutoff)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        if (!IsSupportedCad(path))
        {
            return false;
        }

        // Two seconds of slack: with a cutoff of 10:00:00, a file written at 09:59:59 counts, but
        // one at 09:59:57 does not.
        var threshold = cutoff.AddSeconds(-2);
        var creationTime = File.GetCreationTime(path);
        var lastWriteTime = File.GetLastWriteTime(path);
        return creationTime >= threshold || lastWriteTime >= threshold;
    }

    private static bool IsSupportedCad(string path)
    {
        var extension = Path.GetExtension(path);
        return SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<string?> WaitForStableCandidateAsync(string path, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.Add(timeout);
        // Polls every 200 ms. An open for reading that allows only other readers fails while a
        // writer still holds the file, so a successful open means the write has ended.
        while (DateTime.UtcNow <= deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!File.Exists(path))
            {
                // A file that vanishes, for example a temporary name renamed away, ends the wait
                // with null rather than retrying.
                return null;
            }

            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return path;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            await Task.Delay(200, cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Picks the newest qualifying file by last-write time across all folders; any exception while
    /// listing yields null.
    /// </summary>
    private static string? FindRecentCandidate(IEnumerable<string> searchFolders, DateTime cutoff)
    {
        try
        {
            var cutoffTime = cutoff.AddSeconds(-2);
            return searchFolders
                .SelectMany(folder => Directory.GetFiles(folder))
                .Select(path => new FileInfo(path))
                .Where(info => info.Exists && IsSupportedCad(info.FullName) && (info.CreationTime >= cutoffTime || info.LastWriteTime >= cutoffTime))
                .OrderByDescending(info => info.LastWriteTime)
                .Select(info => info.FullName)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static string? MoveReceivedFileToFieldDataFolder(string receivedPath, string destinationFolder)
    {
        // A file already in the destination folder is returned as it is, without moving or
        // renaming it.
        if (string.Equals(Path.GetDirectoryName(receivedPath), destinationFolder, StringComparison.OrdinalIgnoreCase))
        {
            return receivedPath;
        }

        var destinationPath = CreateNonConflictingPath(Path.Combine(destinationFolder, Path.GetFileName(receivedPath)));

        try
        {
            // If the move fails, a copy is tried instead, which leaves the received file in its
            // original folder.
            File.Move(receivedPath, destinationPath);
            return destinationPath;
        }
        catch
        {
            try
            {
                File.Copy(receivedPath, destinationPath, overwrite: false);
                return destinationPath;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// For example, if "site.dwg" exists, "site (1).dwg" is tried, then "site (2).dwg", until a
    /// free name is found.
    /// </summary>
    private static string CreateNonConflictingPath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        var folder = Path.GetDirectoryName(path);
        var fileName = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var suffix = 1;

        string candidate;
        do
        {
            candidate = Path.Combine(folder ?? string.Empty, $"{fileName} ({suffix}){extension}");
            suffix++;
        }
        while (File.Exists(candidate));

        return candidate;
    }
}
