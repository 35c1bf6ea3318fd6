using Localization;
using TiePoints;

namespace App.BluetoothTransfer;

/// <summary>
/// Serves tiles through the URL template of an imagery source.
/// </summary>
public sealed class WaybackLayer : TileLayer
{
    private readonly ImagerySource source;

    /// <summary>
    /// All members forward to the imagery source, so the layer holds no state of its own.
    /// </summary>
    public ImageryProviderKind Source => source.Source;

    public string DisplayName => source.DisplayName;

    public int MaxZoom => source.MaxZoom;

    /// <summary>
    /// Nothing to check here because the tile template is checked when the layer is built.
    /// </summary>
    public void Validate()
    {
    }

    public string GetTileUrl(int zoom, int x, int y)
    {
        return source.FormatTileUrl(zoom, y, x);
    }

    public WaybackLayer(ImagerySource source)
    {
        // Rejected here so a source with no template fails at creation rather than at the first
        // tile request.
        if (string.IsNullOrWhiteSpace(source.TileUrlTemplate))
        {
            throw new ArgumentException(StringTable.eao() + source.DisplayName + StringTable.eaP(), StringTable.eap());
        }

        this.source = source;
    }
}
