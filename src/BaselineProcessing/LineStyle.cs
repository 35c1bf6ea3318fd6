/*
 * Declares six line styles, with Solid at zero as the default value.
 */
namespace BaselineProcessing
{
    public enum LineStyle
    {
        Solid = 0,
        Dashed = 1,
        Dotted = 2,
        DashDot = 3,
        Center = 4,
        Hidden = 5,
    }
}
