namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Texts of the CAD commands that are not in StringTable. The text itself is not in the source: each display entry answers its own name.
/// </summary>
internal static class CadCommandTerminology
{
    public const string ZoomOptionNotHandled = nameof(ZoomOptionNotHandled);
    public const string realWindow = nameof(realWindow);
    public const string Previous = nameof(Previous);
    public const string Object = nameof(Object);
    public const string In = nameof(In);
    public const string Out = nameof(Out);
    public const string All = nameof(All);
    public const string CenterC = nameof(CenterC);
    public const string Dynamic = nameof(Dynamic);
    public const string Scale = nameof(Scale);
    public const string ZoomInvalidOption = nameof(ZoomInvalidOption);
    public const string ZoomWindowPrompt = nameof(ZoomWindowPrompt);
    public const string ZoomOptionsPrompt = nameof(ZoomOptionsPrompt);
}
