/*
 * Backs the dialog shown after a report is written, with the file name, folder and count of extra
 * files taken from the completion request. The open-file, open-folder and copy-path commands each
 * pass the report path to the completion handler. A failed result shows the handler's message in
 * StatusMessage, and a successful one clears it. OK only raises RequestClose so the view can close
 * itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Alignment;
using GalriNor.App.Helpers;
using GalriNor.App.Services.UI;

namespace GalriNor.App.ViewModels;

public sealed class ReportCompletionDialogViewModel : ViewModelBase
{
    private readonly ReportCompletionRequest _message;
    private readonly IReportCompletionHandler _actionService;
    private Action? _requestClose;
    private string _statusMessage = string.Empty;

    public ReportCompletionDialogViewModel(ReportCompletionRequest message, IReportCompletionHandler actionService)
    {
        _message = message;
        _actionService = actionService;

        OpenFileCommand = new AsyncRelayCommand(_ => RunActionAsync(() => _actionService.HandleOpenAsync(_message.FilePath)));
        OpenFolderCommand = new AsyncRelayCommand(_ => RunActionAsync(() => _actionService.HandleFolderAsync(_message.FilePath)));
        // This command forwards to HandleShowAsync on the handler.
        CopyPathCommand = new AsyncRelayCommand(_ => RunActionAsync(() => _actionService.HandleShowAsync(_message.FilePath)));
        OkCommand = new RelayCommand(_ => _requestClose?.Invoke());
    }

    /// <summary>
    /// The explicit accessors store handlers in a private field, which lets OkCommand invoke the
    /// delegate directly.
    /// </summary>
    public event Action? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    public string Title => "보고서 작성 완료";

    public string Message => _message.EffectiveMessage;

    public string FileName => string.IsNullOrWhiteSpace(_message.FilePath)
        ? "경로 없음"
        : Path.GetFileName(_message.FilePath);

    public string Location
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_message.FilePath))
            {
                return "경로 없음";
            }

            // GetFullPath can throw on a malformed path, and GetDirectoryName returns null for a
            // root path such as a bare drive. Both cases show the no-path text.
            try
            {
                return Path.GetDirectoryName(Path.GetFullPath(_message.FilePath)) ?? "경로 없음";
            }
            catch
            {
                return "경로 없음";
            }
        }
    }

    public string FullPath => _message.FilePath;

    public string AdditionalFilesText
    {
        get
        {
            // Counts only non-blank paths; a null list counts as 0 and gives an empty string.
            int count = _message.AdditionalFilePaths?.Count(static path => !string.IsNullOrWhiteSpace(path)) ?? 0;
            return count > 0
                ? $"추가 생성 파일 수: {count}"
                : string.Empty;
        }
    }

    /// <summary>
    /// Tied to the text so the extra-files line and its visibility cannot disagree.
    /// </summary>
    public bool HasAdditionalFiles => !string.IsNullOrWhiteSpace(AdditionalFilesText);

    public bool IsCopyPathVisible => _message.ShowCopyPathButton;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                // HasStatusMessage is computed from this value, so it has to be notified whenever
                // the message changes.
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public ICommand OpenFileCommand { get; }

    public ICommand OpenFolderCommand { get; }

    public ICommand CopyPathCommand { get; }

    public ICommand OkCommand { get; }

    private async Task RunActionAsync(Func<Task<ReportCompletionActionResult>> action)
    {
        ReportCompletionActionResult result = await action();
        // Success clears any earlier error, so an old failure does not stay on screen after a
        // later action works.
        StatusMessage = result.Success ? string.Empty : result.Message;
    }
}
