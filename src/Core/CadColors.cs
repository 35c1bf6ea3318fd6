namespace Core;

/// <summary>
/// Color names of the GNSS entities drawn into the CAD document.
/// </summary>
public static class CadColors
{
    public const string White = "White";
}
