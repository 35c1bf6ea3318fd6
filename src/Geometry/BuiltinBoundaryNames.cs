namespace Geometry;

/// <summary>
/// Lot numbers that mark a mother lot or a consolidation result instead of a numbered lot.
/// </summary>
public static class BuiltinBoundaryNames
{
    public const string Mother = "Mother";
    public const string ResultantOfConsolidation = "ResultantOfConsolidation";
}
