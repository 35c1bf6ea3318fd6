namespace GalriNor.App.Services.Project;

/// <summary>
/// Keys of the project file's sidecar data, written and read by ScalcProjectService.
/// </summary>
internal static class ScalcConstants
{
    /// <summary>
    /// Each key is stored as its own name. Renaming a constant changes the stored key and stops
    /// earlier project files from being read.
    /// </summary>
    public const string Root = nameof(Root);
    public const string SurveyInformation = nameof(SurveyInformation);
    public const string CroppingArea = nameof(CroppingArea);
    public const string Terrain = nameof(Terrain);
    /// <summary>
    /// The coordinate keys are the bare letters "X", "Y" and "Z".
    /// </summary>
    public const string X = nameof(X);
    public const string Y = nameof(Y);
    public const string Z = nameof(Z);
    public const string AlignmentKey = nameof(AlignmentKey);
    public const string ParagraphIndexKey = nameof(ParagraphIndexKey);
    public const string LeftIndentKey = nameof(LeftIndentKey);
    public const string RightIndentKey = nameof(RightIndentKey);
    public const string FirstLineIndentKey = nameof(FirstLineIndentKey);
    public const string LineSpacingFactorKey = nameof(LineSpacingFactorKey);
}
