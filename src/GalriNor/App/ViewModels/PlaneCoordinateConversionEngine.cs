namespace GalriNor.App.ViewModels;

/// <summary>
/// Fixed entries the grid convergence dialog stores beside its computed values: the certificate
/// the conversion rests on and who authorized it. Each holds its own name, since the text itself is
/// not in the source.
/// </summary>
internal static class PlaneCoordinateConversionEngine
{
    public const string GeodeticDetectionCertificate = nameof(GeodeticDetectionCertificate);
    public const string AuthorizedBy = nameof(AuthorizedBy);
}
