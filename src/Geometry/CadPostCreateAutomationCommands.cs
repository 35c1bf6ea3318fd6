namespace Geometry;

/// <summary>
/// Undo names of the parcel number labelling steps.
/// </summary>
public static class CadPostCreateAutomationCommands
{
    public const string LabelParcelNoAtPoint = "LabelParcelNoAtPoint";
    public const string RenumberOrderedText = "RenumberOrderedText";
}
