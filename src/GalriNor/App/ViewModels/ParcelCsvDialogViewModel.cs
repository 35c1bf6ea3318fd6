/*
 * Drives the dialog that chooses where the parcel CSV is written. Browse awaits the injected
 * picker and copies a non-blank answer into FilePath, whose setter requeries the Create command.
 * Create cleans the path, checks it, and closes the dialog with a ParcelCsvDialogResult built from
 * that path, while Cancel closes it with null. RequireExistingCsvFileForCreate makes both the
 * enabled check and the execution check demand an existing file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Parcel;

namespace GalriNor.App.ViewModels;

/// <summary>
/// 図形出力時に衆Parcelテーブルをcsvで作成するかのダイアログ
/// </summary>
public sealed class ParcelCsvDialogViewModel : ViewModelBase
{
    private readonly Func<Task<string>> pickCsvFileAsync;
    private string filePath = string.Empty;
    private string statusText = "作成場所を指定して実行を押してください。";
    private readonly ICommand browseCommand;
    private readonly ICommand createCommand;
    private readonly ICommand cancelCommand;
    /// <summary>
    /// When false, creation needs only a non-empty path, and CreateNew makes no existence check.
    /// </summary>
    private bool requireExistingCsvFileForCreate;

    public ParcelCsvDialogViewModel(Func<Task<string>> pickCsvFileAsync)
    {
        this.pickCsvFileAsync = pickCsvFileAsync;
        browseCommand = new RelayCommand(BrowseAsync);
        // Create starts disabled while FilePath is empty, because CanCreateNew rejects blank
        // paths.
        createCommand = new RelayCommand(CreateNew, (Predicate<object?>)CanCreateNew);
        cancelCommand = new RelayCommand(Close);
    }

    /// <summary>
    /// ダイアログを閉じる時の処理。
    /// null が渡された場合は後続処理を中断する。
    /// </summary>
    public event Action<ParcelCsvDialogResult?>? RequestClose;

    /// <summary>
    /// csvの再選択コマンド
    /// </summary>
    public System.Windows.Input.ICommand BrowseCommand
    {
        get => browseCommand;
    }

    /// <summary>
    /// 実行コマンド
    /// </summary>
    public System.Windows.Input.ICommand CreateCommand
    {
        get => createCommand;
    }

    /// <summary>
    /// キャンセルコマンド
    /// </summary>
    public System.Windows.Input.ICommand CancelCommand
    {
        get => cancelCommand;
    }

    /// <summary>
    /// 作成時に既存のcsvファイルを必須とする場合true
    /// </summary>
    public bool RequireExistingCsvFileForCreate
    {
        get => requireExistingCsvFileForCreate;
        set => requireExistingCsvFileForCreate = value;
    }

    /// <summary>
    /// ファイルパス
    /// </summary>
    public string FilePath
    {
        get => filePath;
        set
        {
            // Null is stored as empty so that the Trim calls in CreateNew and CanCreateNew never
            // see null.
            var normalizedValue = value ?? string.Empty;
            // Only a real change requeries the Create command; changing
            // RequireExistingCsvFileForCreate does not requery it.
            if (SetProperty(ref filePath, normalizedValue))
            {
                (createCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// ステータス文
    /// </summary>
    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value ?? string.Empty);
    }

    /// <summary>
    /// csvファイルの再選択
    /// </summary>
    private async Task BrowseAsync()
    {
        try
        {
            var selectedPath = await pickCsvFileAsync();
            // A cancelled or blank pick returns early and keeps the previous path and status.
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return;
            }

            FilePath = selectedPath;
            StatusText = "選択を維持したまま実行を押してください。";
        }
        catch (Exception exception)
        {
                // Picker failures end up in StatusText, so the task discarded by the command
                // wrapper does not carry the exception.
                StatusText = $"csvファイルの選択に失敗しました。{exception.Message}";
        }
    }

    /// <summary>
    /// csvを作成する場所を選択したらダイアログを閉じる動作
    /// </summary>
    private void CreateNew()
    {
        // Whitespace is trimmed first and surrounding quotes second, so a pasted " \"out.csv\" "
        // becomes out.csv.
        var filePath = FilePath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(filePath))
        {
            StatusText = "csvファイルの保存場所を選択してください。";
            return;
        }

        // An existing file is required here only when RequireExistingCsvFileForCreate is true.
        if (RequireExistingCsvFileForCreate && !File.Exists(filePath))
        {
            StatusText = "選択したcsvファイルが見つかりません。";
            return;
        }

        // Only the path text is checked here; this class neither opens nor creates the file.
        RequestClose?.Invoke(new ParcelCsvDialogResult(filePath));
    }

    /// <summary>
    /// 作成を実行可能かどうかの判定
    /// </summary>
    private bool CanCreateNew()
    {
        // Uses the same cleaning as CreateNew, so the enabled state is judged on the path that
        // Create would submit.
        var filePath = FilePath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // When an existing file is required, the path must also end in .csv in any letter case;
        // otherwise any non-blank path enables Create.
        return !RequireExistingCsvFileForCreate
            || (File.Exists(filePath)
                && string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 処理を実行可能かの判定
    /// </summary>
    private bool CanCreateNew(object? parameter)
    {
        // Fits the check to the command's Predicate<object?> form and ignores the argument.
        return CanCreateNew();
    }

    /// <summary>
    /// 実行コマンド
    /// </summary>
    private void CreateNew(object? parameter)
    {
        CreateNew();
    }

    /// <summary>
    /// 参照コマンド
    /// </summary>
    private void BrowseAsync(object? parameter)
    {
        // Starts the browse without awaiting it; errors are caught inside BrowseAsync.
        _ = BrowseAsync();
    }

    /// <summary>
    /// ダイアログを閉じるコマンド
    /// </summary>
    private void Close(object? parameter)
    {
        RequestClose?.Invoke(null);
    }
}
