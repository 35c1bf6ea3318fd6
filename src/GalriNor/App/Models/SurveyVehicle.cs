/*
 * Immutable vehicle entry with a name, cost and effect, formatted into a one-line pipe-separated
 * summary that ToString also returns.
 */
namespace GalriNor.App.Models;

public sealed class SurveyVehicle
{
    public SurveyVehicle(
        string name,
        decimal cost,
        string effect)
    {
        Name = name;
        Cost = cost;
        Effect = effect;
    }

    public string Name { get; }

    public decimal Cost { get; }

    public string Effect { get; }

    /// <summary>
    /// A zero or negative cost shows as Free, and any other amount goes through
    /// SurveyProject.FormatIncome.
    /// </summary>
    public string CostText =>
        Cost <= 0m
            ? "Free"
            : SurveyProject.FormatIncome(Cost);

    public string Summary =>
        $"{Name} | {CostText} | {Effect}";

    public override string ToString()
    {
        return Summary;
    }
}
