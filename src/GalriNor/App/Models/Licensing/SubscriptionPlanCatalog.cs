/*
 * Defines the four standalone subscription plans in one case-insensitive map built at type
 * initialization, and resolves any plan request to one of them. Callers pass a raw ID or alias to
 * GetPlan, which first runs NormalizePlanId to map aliases onto a canonical ID and then looks the
 * plan up. Anything unrecognized resolves to the one-month plan, which is also DefaultPlan. Plans
 * is a fixed read-only snapshot of the map's values.
 */
using System.Collections.ObjectModel;
using Localization;

namespace GalriNor.App.Models.Licensing;

/// <summary>
/// スタンドアローン標準製品のライセンスに必要なプランIDやデフォルトプランを一元管理するカタログを提供します。
/// </summary>
public static class SubscriptionPlanCatalog
{
    /// <summary>ライセンス契約期間が「1ヶ月」である標準プランの定数です。</summary>
    public const string OneMonthPlanId = "standalone_1_month";
    /// <summary>ライセンス契約期間が「3ヶ月」である標準プランの定数です。</summary>
    public const string ThreeMonthsPlanId = "standalone_3_months";
    /// <summary>ライセンス契約期間が「6ヶ月」である標準プランの定数です。</summary>
    public const string SixMonthsPlanId = "standalone_6_months";
    /// <summary>ライセンス契約期間が「1年」である標準プランの定数です。</summary>
    public const string OneYearPlanId = "standalone_1_year";
    /// <summary>1ヶ月（1回契約）の料金です（円）。</summary>
    public const int OneMonthPrice = 149900;

    /// <summary>
    /// Keys are the ID constants, so DefaultPlan's indexer and GetPlan's lookup depend on every
    /// constant having an entry here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SubscriptionPlan> PlanMap =
        new Dictionary<string, SubscriptionPlan>(StringComparer.OrdinalIgnoreCase)
        {
            [OneMonthPlanId] = new SubscriptionPlan(
                OneMonthPlanId,
                "スタンドアローン標準（1ヶ月／1回契約）",
                1,
                30,
                OneMonthPrice,
                StringTable.DyS()),

            [ThreeMonthsPlanId] = new SubscriptionPlan(
                ThreeMonthsPlanId,
                "スタンドアローン標準（3ヶ月／1回契約）",
                3,
                90,
                404900,
                StringTable.DyT()),

            [SixMonthsPlanId] = new SubscriptionPlan(
                SixMonthsPlanId,
                "スタンドアローン標準（6ヶ月／1回契約）",
                6,
                180,
                764900,
                StringTable.DyU()),

            [OneYearPlanId] = new SubscriptionPlan(
                OneYearPlanId,
                "スタンドアローン標準（1年／1回契約）",
                12,
                365,
                1499900,
                StringTable.DyV()),
        };

    /// <summary>
    /// Copied into an array once when the class initializes and wrapped read-only, so callers
    /// cannot add, remove or replace plans through this list.
    /// </summary>
    public static IReadOnlyList<SubscriptionPlan> Plans { get; } =
        new ReadOnlyCollection<SubscriptionPlan>(PlanMap.Values.ToArray());

    /// <summary>既定のプラン（1ヶ月）を取得します。</summary>
    public static SubscriptionPlan DefaultPlan => PlanMap[OneMonthPlanId];

    /// <summary>
    /// 指定されたプランIDに対応するプランを取得します。見つからない場合は既定のプランを返します。
    /// </summary>
    public static SubscriptionPlan GetPlan(string? planId)
    {
        // Normalizing first lets aliases reach the map, which holds only canonical IDs.
        var normalizedId = NormalizePlanId(planId);
        if (!PlanMap.TryGetValue(normalizedId, out var plan))
        {
            return DefaultPlan;
        }

        return plan;
    }

    /// <summary>
    /// 別名を含むプラン指定を正規のプランIDに変換します。該当しない場合は1ヶ月プランのIDを返します。
    /// </summary>
    public static string NormalizePlanId(string? planId)
    {
        // Null is treated as an empty string; trimming and lowercasing mean " STANDALONE_3_MONTHS
        // " becomes "standalone_3_months" and returns ThreeMonthsPlanId. The StringTable values
        // are compared against this lowercased text.
        var normalized = (planId ?? string.Empty).Trim().ToLowerInvariant();

        // Groups are tested in order one month, three months, six months, one year, so the first
        // group containing a matching string wins.
        if (normalized == OneMonthPlanId ||
            normalized == StringTable.cBp() ||
            normalized == StringTable.DyI())
        {
            return OneMonthPlanId;
        }

        if (normalized == ThreeMonthsPlanId ||
            normalized == StringTable.Dyk() ||
            normalized == StringTable.Dyi() ||
            normalized == StringTable.DyJ() ||
            normalized == StringTable.DyL())
        {
            return ThreeMonthsPlanId;
        }

        if (normalized == SixMonthsPlanId ||
            normalized == StringTable.DyP() ||
            normalized == StringTable.Dyj() ||
            normalized == StringTable.Dyl() ||
            normalized == StringTable.DyO() ||
            normalized == StringTable.Dyo() ||
            normalized == StringTable.Dyp())
        {
            return SixMonthsPlanId;
        }

        if (normalized == OneYearPlanId ||
            normalized == StringTable.cBq() ||
            normalized == StringTable.DyK() ||
            normalized == StringTable.DyM() ||
            normalized == StringTable.Dym() ||
            normalized == StringTable.DyQ() ||
            normalized == StringTable.Dyq())
        {
            return OneYearPlanId;
        }

        // Any string that matches no group, including an unknown ID, lands here on the one-month
        // plan.
        return OneMonthPlanId;
    }
}
