using System;
using System.Collections.Generic;
using System.Globalization;
using Localization;
using TiePoints;

namespace App.BluetoothTransfer;

/// <summary>
/// Sentinel Hub tiles as an imagery source. Needs an instance id; an optional end date restricts the
/// imagery to the 90 days before it.
/// </summary>
public sealed class SentinelHubBasemap : TileLayer
{
    /// <summary>The Sentinel Hub true-colour layer name.</summary>
    public const string LayerName = "TRUE_COLOR";

    /// <summary>The Sentinel Hub tile matrix set name.</summary>
    public const string TileMatrixSetName = "PopularWebMercator256";

    private const int WindowDays = 90;

    /// <summary>The Sentinel Hub instance id.</summary>
    private readonly string m_instanceId;

    /// <summary>The requested layer, or the built-in default when none is given.</summary>
    private readonly string m_layer;

    /// <summary>The date range of the imagery window, or empty when no end date was given.</summary>
    private readonly string m_timeRange;

    public SentinelHubBasemap(string instanceId, string layer = null, DateOnly? mosaicEndDate = default)
    {
        // A null id becomes empty, so Validate rejects it rather than a URL containing nothing.
        m_instanceId = (instanceId ?? string.Empty).Trim();
        // A null or whitespace layer falls back to the default layer.
        m_layer = string.IsNullOrWhiteSpace(layer) ? StringTable.eai() : layer;
        if (mosaicEndDate.HasValue) {
            DateOnly endDate = mosaicEndDate.GetValueOrDefault();
            // The window spans the 90 days up to and including the end date.
            DateOnly startDate = endDate.AddDays(-WindowDays);
            m_timeRange = startDate.ToString(CultureInfo.InvariantCulture) + StringTable.BBL() + endDate.ToString(CultureInfo.InvariantCulture);
        } else {
            m_timeRange = string.Empty;
        }
    }

    public ImageryProviderKind Source => ImageryProviderKind.Default;

    public string DisplayName => StringTable.eaJ();

    public int MaxZoom => 14;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(m_instanceId))
        {
            throw new TileRequestException(StringTable.dUy());
        }
    }

    public string GetTileUrl(int pageNumber, int xTileNo, int yTileNo)
    {
        // Called on every tile, so a missing instance id surfaces as TileRequestException instead
        // of a broken URL.
        Validate();
        string text = StringTable.eaj() + m_instanceId + StringTable.eaK() + m_layer + StringTable.eak() + $"{StringTable.eaL()}{pageNumber}{StringTable.eal()}{yTileNo}{StringTable.eaM()}{xTileNo}";
        // The time parameter is only added when an end date was given.
        if (m_timeRange.Length > 0)
        {
            text = text + StringTable.eam() + m_timeRange;
        }
        return text;
    }
}
