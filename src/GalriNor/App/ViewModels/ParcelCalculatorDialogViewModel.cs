/*
 * Backs a dialog that splits a mother-lot area into parcels, with the area typed by the user or
 * read from a closed polyline. The area comes from the injected GetClosedPolylineAreaAsync
 * delegate or, when none is set, from the drawing's selection or its single closed polyline, and
 * in both cases it lands in MotherLotAreaText. Calculate reads that text and either evaluates it
 * as an arithmetic expression or divides it by a parcel count or a per-parcel area. It writes the
 * display texts and keeps a stored result. UseResult reruns Calculate and passes the stored result
 * to RequestClose, while Close passes null.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CadImport;
using ParcelImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Parcel;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace GalriNor.App.ViewModels;

/// <summary>
/// 出力済み图形の多段線面積を用いて、画地計算の面積分割計算を行う画面。
/// </summary>
public sealed class ParcelCalculatorDialogViewModel : ViewModelBase
{
    /// <summary>
    /// A closed polyline needs at least three vertices to enclose an area, so shorter ones are
    /// skipped in both polyline searches.
    /// </summary>
    private const int MinimumPolylinePointCount = 3;
    /// <summary>
    /// Taking two is enough to tell exactly one closed polyline apart from several without
    /// enumerating every entity.
    /// </summary>
    private const int MaximumCandidatePolylineCount = 2;
    /// <summary>
    /// These tokens are removed from the text before the expression is evaluated, and all other
    /// text reaches the evaluator unchanged.
    /// </summary>
    private const string SumAreaFormulaKeyword = "SUM_AREA";
    private const string MinusAreaFormulaKeyword = "MINUS_AREA";

    private readonly CadDrawing cadDesignDocument;
    private string motherLotAreaText;
    private bool isByArea;
    /// <summary>
    /// Holds the last successful calculation; Calculate resets it to null first, so a failed run
    /// leaves nothing for UseResult to return.
    /// </summary>
    private ParcelCalculatorResult? result;
    private Func<Task<double?>>? getClosedPolylineAreaAsync;
    private readonly ICommand getAreaCommand;
    private readonly ICommand calculateCommand;
    private readonly ICommand useResultCommand;
    private readonly ICommand closeCommand;

    /// <summary>
    /// 多段線の面積計算に使用する計算器
    /// </summary>
    private readonly BearingMath areaCalculator = new();

    /// <summary>
    /// 面積計算のsplit入力値と出力値
    /// </summary>
    private string numberOfParcelsText = string.Empty;
    private string areaPerParcelText = string.Empty;
    private string remainingAreaText = string.Empty;
    private string answerText = string.Empty;

    /// <summary>
    /// 計算ON/OFF
    /// </summary>
    private bool isByParcel = true;

    /// <summary>
    /// 状態表示用モーダルメッセージ
    /// </summary>
    private string statusText = string.Empty;

    /// <summary>
    /// 画地計算用のダイアログの初期値
    /// </summary>
    public ParcelCalculatorDialogViewModel(CadDrawing cadDesignDocument, string initialMotherLotAreaText = "")
    {
        this.cadDesignDocument = cadDesignDocument;
        // The field is set directly, so a prefilled formula does not clear the calculation modes
        // the way the property setter would.
        motherLotAreaText = initialMotherLotAreaText;
        getAreaCommand = new AsyncRelayCommand(GetAreaAsync);
        calculateCommand = new RelayCommand(Calculate);
        useResultCommand = new RelayCommand(UseResult);
        closeCommand = new RelayCommand(Close);
    }

    /// <summary>
    /// ダイアログを閉じる要求。null の場合は計算結果を使用しない。
    /// </summary>
    public event Action<ParcelCalculatorResult?>? RequestClose;

    /// <summary>
    /// 閉じた多段線の面積を非同期に取得する処理。
    /// </summary>
    public System.Func<Task<double?>>? GetClosedPolylineAreaAsync
    {
        get => getClosedPolylineAreaAsync;
        set => getClosedPolylineAreaAsync = value;
    }

    /// <summary>
    /// 選択された多段線の面積を取得するコマンド
    /// </summary>
    public ICommand GetAreaCommand
    {
        get => getAreaCommand;
    }

    /// <summary>
    /// 自計算するコマンド
    /// </summary>
    public ICommand CalculateCommand
    {
        get => calculateCommand;
    }

    /// <summary>
    /// 結果を採用するコマンド
    /// </summary>
    public ICommand UseResultCommand
    {
        get => useResultCommand;
    }

    /// <summary>
    /// ダイアログを閉じるコマンド
    /// </summary>
    public ICommand CloseCommand
    {
        get => closeCommand;
    }

    /// <summary>
    /// 母地面積
    /// </summary>
    public string MotherLotAreaText
    {
        get => motherLotAreaText;
        set
        {
            // Any operator character turns both split modes off, and Calculate then takes the
            // expression path; a plain number leaves the modes as they are.
            if (SetProperty(ref motherLotAreaText, value) && IsFormula(value))
            {
                IsByParcel = false;
                IsByArea = false;
            }
        }
    }

    /// <summary>
    /// 分割数
    /// </summary>
    public string NumberOfParcelsText
    {
        get => numberOfParcelsText;
        set => SetProperty(ref numberOfParcelsText, value);
    }

    /// <summary>
    /// 1 画地面積
    /// </summary>
    public string AreaPerParcelText
    {
        get => areaPerParcelText;
        set => SetProperty(ref areaPerParcelText, value);
    }

    /// <summary>
    /// 残地面積
    /// </summary>
    public string RemainingAreaText
    {
        get => remainingAreaText;
        private set => SetProperty(ref remainingAreaText, value);
    }

    /// <summary>
    /// 結果
    /// </summary>
    public string AnswerText
    {
        get => answerText;
        private set => SetProperty(ref answerText, value);
    }

    /// <summary>
    /// 分割数で計算するかどうか
    /// </summary>
    public bool IsByParcel
    {
        get => isByParcel;
        set
        {
            // Only turning a mode on clears the other one, by writing its backing field and
            // notifying it, so the two setters never call each other. Turning a mode off can leave
            // both false, and Calculate reports that as no calculation type chosen.
            if (SetProperty(ref isByParcel, value) && value)
            {
                isByArea = false;
                OnPropertyChanged(nameof(IsByArea));
            }
        }
    }

    /// <summary>
    /// 1 画地面積で計算するかどうか
    /// </summary>
    public bool IsByArea
    {
        get => isByArea;
        set
        {
            // Mirrors IsByParcel, so setting this true clears IsByParcel.
            if (SetProperty(ref isByArea, value) && value)
            {
                isByParcel = false;
                OnPropertyChanged(nameof(IsByParcel));
            }
        }
    }

    /// <summary>
    /// モーダルでユーザへステータス情報を提示するためのメッセージ
    /// </summary>
    public string StatusText
    {
        get => statusText;
        private set
        {
            // HasStatus is derived from StatusText, so it is notified only when the text actually
            // changes.
            if (SetProperty(ref statusText, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    /// <summary>
    /// モーダルでユーザへステータス情報を提示するための判定
    /// </summary>
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusText);

    /// <summary>
    /// 閉じた多段線の面積を取得して母地面積に設定
    /// </summary>
    private async Task GetAreaAsync()
    {
        // Without an injected area provider, the area is read synchronously from the drawing
        // instead.
        if (GetClosedPolylineAreaAsync == null)
        {
            GetSelectedPolylineArea();
            return;
        }

        try
        {
            var area = await GetClosedPolylineAreaAsync();
            // A null, zero or negative area counts as no result, and the existing
            // MotherLotAreaText is kept.
            if (area != null && area.Value > 0)
            {
                // F3 text of a positive number contains no operator characters, so this assignment
                // never switches the dialog into expression mode.
                MotherLotAreaText = FormatNumber(area.Value);
                StatusText = "面積演算子を選択してください。";
                return;
            }

            StatusText = "有効な面積を取得できませんでした。";
        }
        catch (Exception exception)
        {
            // Any failure of the provider is shown as status and is not rethrown to the command.
            StatusText = $"面積取得エラー: {exception.Message}";
        }
    }

    /// <summary>
    /// 選択図形から面積を取得
    /// </summary>
    private void GetSelectedPolylineArea()
    {
        // A selected closed polyline takes priority; if several qualify, the first in selection
        // order is used.
        var polyline = cadDesignDocument.Selection.SelectedEntities
            .OfType<ScPolyline>()
            .FirstOrDefault(item => item.IsClosed && item.Vertices.Count >= MinimumPolylinePointCount);

        if (polyline == null)
        {
            // With nothing suitable selected, the drawing is used only when it holds exactly one
            // qualifying closed polyline; zero, or two and more, leave polyline null.
            var closedPolylines = cadDesignDocument.Entities
                .OfType<ScPolyline>()
                .Where(item => item.IsClosed && item.Vertices.Count >= MinimumPolylinePointCount)
                .Take(MaximumCandidatePolylineCount)
                .ToList();
            polyline = closedPolylines.Count == 1 ? closedPolylines[0] : null;
        }

        if (polyline == null)
        {
            StatusText = "閉じた多段線を1本選択してください。";
            return;
        }

        // Math.Abs makes the area non-negative whatever sign ComputeSignedArea returns for this
        // vertex order.
        var area = Math.Abs(areaCalculator.ComputeSignedArea(polyline.Vertices));
        MotherLotAreaText = FormatNumber(area);
        StatusText = "面積演算子を選択してください。";
    }

    /// <summary>
    /// 自計算 or 地計算を実施
    /// </summary>
    private void Calculate()
    {
        result = null;
        try
        {
            // Expression text is checked before the number parse, which would otherwise reject it.
            if (IsFormula(MotherLotAreaText))
            {
                CalculateFormulaResult();
                return;
            }

            // Clears an earlier expression answer so that it is not shown next to a split result.
            AnswerText = string.Empty;
            // Input errors are thrown as FormatException so that their message reaches StatusText
            // through the catch below.
            if (!TryParsePositiveNumber(MotherLotAreaText, out var motherLotArea))
            {
                throw new FormatException("母地面積は正の数で入力してください。");
            }

            if (IsByParcel)
            {
                CalculateByParcel(motherLotArea);
            }
            else if (IsByArea)
            {
                CalculateByArea(motherLotArea);
            }
            else
            {
                StatusText = "計算の種類を選択してください。";
            }
        }
        catch (FormatException exception)
        {
            StatusText = exception.Message;
        }
        catch (DivideByZeroException)
        {
            // A division by zero is reported as an expression still being typed, not as an error.
            StatusText = "演算子の入力中です。";
        }
        catch (Exception exception)
        {
            StatusText = $"計算でエラー: {exception.Message}";
        }
    }

    /// <summary>
    /// 計算
    /// </summary>
    private void CalculateFormulaResult()
    {
        // Example: "100+50*2" evaluates to 200 and is shown as "200.000"; only ArithmeticAnswer is
        // set in the result.
        var answer = EvaluateNumericExpression(MotherLotAreaText);
        AnswerText = FormatNumber(answer);
        RemainingAreaText = string.Empty;
        result = new ParcelCalculatorResult(answer, null, null, null);
        StatusText = "計算できました。";
    }

    /// <summary>
    /// 分割する計算
    /// </summary>
    private void CalculateByParcel(double motherLotArea)
    {
        // The count must be a plain invariant-culture integer of at least 1, so "0", "-2" and
        // "2.5" all fail.
        if (!int.TryParse(
            NumberOfParcelsText.Trim(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var numberOfParcels) || numberOfParcels <= 0)
        {
            throw new FormatException("分割数は1以上の整数で入力してください。");
        }

        // Example: 1000 split into 3 parcels gives 333.333… per parcel, and AreaPerParcelText is
        // overwritten with "333.333".
        var areaPerParcel = motherLotArea / numberOfParcels;
        AreaPerParcelText = FormatNumber(areaPerParcel);
        // The remainder uses the unrounded share, so it comes out at or near zero, not the 0.001
        // that the displayed 333.333 would suggest.
        var remainingArea = CalculateRemainingArea(motherLotArea, areaPerParcel, numberOfParcels);
        result = new ParcelCalculatorResult(null, areaPerParcel, numberOfParcels, remainingArea);
        StatusText = "計算できました。";
    }

    /// <summary>
    /// 1坪あたり面積で割る計算
    /// </summary>
    private void CalculateByArea(double motherLotArea)
    {
        if (!TryParsePositiveNumber(AreaPerParcelText, out var areaPerParcel))
        {
            throw new FormatException("1坪あたり面積は正の数で入力してください。");
        }

        // Only whole parcels count: 1000 at 300 each gives Floor(3.33) = 3, and a per-parcel area
        // larger than the mother lot gives 0 parcels.
        var numberOfParcels = (int)Math.Floor(motherLotArea / areaPerParcel);
        NumberOfParcelsText = numberOfParcels.ToString(CultureInfo.InvariantCulture);
        // Continuing the example, the remainder is 1000 − 300 × 3 = 100.
        var remainingArea = CalculateRemainingArea(motherLotArea, areaPerParcel, numberOfParcels);
        result = new ParcelCalculatorResult(null, areaPerParcel, numberOfParcels, remainingArea);
        StatusText = "計算できました。";
    }

    /// <summary>
    /// 分割計算の余した面積を計算したもの
    /// </summary>
    private double CalculateRemainingArea(double motherLotArea, double areaPerParcel, int numberOfParcels)
    {
        // Writes RemainingAreaText as a side effect, so both split paths update the display
        // through this method.
        var remainingArea = motherLotArea - (areaPerParcel * numberOfParcels);
        RemainingAreaText = FormatNumber(remainingArea);
        return remainingArea;
    }

    /// <summary>
    /// 結果を用いてダイアログを閉じる
    /// </summary>
    private void UseResult()
    {
        // The result is always recalculated from the current inputs; a failed calculation
        // leaves no stored result.
        Calculate();

        // result is non-null only if that run reached one of the three success paths.
        if (result == null)
        {
            StatusText = "計算結果がありません。";
            return;
        }

        // A non-null argument tells the listener to adopt the result; Close raises the same event
        // with null.
        RequestClose?.Invoke(result);
    }

    /// <summary>
    /// 数値式かの判定
    /// </summary>
    private static bool IsFormula(string text)
    {
        // One '+', '-', '*', '/' or parenthesis anywhere is enough, so a leading minus sign or an
        // exponent such as "1e-3" also sends the text to expression evaluation.
        return !string.IsNullOrWhiteSpace(text)
            && text.Any(character =>
                character is '+' or '-' or '*' or '/' or '(' or ')');
    }

    /// <summary>
    /// 数値式を評価
    /// </summary>
    private static double EvaluateNumericExpression(string expression)
    {
        // Ordinal replacement is case-sensitive, so lowercase forms of the keywords stay in the
        // text and reach the evaluator.
        var sanitizedExpression = expression
            .Replace(SumAreaFormulaKeyword, string.Empty, StringComparison.Ordinal)
            .Replace(MinusAreaFormulaKeyword, string.Empty, StringComparison.Ordinal);

        // DataTable.Compute evaluates the text with the DataColumn expression syntax; passing a
        // null filter means no rows are involved.
        using var table = new DataTable();
        var result = table.Compute(sanitizedExpression, null);
        // Compute can return integer, decimal or double values, and Convert turns any of them into
        // a double; an empty result becomes a FormatException like the other input errors.
        return result == DBNull.Value || result == null
            ? throw new FormatException("計算式を解釈できませんでした。")
            : Convert.ToDouble(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 数字に変換可能かの判定
    /// </summary>
    private static bool TryParsePositiveNumber(string text, out double result)
    {
        // In invariant culture "1,234.5" parses as 1234.5 and "1.5E2" as 150, while zero and
        // negatives fail the result > 0 check.
        return double.TryParse(
            text.Trim(),
            NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign
            | NumberStyles.AllowDecimalPoint
            | NumberStyles.AllowThousands
            | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out result) && result > 0;
    }

    /// <summary>
    /// 数値を表示用の文字列に整形
    /// </summary>
    private static string FormatNumber(double value)
    {
        // Uses three fixed decimals with a dot separator, e.g. 12.5 becomes "12.500", which
        // matches the invariant parsing above.
        return value.ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 多段線取得（非同期）のデリゲート
    /// </summary>
    private Task GetAreaAsync(object? parameter)
    {
        // These parameter-taking overloads discard the command argument and forward to the
        // parameterless method.
        return GetAreaAsync();
    }

    /// <summary>
    /// 計算のコマンド
    /// </summary>
    private void Calculate(object? parameter)
    {
        Calculate();
    }

    /// <summary>
    /// 採用するコマンド
    /// </summary>
    private void UseResult(object? parameter)
    {
        UseResult();
    }

    /// <summary>
    /// ダイアログを閉じるコマンド
    /// </summary>
    private void Close(object? parameter)
    {
        // Null means the dialog closes without a calculation result.
        RequestClose?.Invoke(null);
    }
}
