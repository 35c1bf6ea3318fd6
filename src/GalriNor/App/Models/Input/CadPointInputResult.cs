/*
 * Carries the outcome of one CAD point prompt; each static factory fills exactly the fields its
 * case needs and leaves the rest at default, zero or empty, so callers branch on Kind and read
 * only the matching field (Point, Distance, Keyword or ErrorMessage).
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Models.Input;

/// <summary>
/// CAD上の点入力処理の結果を表します。
/// </summary>
public readonly record struct CadPointInputResult(
    bool Success,
    ScPoint Point,
    string ErrorMessage,
    bool IsRelative,
    CadPointInputKind Kind,
    double Distance,
    string Keyword)
{
    /// <summary>
    /// 半絶対座標入力・TAB入力などで有効な点が確定したことを表します。
    /// </summary>
    public static CadPointInputResult ForPoint(ScPoint point)
    {
        return new CadPointInputResult(true, point, string.Empty, false, CadPointInputKind.Absolute, 0, string.Empty);
    }

    /// <summary>
    /// 相対座標入力として有効な点が確定したことを表します。
    /// </summary>
    public static CadPointInputResult ForRelativePoint(ScPoint point)
    {
        return new CadPointInputResult(true, point, string.Empty, true, CadPointInputKind.Relative, 0, string.Empty);
    }

    /// <summary>
    /// 図形選択などから取得した距離を表します。
    /// </summary>
    public static CadPointInputResult ForDistance(double distance)
    {
        // Point is default here and in the keyword, cancel and failure cases, so it is meaningful
        // only for the Absolute and Relative kinds.
        return new CadPointInputResult(true, default, string.Empty, false, CadPointInputKind.Distance, distance, string.Empty);
    }

    /// <summary>
    /// CAD内部コマンド・キーワードが確定したことを表します。
    /// </summary>
    public static CadPointInputResult ForKeyword(string keyword)
    {
        return new CadPointInputResult(true, default, string.Empty, false, CadPointInputKind.Keyword, 0, keyword);
    }

    /// <summary>
    /// 空入力でキャンセルされたことを表します。
    /// </summary>
    public static CadPointInputResult Empty()
    {
        // Success stays true even on cancel; only Failure sets it false, so Success alone cannot
        // tell a cancel from a confirmed point.
        return new CadPointInputResult(true, default, string.Empty, false, CadPointInputKind.Cancel, 0, string.Empty);
    }

    /// <summary>
    /// 入力が無効または保留中であることを表します。
    /// </summary>
    public static CadPointInputResult Failure(string errorMessage)
    {
        return new CadPointInputResult(false, default, errorMessage, false, CadPointInputKind.Invalid, 0, string.Empty);
    }
}
