namespace Core;

/// <summary>
/// Prefixes of the XData strings that tag the GNSS entities drawn into the CAD document.
/// </summary>
public static class CadXDataKeys
{
    public const string BlockName = "BlockName=";
    public const string Epochs = "Epochs=";
    public const string FromStation = "FromStation=";
    public const string Height = "Height=";
    public const string Latitude = "Latitude=";
    public const string Longitude = "Longitude=";
    public const string Operation = "Operation=";
    public const string PointNumber = "PointNumber=";
    public const string Rms = "Rms=";
    public const string Solution = "Solution=";
    public const string Status = "Status=";
    public const string ToStation = "ToStation=";
}
