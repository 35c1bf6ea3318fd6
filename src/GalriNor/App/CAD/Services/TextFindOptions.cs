namespace GalriNor.App.CAD.Services;

/// <summary>
/// Immutable options for a CAD text search.
/// </summary>
/// <param name="SearchText">Search text.</param>
/// <param name="MatchCase">True when letter case must match.</param>
/// <param name="WholeWord">True when matches must be whole words.</param>
public sealed record TextFindOptions(string SearchText, bool MatchCase, bool WholeWord);
