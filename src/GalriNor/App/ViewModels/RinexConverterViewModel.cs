/*
 * Collects receiver raw-data files and converts each one to RINEX observation and navigation files
 * through ConvbinRunner. Files come into ReceiverFiles from a file picker or from a folder scan
 * filtered by extension, and case-insensitive duplicate paths are skipped. ConvertAsync builds one
 * ConvbinOptions per file from the current version, interval, format and output folder, runs the
 * files one after another, updates each file's row and gathers a combined log. The pickers,
 * message box and logger are settable delegates whose defaults do nothing, so the host has to
 * assign them. IsConverting and the file count gate the commands through RaiseCommandStates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using App.BluetoothTransfer;
using BaselineProcessing;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Shell;

namespace GalriNor.App.ViewModels;

public sealed class RinexConverterViewModel : ViewModelBase
{
    private readonly ConvbinRunner converter;
    private string outputFolder;
    private string selectedRinexVersion = "3.04";
    private string observationInterval = string.Empty;
    private string selectedReceiverFormat = "自動偵測";
    private string conversionLog = string.Empty;
    private bool isConverting;
    private readonly string projectFilePath;
    private Action? requestClose;

    public RinexConverterViewModel(
        string projectFilePath,
        ConvbinRunner? converter = null,
        string? outputFolder = null)
    {
        this.projectFilePath = projectFilePath;
        // A blank argument falls back to the folder derived from the project path. Any other value
        // goes through Path.GetFullPath, so a relative folder is resolved against the current
        // directory.
        this.outputFolder = string.IsNullOrWhiteSpace(outputFolder)
            ? LayerNames.ResolveOutputFolder(projectFilePath)
            : Path.GetFullPath(outputFolder);
        this.converter = converter ?? new ConvbinRunner();
        // Every command except Close is gated by a predicate. These predicates are re-evaluated
        // only when RaiseCommandStates runs, which happens after IsConverting, OutputFolder or the
        // file list changes.
        AddReceiverFilesCommand = new AsyncRelayCommand(_ => AddReceiverFilesAsync(), _ => !IsConverting);
        AddFolderCommand = new AsyncRelayCommand(_ => AddFolderAsync(), _ => !IsConverting);
        ConvertCommand = new AsyncRelayCommand(_ => ConvertAsync(), _ => !IsConverting && ReceiverFiles.Count > 0);
        // This is enabled only when the folder already exists. ConvertAsync creates the folder,
        // and its finally block raises the command states, so the command becomes enabled after
        // the first conversion.
        OpenOutputFolderCommand = new AsyncRelayCommand(_ => OpenOutputFolderAsync(), _ => Directory.Exists(OutputFolder));
        ClearFilesCommand = new RelayCommand(_ => ClearFiles(), _ => !IsConverting && ReceiverFiles.Count > 0);
        CloseCommand = new RelayCommand(_ => requestClose?.Invoke());
    }

    public string ProjectFilePath => projectFilePath;
    public ObservableCollection<RinexConverterFileViewModel> ReceiverFiles { get; } = [];
    public IReadOnlyList<string> RinexVersions { get; } = ["3.04", "3.02", "2.11"];
    public IReadOnlyList<string> ReceiverFormats { get; } =
        ["自動偵測", "Trimble DAT/T0x/PBP/CMP", "Septentrio SBF", "Novatel GPS", "Javad JPS"];
    public Func<Task<IReadOnlyList<string>>> PickReceiverFilesAsync { get; set; } =
        static () => Task.FromResult((IReadOnlyList<string>)Array.Empty<string>());

    /// <summary>
    /// A null or missing folder returned here is treated by AddFolderAsync as no selection.
    /// </summary>
    public Func<Task<string?>> PickReceiverFolderAsync { get; set; } = static () => Task.FromResult<string?>(null);
    public Func<string, string, string, Task> ShowConversionMessageAsync { get; set; } =
        static (_, _, _) => Task.CompletedTask;

    /// <summary>
    /// Unlike the other delegates, this one has a working default that opens the folder in the file
    /// explorer.
    /// </summary>
    public Func<string, Task<GnssPathOpenResult>> OpenFolderPathAsync { get; set; } = LaunchFolderExplorerAsync;

    public Action<string> LogToCommandLine { get; set; } = static _ => { };

    /// <summary>
    /// The event accessors store handlers in the requestClose field, which CloseCommand invokes.
    /// With no subscriber, Close does nothing.
    /// </summary>
    public event Action? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    public string OutputFolder
    {
        get => outputFolder;
        set
        {
            if (SetProperty(ref outputFolder, value ?? string.Empty))
            {
                RaiseCommandStates();
            }
        }
    }

    public string SelectedRinexVersion
    {
        get => selectedRinexVersion;
        // A blank value resets the version to 3.04. Other values are stored as given and are not
        // checked against RinexVersions.
        set => SetProperty(ref selectedRinexVersion, string.IsNullOrWhiteSpace(value) ? "3.04" : value);
    }

    public string ObservationInterval
    {
        get => observationInterval;
        set => SetProperty(ref observationInterval, value ?? string.Empty);
    }

    public string SelectedReceiverFormat
    {
        get => selectedReceiverFormat;
        // A blank value resets the format to the first ReceiverFormats entry. MapReceiverFormat
        // maps that entry to the converter's default.
        set => SetProperty(ref selectedReceiverFormat, string.IsNullOrWhiteSpace(value) ? "自動偵測" : value);
    }

    public string ConversionLog
    {
        get => conversionLog;
        set => SetProperty(ref conversionLog, value ?? string.Empty);
    }

    public bool IsConverting
    {
        get => isConverting;
        set
        {
            if (SetProperty(ref isConverting, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public ICommand AddReceiverFilesCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand ConvertCommand { get; }
    public ICommand OpenOutputFolderCommand { get; }
    public ICommand ClearFilesCommand { get; }
    public ICommand CloseCommand { get; }

    private async Task AddReceiverFilesAsync()
    {
        LogToCommandLine("開啟接收機 raw data 選檔視窗。");
        IReadOnlyList<string> paths = await PickReceiverFilesAsync();
        // An empty result from the picker is reported as a cancel. AddReceiverFiles still runs and
        // only raises the command states.
        LogToCommandLine(paths.Count == 0
            ? "選檔視窗已取消，沒有新增檔案。"
            : $"選檔視窗回傳 {paths.Count} 個檔案。");
        AddReceiverFiles(paths);
    }

    private async Task AddFolderAsync()
    {
        LogToCommandLine("開啟資料夾選擇視窗。");
        string? folder = await PickReceiverFolderAsync();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            LogToCommandLine("未選擇資料夾，沒有新增檔案。");
            return;
        }

        LogToCommandLine($"掃描資料夾：{folder}");
        // Only files directly inside the folder are scanned, not subfolders. The sequence is lazy,
        // so files are enumerated and filtered inside the loop in AddReceiverFiles.
        AddReceiverFiles(Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
            .Where(IsAcceptedRawFile));
    }

    private void AddReceiverFiles(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            // Duplicates are matched by the exact path string, ignoring case. A relative path and
            // an absolute path to the same file both get added.
            if (string.IsNullOrWhiteSpace(path) ||
                ReceiverFiles.Any(item => item.InputPath.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The format recorded here is only the selection at add time. ConvertAsync overwrites
            // it with the selection at conversion time.
            ReceiverFiles.Add(new RinexConverterFileViewModel(path) { DetectedFormat = SelectedReceiverFormat });
        }

        RaiseCommandStates();
    }

    private async Task ConvertAsync()
    {
        // Setting IsConverting raises the command states, which disables Add, Convert and Clear
        // before the first await. A failure, such as an output folder that cannot be created, is
        // logged to the command line, and the finally block re-enables the commands.
        IsConverting = true;
        // Lines go into this local list, and the converter's progress messages are appended to the
        // same list. ConversionLog is assigned only once, after the loop.
        var logLines = new List<string>();
        bool allSucceeded = true;

        try
        {
            Directory.CreateDirectory(OutputFolder);
            // The files are awaited one at a time. While IsConverting is set, Add and Clear are
            // disabled, so those commands cannot change the collection during this enumeration.
            foreach (RinexConverterFileViewModel receiverFile in ReceiverFiles)
            {
                ConvbinOptions request = CreateConvertRequest(receiverFile.InputPath);
                receiverFile.DetectedFormat = SelectedReceiverFormat;
                // The planned output paths are shown while the file is running. They are then
                // replaced by the paths the converter reports.
                receiverFile.OutputObservationPath = request.OutputObservationPath;
                receiverFile.OutputNavigationPath = request.OutputNavigationPath;
                receiverFile.Status = "轉檔中";
                logLines.Add($"檔案：{receiverFile.InputPath}");
                logLines.Add($"格式：{SelectedReceiverFormat} -> {request.ReceiverFormat}");
                logLines.Add($"輸出 obs：{request.OutputObservationPath}");
                logLines.Add($"輸出 nav：{request.OutputNavigationPath}");

                var progress = new Progress<string>(logLines.Add);
                // A default cancellation token is passed, so a started conversion cannot be
                // cancelled from here.
                GnssConvbinResult result = await converter.RunAsync(request, progress, default);
                receiverFile.OutputObservationPath = result.ObservationPath;
                receiverFile.OutputNavigationPath = result.NavigationPath;
                receiverFile.Status = result.Success ? "完成" : "失敗";
                receiverFile.Message = GetStatusMessage(result);
                logLines.Add(result.Success ? "狀態：完成" : $"狀態：失敗，{receiverFile.Message}");
                logLines.Add(string.Empty);
                // This stays true only if every file succeeded. A single failure turns the summary
                // into the error text.
                allSucceeded &= result.Success;
            }

            // TrimEnd removes the blank separator added after the last file. If an exception
            // leaves the loop, ConversionLog keeps its earlier value and only ex.Message is
            // logged.
            ConversionLog = string.Join(Environment.NewLine, logLines).TrimEnd();
            LogToCommandLine(allSucceeded ? "轉換成功" : "轉換完成但有錯誤");
            await ShowConversionMessageAsync(allSucceeded ? "轉換成功" : "轉換完成但有錯誤",
                allSucceeded ? "轉換成功" : "轉換完成但有錯誤", OutputFolder);
        }
        catch (Exception ex)
        {
            LogToCommandLine(ex.Message);
        }
        finally
        {
            IsConverting = false;
        }
    }

    public ConvbinOptions CreateConvertRequest(string inputPath)
    {
        // Only the last extension is removed: "base.day1.T02" gives "base.day1", whose paths
        // become "base.day1.26o" and "base.day1.26n" in OutputFolder. The .26o and .26n suffixes
        // are the same for every input.
        string outputBaseName = SanitizeFileNameWithoutExtension(Path.GetFileNameWithoutExtension(inputPath));
        return new ConvbinOptions
        {
            InputPath = inputPath,
            ReceiverFormat = MapReceiverFormat(SelectedReceiverFormat),
            RinexVersion = SelectedRinexVersion,
            IntervalSeconds = ObservationInterval,
            OutputFolder = OutputFolder,
            OutputObservationPath = Path.Combine(OutputFolder, outputBaseName + ".26o"),
            OutputNavigationPath = Path.Combine(OutputFolder, outputBaseName + ".26n"),
            IncludeDoppler = true,
            IncludeSnr = true
        };
    }

    public static string MapReceiverFormat(string selectedFormat)
    {
        // The input is trimmed before matching, so " Septentrio SBF " maps to "Septentrio (SBF)".
        // Any label not listed, including the default one, maps to the default value.
        return selectedFormat.Trim() switch
        {
            "Trimble DAT/T0x/PBP/CMP" => "Trimble (DAT/T0x/PBP/CMP)",
            "Septentrio SBF" => "Septentrio (SBF)",
            "Novatel GPS" => "Novatel (GPS)",
            "Javad JPS" => "Javad (JPS)",
            _ => "自動偵測"
        };
    }

    private void ClearFiles()
    {
        ReceiverFiles.Clear();
        RaiseCommandStates();
    }

    /// <summary>
    /// This list works together with the two numbered-extension checks below. A file passes if any
    /// one of the three checks accepts it.
    /// </summary>
    private static readonly string[] acceptedExtensions =
    [
        ".dat", ".t00", ".t0i", ".pbp", ".cmp", ".sbf", ".gps", ".jps",
        ".00d", ".01d", ".02d", ".03d", ".04d", ".05d", ".06d", ".07d", ".08d", ".09d",
        ".00g", ".01g", ".02g", ".03g", ".04g", ".05g", ".06g", ".07g", ".08g", ".09g"
    ];

    private static bool IsAcceptedRawFile(string path)
    {
        // A file with no extension gives "", which fails all three checks. Lowercasing first lets
        // the numbered checks compare against lowercase letters only.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return acceptedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
               IsNumberedTrimbleExtension(extension) ||
               IsNumberedNovatelExtension(extension);
    }

    private static bool IsNumberedTrimbleExtension(string extension)
    {
        // The extension must be a dot, two digits and 'o'. For example, ".23o" passes, while
        // ".t0o" and ".123o" fail.
        return extension.Length == 4 &&
               char.IsDigit(extension[1]) &&
               char.IsDigit(extension[2]) &&
               extension[3] == 'o';
    }

    private static bool IsNumberedNovatelExtension(string extension)
    {
        bool matchesNumberedNovatel = extension.Length == 4 &&
                                      char.IsDigit(extension[1]) &&
                                      char.IsDigit(extension[2]);
        // The pattern combinators bind to extension[3]. For example, ".24n" and ".05q" pass, while
        // ".24x" fails.
        return matchesNumberedNovatel && extension[3] is 'c' or 'g' or 'h' or 'l' or 'n' or 'p' or 'q';
    }

    private async Task OpenOutputFolderAsync()
    {
        try
        {
            // The folder is created first so that opening it does not fail just because no
            // conversion has run yet. Any exception is logged with a prefix instead of being
            // thrown.
            Directory.CreateDirectory(OutputFolder);
            GnssPathOpenResult result = await OpenFolderPathAsync(OutputFolder);
            if (!result.Succeeded)
            {
                LogToCommandLine(result.Message);
            }
        }
        catch (Exception ex)
        {
            LogToCommandLine($"開啟輸出資料夾失敗：{ex.Message}");
        }
    }

    private static async Task<GnssPathOpenResult> LaunchFolderExplorerAsync(string folderPath)
    {
        // The launcher's result is converted into the GnssPathOpenResult that OpenFolderPathAsync
        // returns, and its message is carried over.
        FileExplorerLaunchResult result = await new FileExplorerLauncher().OpenFolderAsync(folderPath);
        return result.Succeeded
            ? GnssPathOpenResult.Success(result.Message)
            : GnssPathOpenResult.Failure(result.Message);
    }

    /// <summary>
    /// Each command is cast to its concrete type, and a command of another type is skipped.
    /// CloseCommand has no predicate and is left out.
    /// </summary>
    private void RaiseCommandStates()
    {
        (AddReceiverFilesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (AddFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ConvertCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenOutputFolderCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ClearFilesCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    private static string SanitizeFileNameWithoutExtension(string value)
    {
        // The set of invalid characters depends on the platform. For example, on Windows "a|b"
        // becomes "a_b".
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        // A name that is empty or all whitespace becomes "receiver". Two such inputs would then
        // share the same output paths.
        return string.IsNullOrWhiteSpace(value) ? "receiver" : value;
    }

    private static string GetStatusMessage(GnssConvbinResult result)
    {
        if (result.Success)
        {
            return string.Empty;
        }

        // When no command line is recorded, the error text is shown on its own, without the hint
        // to check the log.
        if (string.IsNullOrWhiteSpace(result.CommandLine) && !string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            return result.ErrorMessage;
        }

        // Messages that mention convbin or contain either of the other two keywords are shown
        // unchanged. Other messages get the log hint appended, and a blank message gets a generic
        // convbin failure text.
        if (result.ErrorMessage.Contains("convbin", StringComparison.OrdinalIgnoreCase) ||
            result.ErrorMessage.Contains("找不到", StringComparison.OrdinalIgnoreCase) ||
            result.ErrorMessage.Contains("設定", StringComparison.OrdinalIgnoreCase))
        {
            return result.ErrorMessage;
        }

        return string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? "convbin 指令執行失敗，請檢查 command line log。"
            : $"{result.ErrorMessage} 請檢查 command line log。";
    }
}
