namespace CadImport;

/// <summary>
/// Layer names that the survey workflow commands draw on or leave alone.
/// </summary>
public static class SurveyWorkflowDefaults
{
    public const string SideshotLayerName = "Sideshot";
    public const string LandNumberLayerName = "LandNumber";
    public const string RoadWidthLayerName = "RoadWidth";
}
