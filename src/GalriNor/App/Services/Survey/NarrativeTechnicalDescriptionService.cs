namespace GalriNor.App.Services.Survey;

/// <summary>
/// Procedure and processing-mode values that a narrative technical description request starts
/// with. Readers take every procedure but the complex marker as the simple procedure.
/// </summary>
public static class NarrativeTechnicalDescriptionService
{
    public const string ProcedureCurve = nameof(ProcedureCurve);

    public const string ModePerBoundaryPoint = nameof(ModePerBoundaryPoint);
}
