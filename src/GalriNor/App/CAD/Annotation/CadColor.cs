namespace GalriNor.App.CAD.Annotation;

/// <summary>Colour names that labels are created with.</summary>
public static class CadColor
{
    /// <summary>Takes the colour of the entity's layer, as LabelCreationOptions does by default.</summary>
    public const string ByLayer = "ByLayer";
}
