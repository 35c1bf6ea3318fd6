/*
 * Backs a dialog that imports surveyed point data from a file into a CAD drawing. The constructor
 * loads saved settings into the backing fields before any binding sees them. OK checks the path,
 * format and text height, saves the settings, parses the file and asks before a partial import. It
 * then imports, reports through the status callback and raises RequestClose with the result. The
 * Bluetooth command works as a toggle: the first press receives a file whose path feeds the same
 * OK path, and a second press cancels through a shared CancellationTokenSource. IsInputEnabled and
 * IsBluetoothReceiveInProgress control when the commands can run, and a change to either
 * re-queries the commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using App.Validation;
using CadImport;
using GalriNor.App.CAD.Models;
using GalriNor.App.Helpers;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

// 現況平面図データ取込画面の表示と値保持を担当する ViewModel
public sealed class ImportFieldDataDialogViewModel : ViewModelBase
{
    // 参照ファイル選択処理を行う関数
    private readonly Func<Task<string?>> _pickFieldDataFileAsync;

    // エラー表示処理を行う関数
    private readonly Func<string, string, Task> _showErrorDialogAsync;

    // 解析結果確認処理を行う関数
    private readonly Func<string, string, Task<bool>> _showConfirmationDialogAsync;

    // 取込先の図面
    private readonly CadDrawing _drawing;

    // 取込処理を行うサービス
    private readonly ImportFieldDataService _importService;

    // Bluetooth 受信処理を行うサービス
    private readonly FieldDataImporter _fieldDataImporter;

    // 引き継いだ画面初期値
    private readonly CadNodSidecarData? _nodData;

    // 状態表示メッセージを反映する処理
    private readonly Action<string> _appendStatusMessage;

    // 取込成功後の画面更新を依頼する処理
    private readonly Action _onSuccessfulImport;

    // 表示色候補一覧を保持する領域
    private readonly ObservableCollection<PointColorOption> _pointColors;

    // 取込形式候補一覧を保持する領域
    private readonly ObservableCollection<string> _formats = ["SIMA", "MDM", "CSV", "KOKI", "GEOADM"];

    // 選択中の形式文字列を保持する領域
    private string? _selectedFormat;

    // 選択中の表示色を保持する領域
    private PointColorOption? _selectedPointColor;

    // 3D データ取込フラグを保持する領域
    private bool _is3D;

    // ライン作成フラグを保持する領域
    private bool _createLineworks;

    // ポイントを円で表示するフラグを保持する領域
    private bool _isCircleObject;

    // 参照ファイルパスを保持する領域
    private string _fieldDataPath = string.Empty;

    // 文字高を保持する領域
    private string _textHeight = "2.0";

    // 入力操作の有効状態を保持する領域
    private bool _isInputEnabled = true;

    // Bluetooth 受信中フラグを保持する領域
    private bool _isBluetoothReceiveInProgress;

    // Bluetooth 受信ボタン文言を保持する領域
    private string _receiveBluetoothButtonText = "読み込み";

    // Bluetooth 受信状態表示文言を保持する領域
    private string? _bluetoothReceiveStatus = string.Empty;

    // Bluetooth 受信状態表示表示中フラグを保持する領域
    private bool _isBluetoothReceiveStatusVisible;

    // Bluetooth 受信中断用のトークンソースを保持する領域
    private CancellationTokenSource? _bluetoothReceiveCancellationTokenSource;

    // ダイアログクローズ要求を通知するイベント
    public event Action<ImportFieldDataDialogResult?>? RequestClose;

    // 既定の確認処理と新しい図面で初期化する処理
    public ImportFieldDataDialogViewModel(
        Func<Task<string?>> pickFieldDataFileAsync,
        Func<string, string, Task> showErrorDialogAsync)
        : this(
            pickFieldDataFileAsync,
            showErrorDialogAsync,
            (title, message) => Task.FromResult(true),
            new CadDrawing(),
            _ => { },
            () => { })
    {
    }

    // 初期化処理として値の初期化とコマンドを設定する処理
    public ImportFieldDataDialogViewModel(
        Func<Task<string?>> pickFieldDataFileAsync,
        Func<string, string, Task> showErrorDialogAsync,
        Func<string, string, Task<bool>> showConfirmationDialogAsync,
        CadDrawing drawing,
        Action<string> appendStatusMessage,
        Action onSuccessfulImport,
        CadNodSidecarData? nodData = null,
        ImportFieldDataService? importService = null,
        FieldDataImporter? bluetoothReceiveService = null)
    {
        _pickFieldDataFileAsync = pickFieldDataFileAsync;
        _showErrorDialogAsync = showErrorDialogAsync;
        _showConfirmationDialogAsync = showConfirmationDialogAsync;
        _drawing = drawing;
        _nodData = nodData;
        _appendStatusMessage = appendStatusMessage;
        _onSuccessfulImport = onSuccessfulImport;
        // When the caller passes no service or importer, each one is built here with a null
        // argument, so the view model always holds a non-null instance of both.
        _importService = importService ?? new ImportFieldDataService(null);
        _fieldDataImporter = bluetoothReceiveService ?? new FieldDataImporter(null);
        _pointColors =
        [
            new PointColorOption(1, "1 - 赤"),
            new PointColorOption(2, "2 - 黄"),
            new PointColorOption(3, "3 - 緑"),
            new PointColorOption(4, "4 - 青緑"),
            new PointColorOption(5, "5 - 紫"),
            new PointColorOption(6, "6 - 青"),
            new PointColorOption(7, "7 - 黒")
        ];

        // Settings are applied before the commands exist, and ApplySettings writes backing fields
        // directly, so no PropertyChanged or CanExecuteChanged is raised during construction.
        ApplySettings(_importService.LoadSettings());

        BrowseCommand = new AsyncRelayCommand(_ => BrowseAsync(), _ => IsInputEnabled);
        // Its can-execute predicate always returns true, so the button stays clickable during a
        // receive; that is how a second press reaches the cancel branch in ReceiveBluetoothAsync.
        ReceiveBluetoothCommand = new AsyncRelayCommand(_ => ReceiveBluetoothAsync(), _ => true, _ => IsBluetoothReceiveInProgress);
        OkCommand = new AsyncRelayCommand(_ => ExecuteOkAsync());
        CloseCommand = new RelayCommand(_ => ExecuteCancel());
    }

    // 形式候補一覧を返す処理
    public ObservableCollection<string> Formats => _formats;

    // 色候補一覧を返す処理
    public ObservableCollection<PointColorOption> PointColors => _pointColors;

    // 参照ボタンのコマンド
    public ICommand BrowseCommand { get; }

    // Bluetooth 受信ボタンのコマンド
    public ICommand ReceiveBluetoothCommand { get; }

    // OK ボタンのコマンド
    public ICommand OkCommand { get; }

    // 閉じる要求を通知する処理
    public ICommand CloseCommand { get; }

    // 参照ファイルパスを返す処理
    public string FieldDataPath
    {
        get => _fieldDataPath;
        set => SetProperty(ref _fieldDataPath, value, nameof(FieldDataPath));
    }

    // 選択中の形式文字列を返す処理
    public string? SelectedFormat
    {
        get => _selectedFormat;
        set => SetProperty(ref _selectedFormat, value, nameof(SelectedFormat));
    }

    // 文字高文字列を返す処理
    public string TextHeight
    {
        get => _textHeight;
        set => SetProperty(ref _textHeight, value, nameof(TextHeight));
    }

    // 2D データ取込フラグを返す処理
    public bool Is2D
    {
        get => !_is3D;
        // Only a true assignment has an effect; a false is ignored, and the flag is cleared when
        // the paired Is3D is set to true, with Set3D raising change notices for both names.
        set
        {
            if (value)
            {
                Set3D(false);
            }
        }
    }

    // 3D データ取込フラグを返す処理
    public bool Is3D
    {
        get => _is3D;
        set
        {
            if (value)
            {
                Set3D(true);
            }
        }
    }

    // 点オブジェクト選択を返す処理
    public bool IsPointObject
    {
        get => !_isCircleObject;
        // Follows the same pattern as Is2D: only true assignments act, and the inverse flag
        // IsCircleObject is notified together with this one.
        set
        {
            if (value)
            {
                SetObjectType(false);
            }
        }
    }

    // ポイント円直径オブジェクト選択を返す処理
    public bool IsCircleObject
    {
        get => _isCircleObject;
        set
        {
            if (value)
            {
                SetObjectType(true);
            }
        }
    }

    // ライン作成有無を返す処理
    public bool CreateLineworks
    {
        get => _createLineworks;
        set => SetProperty(ref _createLineworks, value, nameof(CreateLineworks));
    }

    // 選択中の表示色を返す処理
    public PointColorOption? SelectedPointColor
    {
        get => _selectedPointColor;
        set => SetProperty(ref _selectedPointColor, value, nameof(SelectedPointColor));
    }

    // 入力操作の有効状態を返す処理
    public bool IsInputEnabled
    {
        get => _isInputEnabled;
        private set
        {
            // SetProperty reports whether the value actually changed, so command states are
            // re-queried only on a real transition.
            if (SetProperty(ref _isInputEnabled, value, nameof(IsInputEnabled)))
            {
                RaiseCommandStates();
            }
        }
    }

    // Bluetooth 受信中かを返す処理
    public bool IsBluetoothReceiveInProgress
    {
        get => _isBluetoothReceiveInProgress;
        private set
        {
            if (SetProperty(ref _isBluetoothReceiveInProgress, value, nameof(IsBluetoothReceiveInProgress)))
            {
                RaiseCommandStates();
            }
        }
    }

    // Bluetooth 受信ボタン文言を返す処理
    public string ReceiveBluetoothButtonText
    {
        get => _receiveBluetoothButtonText;
        private set => SetProperty(ref _receiveBluetoothButtonText, value, nameof(ReceiveBluetoothButtonText));
    }

    // Bluetooth 受信状態表示文言を返す処理
    public string? BluetoothReceiveStatusText
    {
        get => _bluetoothReceiveStatus;
        private set => SetProperty(ref _bluetoothReceiveStatus, value, nameof(BluetoothReceiveStatusText));
    }

    // Bluetooth 受信状態表示表示中かを返す処理
    public bool IsBluetoothReceiveStatusVisible
    {
        get => _isBluetoothReceiveStatusVisible;
        private set => SetProperty(ref _isBluetoothReceiveStatusVisible, value, nameof(IsBluetoothReceiveStatusVisible));
    }

    // 参照ボタン押下時にファイル選択ダイアログを開く処理
    private async Task BrowseAsync()
    {
        string? path = await _pickFieldDataFileAsync();
        // A cancelled or blank pick leaves the previous path in place rather than clearing it.
        if (!string.IsNullOrWhiteSpace(path))
        {
            FieldDataPath = path;
        }
    }

    // OK 押下時にサービス経由で取込処理を実行する処理
    private async Task ExecuteOkAsync()
    {
        // The checks run in order, and each failure shows one error and returns before any
        // settings are saved or the file is read.
        if (string.IsNullOrWhiteSpace(FieldDataPath))
        {
            await _showErrorDialogAsync("現況平面図データ取込", "ファイル名が指定されていません。");
            return;
        }

        if (!File.Exists(FieldDataPath))
        {
            await _showErrorDialogAsync("現況平面図データ取込", "指定されたファイルが見つかりません。");
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedFormat))
        {
            await _showErrorDialogAsync("現況平面図データ取込", "取込形式を選択してください。");
            return;
        }

        // The text height must parse and be strictly positive. For example, "0" and "-1.5" are
        // rejected, while "2.5" parses through the invariant fallback even under a culture that
        // uses a comma decimal.
        if (!TryParseDouble(TextHeight, out double parsedTextHeight) || parsedTextHeight <= 0)
        {
            await _showErrorDialogAsync("現況平面図データ取込", "文字高には正の数値を入力してください。");
            return;
        }

        ImportFieldDataOptions options = CreateImportFieldDataOptions(parsedTextHeight);
        // Settings are saved before parsing, so the chosen options and folder are remembered even
        // when the parse or import below fails.
        _importService.SaveSettings(CreateImportFieldDataSettings(options));

        try
        {
            ImportFieldDataParseResult parseResult = _importService.ParseFile(options.FilePath, options.Format);
            // When there are errors and no points, the import stops. Otherwise the user is shown
            // at most the first 10 error lines plus the counts. For example, 15 errors and 40
            // points give "解析エラー 15件", ten lines, then "解析成功 40点".
            if (parseResult.Errors.Count > 0)
            {
                string errorMessage = "解析エラー " + parseResult.Errors.Count.ToString(CultureInfo.InvariantCulture)
                    + "件\n" + string.Join("\n", parseResult.Errors.Take(10));
                if (parseResult.Points.Count <= 0)
                {
                    await _showErrorDialogAsync("現況平面図データ取込", errorMessage);
                    return;
                }

                errorMessage += "\n解析成功 " + parseResult.Points.Count.ToString(CultureInfo.InvariantCulture)
                    + "点\n\n「OK」で先頭から解析できたデータだけ取り込みます。\n「キャンセル」で取込を中止します。";

                bool continueImport = await _showConfirmationDialogAsync("現況平面図データ取込 - 確認", errorMessage);
                if (!continueImport)
                {
                    return;
                }
            }

            // The drawing and the validated options are handed to the service. If HasData is
            // false, an error is shown and the dialog stays open without RequestClose.
            ImportFieldDataExecutionResult executionResult = _importService.ImportPoints(_drawing, options);
            if (!executionResult.HasData)
            {
                await _showErrorDialogAsync("現況平面図データ取込", "取込できるデータがありません。\nファイル内容を確認してください。");
                return;
            }

            // Circle display is recognised by ObjectType equal to FieldDataObjectType.Exported.
            // CreateImportFieldDataSettings uses the same test when mapping back to the stored
            // object type.
            string modeName = executionResult.ObjectType == FieldDataObjectType.Exported
                ? "ポイント円直径"
                : "ポイント";
            // The status log receives the point count and a summary line, and a linework line only
            // when at least one line was created.
            _appendStatusMessage("データ読み込み " + executionResult.ParsedPointCount);
            _appendStatusMessage("現況平面図データ取込完了：" + executionResult.ParsedPointCount + "点 / " + modeName + " / " + (executionResult.Is3D ? "3D" : "2D"));
            if (executionResult.CreatedLineworkCount > 0)
            {
                _appendStatusMessage("ライン作成 " + executionResult.CreatedLineworkCount + "本");
            }

            // The success callback runs first. The completion message then goes through the
            // error-dialog callback, used here as a plain message box, and only after it returns
            // is the dialog closed with the execution result.
            _onSuccessfulImport();
            await _showErrorDialogAsync(
                "現況平面図データ取込",
                $"{executionResult.ParsedPointCount}点のデータを取込みました。\n{modeName} / {(executionResult.Is3D ? "3D" : "2D")}");
            RequestClose?.Invoke(new ImportFieldDataDialogResult(executionResult));
        }
        catch (Exception ex)
        {
            // Any exception from parsing or importing is logged and shown, and the dialog stays
            // open; the settings saved above are kept.
            _appendStatusMessage("現況平面図データ取込失敗：" + ex.Message);
            await _showErrorDialogAsync("現況平面図データ取込", "現況平面図データの取込に失敗しました。\n" + ex.Message);
        }
    }

    // Bluetooth 受信処理として測量データを受信して画面へ反映する処理
    private async Task ReceiveBluetoothAsync()
    {
        // A press while a receive is running only requests cancellation; the running call's
        // finally block resets the UI.
        if (IsBluetoothReceiveInProgress)
        {
            CancelBluetoothReceive();
            return;
        }

        var cancellationTokenSource = new CancellationTokenSource();
        // The source is kept in a field so that CancelBluetoothReceive and ExecuteCancel can reach
        // it from other commands.
        _bluetoothReceiveCancellationTokenSource = cancellationTokenSource;

        try
        {
            IsBluetoothReceiveInProgress = true;
            IsInputEnabled = false;
            ReceiveBluetoothButtonText = "取消";
            BluetoothReceiveStatusText = "SP-PPP10Rから受信中... もう一度押すと中断します";
            IsBluetoothReceiveStatusVisible = true;
            _appendStatusMessage("Bluetooth受信処理開始");
            // The current FieldDataPath is passed to the importer, and its token is the one
            // cancelled by a second press or by closing the dialog.
            var receiveResult = await _fieldDataImporter.ImportAsync(FieldDataPath, cancellationTokenSource.Token);
            // A failed receive, or a success without a file path, shows the importer's own message
            // and ends the receive.
            if (!receiveResult.Success || string.IsNullOrWhiteSpace(receiveResult.FilePath))
            {
                await _showErrorDialogAsync("現況平面図データ取込", receiveResult.Message);
                return;
            }

            FieldDataPath = receiveResult.FilePath;
            // This uses the parameterless overload, which tolerates an invalid text height, so the
            // received file's folder is stored even if the later validation in ExecuteOkAsync
            // rejects the input.
            _importService.SaveSettings(CreateImportFieldDataSettings());

            if (OperatingSystem.IsAndroid())
            {
                // Android では確認ダイアログを挟まず取込処理を開始する
                await ExecuteOkAsync();
                return;
            }

            bool start = await _showConfirmationDialogAsync(
                "現況平面図データ取込",
                $"受信した {Path.GetFileName(receiveResult.FilePath)} を取込み処理します。よろしいですか？"
            );
            // Declining closes the whole dialog with a null result instead of returning to it.
            if (!start)
            {
                RequestClose?.Invoke(null);
                return;
            }

            // The import runs inside this try, so the receiving state and the disabled input stay
            // in effect until the import has finished.
            await ExecuteOkAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged, with no dialog, and the finally block still restores
            // the idle state.
            _appendStatusMessage("Bluetooth受信処理中断");
        }
        catch (Exception ex)
        {
            await _showErrorDialogAsync("現況平面図データ取込", $"受信処理中にエラーが発生しました。\n{ex.Message}");
        }
        finally
        {
            // The field is cleared only when it still refers to this call's source, so any other
            // source stored there is left alone.
            if (ReferenceEquals(_bluetoothReceiveCancellationTokenSource, cancellationTokenSource))
            {
                _bluetoothReceiveCancellationTokenSource = null;
            }

            // After disposal, every receive-related property is set back to its idle value,
            // whichever way the try block ended.
            cancellationTokenSource.Dispose();
            IsBluetoothReceiveInProgress = false;
            IsInputEnabled = true;
            IsBluetoothReceiveStatusVisible = false;
            BluetoothReceiveStatusText = string.Empty;
            ReceiveBluetoothButtonText = "読み込み";
        }
    }

    // Bluetooth 受信中断要求を発行する処理
    private void CancelBluetoothReceive()
    {
        // Cancel only signals the token; the labels change at once to show the request, and the
        // receive task's finally block restores them.
        ReceiveBluetoothButtonText = "中断中";
        BluetoothReceiveStatusText = "受信を中断しています...";
        _bluetoothReceiveCancellationTokenSource?.Cancel();
    }

    // 閉じる要求を通知する処理
    private void ExecuteCancel()
    {
        // Closing cancels a running receive first; a null result tells the listener that nothing
        // was imported.
        _bluetoothReceiveCancellationTokenSource?.Cancel();
        RequestClose?.Invoke(null);
    }

    /// <summary>
    /// Setting the current value again does nothing. A change raises both Is2D and Is3D, because
    /// each is derived from the one field.
    /// </summary>
    private void Set3D(bool value)
    {
        if (_is3D == value)
        {
            return;
        }

        _is3D = value;
        OnPropertyChanged(nameof(Is2D));
        OnPropertyChanged(nameof(Is3D));
    }

    /// <summary>
    /// Works like Set3D for the point and circle pair: both derived properties are notified from
    /// the single _isCircleObject field.
    /// </summary>
    private void SetObjectType(bool value)
    {
        if (_isCircleObject == value)
        {
            return;
        }

        _isCircleObject = value;
        OnPropertyChanged(nameof(IsPointObject));
        OnPropertyChanged(nameof(IsCircleObject));
    }

    private void ApplySettings(ImportFieldDataSettings settings)
    {
        // The stored format is matched without case and without surrounding spaces, so " mdm "
        // selects "MDM"; an unknown value falls back to the first entry, "SIMA".
        _selectedFormat = _formats.FirstOrDefault(f => string.Equals(f.Trim(), settings.Format.Trim(), StringComparison.OrdinalIgnoreCase)) ?? _formats[0];
        _is3D = settings.Is3D;
        _createLineworks = settings.CreateLineworks;
        // Circle display is chosen only when the stored object type equals CircleObjectType,
        // ignoring case; any other value gives point display.
        _isCircleObject = string.Equals(settings.ObjectType, FieldDataPoint.CircleObjectType, StringComparison.OrdinalIgnoreCase);
        // Invariant formatting keeps a dot decimal, for example "2.5", which TryParseDouble
        // accepts through its invariant fallback whatever the current culture is.
        _textHeight = settings.TextHeight.ToString(CultureInfo.InvariantCulture);
        // A stored color index with no matching option falls back to option 7.
        _selectedPointColor = _pointColors.FirstOrDefault(p => p.Index == settings.PointColorIndex) ?? _pointColors.First(p => p.Index == 7);
        string? folder = ImportFieldDataService.NormalizeFolderPath(settings.LastFolderPath);
        // The path box starts at the last folder, or empty. OK's File.Exists check fails on a
        // folder until a file is picked.
        _fieldDataPath = folder ?? string.Empty;
    }

    private ImportFieldDataOptions CreateImportFieldDataOptions(double textHeight)
    {
        // The path and format are trimmed; a null format becomes "SIMA" and a missing color
        // becomes 7, matching the fallbacks in ApplySettings.
        string path = FieldDataPath.Trim();
        string? format = SelectedFormat?.Trim() ?? "SIMA";
        double parsedTextHeight = textHeight;
        int objectMode = IsCircleObject ? 1 : 0;
        short color = SelectedPointColor?.Index ?? 7;
        // objectMode 1 for circle and 0 for point is cast straight to FieldDataObjectType, so the
        // numeric values of that enum must stay aligned with this mapping.
        return new ImportFieldDataOptions(path, format, parsedTextHeight, (FieldDataObjectType)objectMode, color, Is3D, CreateLineworks, GetImportMode(), _nodData);
    }

    /// <summary>
    /// Builds the stored settings from validated options. The folder comes from the options' file
    /// path through NormalizeFolderPath, and an empty string is stored when that returns null.
    /// </summary>
    private ImportFieldDataSettings CreateImportFieldDataSettings(ImportFieldDataOptions request)
    {
        return new ImportFieldDataSettings
        {
            Format = request.Format,
            Is3D = request.Is3D,
            TextHeight = request.TextHeight,
            CreateLineworks = request.CreateLineworks,
            ObjectType = request.ObjectType == FieldDataObjectType.Exported ? FieldDataPoint.CircleObjectType : FieldDataPoint.PointObjectType,
            PointColorIndex = request.PointColorIndex,
            LastFolderPath = ImportFieldDataService.NormalizeFolderPath(request.FilePath) ?? string.Empty
        };
    }

    /// <summary>
    /// Builds settings straight from the current view state, for use where no validated options
    /// exist yet, as after a Bluetooth receive.
    /// </summary>
    private ImportFieldDataSettings CreateImportFieldDataSettings()
    {
        // An unparsable or non-positive height falls back to 2.0; for example, "abc" or "0" is
        // stored as 2.0.
        double textHeight = TryParseDouble(TextHeight, out double parsedTextHeight) && parsedTextHeight > 0 ? parsedTextHeight : 2.0;
        var settings = new ImportFieldDataSettings
        {
            Format = SelectedFormat?.Trim() ?? "SIMA",
            Is3D = Is3D,
            TextHeight = textHeight,
            CreateLineworks = CreateLineworks,
            ObjectType = IsCircleObject ? FieldDataPoint.CircleObjectType : FieldDataPoint.PointObjectType,
            PointColorIndex = SelectedPointColor?.Index ?? 7,
            LastFolderPath = ImportFieldDataService.NormalizeFolderPath(FieldDataPath) ?? string.Empty
        };
        return settings;
    }

    private static bool TryParseDouble(string value, out double result)
    {
        // The current culture is tried first with Float, then the invariant culture with Any. That
        // also allows group separators, so "1,000" gives 1000 on the fallback.
        value = value.Trim();
        return double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result)
            || double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
    }

    private int GetImportMode()
    {
        // Always the constant 3, which goes into every ImportFieldDataOptions built here.
        return 3;
    }

    /// <summary>
    /// Only the two async commands are re-queried, since OK and Close were created without a
    /// can-execute condition.
    /// </summary>
    private void RaiseCommandStates()
    {
        (BrowseCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ReceiveBluetoothCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}
