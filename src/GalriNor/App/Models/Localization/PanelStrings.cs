namespace GalriNor.App.Models.Localization;

/// <summary>
/// Texts of the code-built dialog panels. Their text is not in the source, so each entry answers
/// its own name.
/// </summary>
internal static class FormStrings
{
    public static string LotDescriptionCaption => nameof(LotDescriptionCaption);
}

/// <summary>
/// Texts of the code-built dialog panels. Their text is not in the source, so each entry answers
/// its own name.
/// </summary>
internal static class LotDescriptionStrings
{
    public static string AreaWithThis => nameof(AreaWithThis);
    public static string ExpectedValue => nameof(ExpectedValue);
    public static string GroundReservation => nameof(GroundReservation);
    public static string GroundsForRedemption => nameof(GroundsForRedemption);
    public static string Ha => nameof(Ha);
    public static string Kiinteistotunnus => nameof(Kiinteistotunnus);
    public static string M2 => nameof(M2);
    public static string Maakunta => nameof(Maakunta);
    public static string No => nameof(No);
    public static string OwnershipPercentage => nameof(OwnershipPercentage);
    public static string ParcelsCostsSharingRatio => nameof(ParcelsCostsSharingRatio);
    public static string Pikkoskunta => nameof(Pikkoskunta);
    public static string Postalnummer => nameof(Postalnummer);
    public static string Pousat => nameof(Pousat);
    public static string RecipientLocation => nameof(RecipientLocation);
    public static string Tilanumber => nameof(Tilanumber);
    public static string Upelnummer => nameof(Upelnummer);
    public static string Yes => nameof(Yes);
}

/// <summary>
/// Texts of the code-built dialog panels. Their text is not in the source, so each entry answers
/// its own name.
/// </summary>
internal static class ShapeFilesStrings
{
    public static string SetHeightHeading => nameof(SetHeightHeading);
}

/// <summary>
/// Texts of the code-built dialog panels. Their text is not in the source, so each entry answers
/// its own name.
/// </summary>
internal static class SurveyNetStrings
{
    public static string DescriptionHeading => nameof(DescriptionHeading);
}

/// <summary>
/// Texts of the code-built dialog panels. Their text is not in the source, so each entry answers
/// its own name.
/// </summary>
internal static class UiStrings
{
    public static string CancelButton => nameof(CancelButton);
    public static string OkButton => nameof(OkButton);
}
