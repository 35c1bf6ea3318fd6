namespace GalriNor.App.Utilities
{
    /// <summary>
    /// Colour names of the topo point import: ACI 1 to 7 by name, and the pink theme keys of the
    /// imported-points extents overlay.
    /// </summary>
    public static class CadColorValues
    {
        public const string HexRed = "Red";
        public const string HexYellow = "Yellow";
        public const string HexGreen = "Green";
        public const string HexCyan = "Cyan";
        public const string HexBlue = "Blue";
        public const string HexMagenta = "Magenta";
        public const string Default = "White";

        public const string ImportedPointPinkFill = "ImportedPointPinkFill";
        public const string ImportedPointPinkLine = "ImportedPointPinkLine";
        public const string ImportedPointPinkText = "ImportedPointPinkText";
    }
}

namespace GalriNor.App.CAD.Extensions
{
    /// <summary>
    /// The default layer colour as a hex value.
    /// </summary>
    public static class CadColorFormatter
    {
        public const string DefaultLayerColorHex = "#FFFFFF";
    }
}

namespace GalriNor.App.CAD.Text
{
    /// <summary>
    /// Number formats of point label texts.
    /// </summary>
    public static class CadTextFormatter
    {
        public const string Number3 = "0.000";
    }
}

namespace GalriNor.App.PointsList
{
    /// <summary>
    /// Values of the imported point symbols; their parts take their colour from the block
    /// reference.
    /// </summary>
    public static class ImportedPointExtentsOverlayResolver
    {
        public const string LayerName = "ByBlock";
    }
}
