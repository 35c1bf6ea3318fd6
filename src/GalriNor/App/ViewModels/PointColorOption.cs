/*
 * Pairs a short color index with a display name, shown as a single text label.
 */
namespace GalriNor.App.ViewModels;

public sealed record PointColorOption(short Index, string Name)
{
    /// <summary>
    /// Text is the index, a colon and a space, then the name: index 3 with name "Red" gives "3:
    /// Red".
    /// </summary>
    public override string ToString()
    {
        System.Runtime.CompilerServices.DefaultInterpolatedStringHandler handler = new(3, 2);
        handler.AppendFormatted(Index);
        handler.AppendLiteral(": ");
        handler.AppendFormatted(Name);
        return handler.ToStringAndClear();
    }
}
