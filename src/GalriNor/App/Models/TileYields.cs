namespace GalriNor.App.Models;

public sealed class TileYields
{
    public int Food { get; set; }
    public int Production { get; set; }

    public int Peso { get; set; }

    /// <summary>
    /// Legacy alias for older code/data that refers to the numeric economy pool as Gold.
    /// </summary>
    public int Gold
    {
        // Gold reads and writes the same storage as Peso, so setting either changes both.
        get => Peso;
        set => Peso = value;
    }
}
