namespace GalriNor.App.ViewModels;

/// <summary>
/// Station names of the boundary encoder's seed rows, the same names BoundaryEncoderService gives
/// its rows: the tie point column id, then the start station the boundary closes back on, then the
/// station after it.
/// </summary>
internal static class BdryEncoderMetesAndBoundsParser
{
    public static string DefaultFirstStationName => global::Localization.StringTable.IdColumnHeader();

    public static string DefaultLastStationName => global::Localization.StringTable.BdryStartLabel();

    public const string DefaultSecondStationName = "2";
}
