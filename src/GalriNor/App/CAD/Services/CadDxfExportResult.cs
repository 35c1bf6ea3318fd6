/*
 * Holds the outcome of a DXF export as settable file paths and counters, with no logic tying them
 * together.
 */
namespace GalriNor.App.CAD.Services;

public sealed class CadDxfExportResult
{
    /// <summary>
    /// Paths start empty rather than null, so a path that is never set reads back as an empty
    /// string.
    /// </summary>
    private string _dxfPath = string.Empty;
    private string _sidecarPath = string.Empty;
    private string _debugPath = string.Empty;
    /// <summary>
    /// Counters start at zero and accept any int, negatives included; nothing here checks them.
    /// </summary>
    private int _entityCount;
    private int _sourceEntityCount;
    private int _skippedUnsupportedEntityCount;
    private int _xDataEntityCount;
    private int _xDataItemCount;
    private int _xDataRecordCount;

    public string DxfPath
    {
        get => _dxfPath;
        set => _dxfPath = value;
    }

    public string SidecarPath
    {
        get => _sidecarPath;
        set => _sidecarPath = value;
    }

    public string DebugPath
    {
        get => _debugPath;
        set => _debugPath = value;
    }

    public int EntityCount
    {
        get => _entityCount;
        set => _entityCount = value;
    }

    /// <summary>
    /// No rule links this count to EntityCount or SkippedUnsupportedEntityCount, so whoever sets
    /// them must keep any relation between them.
    /// </summary>
    public int SourceEntityCount
    {
        get => _sourceEntityCount;
        set => _sourceEntityCount = value;
    }

    public int SkippedUnsupportedEntityCount
    {
        get => _skippedUnsupportedEntityCount;
        set => _skippedUnsupportedEntityCount = value;
    }

    public int XDataEntityCount
    {
        get => _xDataEntityCount;
        set => _xDataEntityCount = value;
    }

    public int XDataItemCount
    {
        get => _xDataItemCount;
        set => _xDataItemCount = value;
    }

    public int XDataRecordCount
    {
        get => _xDataRecordCount;
        set => _xDataRecordCount = value;
    }
}
