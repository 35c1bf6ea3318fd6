namespace CadImport;

/// <summary>
/// Failure texts of the fillet geometry that are not in StringTable. The text itself is not in the
/// source: each entry answers its own name.
/// </summary>
internal static class RectangleFilletTerminology
{
    public const string ParallelCollinearCannotFillet = nameof(ParallelCollinearCannotFillet);
    public const string SelectionPathFailed = nameof(SelectionPathFailed);
    public const string RadiusExceedsTarget = nameof(RadiusExceedsTarget);
}
