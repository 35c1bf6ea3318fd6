/*
 * Describes one priced subscription plan and derives display text from its centavo amount and
 * duration. Savings values compare AmountCentavos with a fixed monthly base multiplied by
 * DurationMonths.
 */
#nullable enable

using System;
using System.Globalization;

namespace GalriNor.App.Models.Licensing
{
    public sealed record SubscriptionPlan(
        string PlanId,
        string Label,
        int DurationMonths,
        int DurationDays,
        int AmountCentavos,
        string Description)
    {
        public string DisplayName => Label;

        /// <summary>
        /// Decimal division keeps centavos exact, e.g. 149_900 becomes 1499.00.
        /// </summary>
        public decimal PricePhp => AmountCentavos / 100m;

        public int PayMongoAmount => AmountCentavos;

        /// <summary>
        /// The "#,0" format with en-PH groups thousands and drops centavos, so 149_900 shows as
        /// "₱1,499".
        /// </summary>
        public string PriceText =>
            $"₱{PricePhp.ToString("#,0", CultureInfo.GetCultureInfo("en-PH"))}";

        public string DurationText =>
            DurationMonths switch
            {
                12 => "12 months",
                1 => "1 month",
                _ => $"{DurationMonths} months",
            };

        public string BillingNotice =>
            $"{Label} subscription ({DurationDays} days). Renewal is non-binding; you may cancel at period end.";

        private const int MonthlyBaseCentavos = 149_900;

        /// <summary>
        /// Twelve months gives 1,798,800 centavos.
        /// </summary>
        public int MonthlyEquivalentCentavos => MonthlyBaseCentavos * DurationMonths;

        public int SavingsCentavos => MonthlyEquivalentCentavos - AmountCentavos;

        public bool HasSavings => SavingsCentavos > 0;

        /// <summary>
        /// Zero or negative savings give 0. Otherwise, for example, 1,499,000 over 12 months saves
        /// 299,800, which is 16.67% and rounds to 17.
        /// </summary>
        public int SavingsPercent =>
            !HasSavings
                ? 0
                : (int)Math.Round(
                    SavingsCentavos * 100m / MonthlyEquivalentCentavos,
                    MidpointRounding.AwayFromZero);

        public string SavingsBadgeText =>
            HasSavings ? $"SAVE {SavingsPercent}%" : string.Empty;

        /// <summary>
        /// Uses the same format as PriceText, so 299,800 centavos reads "Save ₱2,998".
        /// </summary>
        public string SavingsNoteText =>
            HasSavings
                ? $"Save ₱{(SavingsCentavos / 100m).ToString("#,0", CultureInfo.GetCultureInfo("en-PH"))}"
                : string.Empty;
    }
}
