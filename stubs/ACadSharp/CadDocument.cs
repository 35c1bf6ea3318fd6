// Stands in for the ACadSharp library: a drawing with its header, tables, blocks, entities and dictionaries.
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp;

public class CadDocument
{
    private readonly Dictionary<ulong, CadObject> objects = new();
    private ulong nextHandle = 1;

    public CadDocument() : this(ACadVersion.AC1032)
    {
    }

    /// <summary>
    /// A new document holds layer 0, the ByLayer, ByBlock and Continuous line types, the Standard
    /// text and dimension styles, the ACAD application and the model and paper space blocks.
    /// </summary>
    public CadDocument(ACadVersion version) : this(version, 1)
    {
    }

    /// <summary>A reader passes the first handle above those of its file, so the file's handles stay free.</summary>
    internal CadDocument(ACadVersion version, ulong firstHandle)
    {
        nextHandle = Math.Max(firstHandle, 1);
        Header = new CadHeader { Version = version };
        Layers = new Table<Layer>(this, "LAYER");
        LineTypes = new Table<LineType>(this, "LTYPE");
        TextStyles = new Table<TextStyle>(this, "STYLE");
        AppIds = new Table<AppId>(this, "APPID");
        DimensionStyles = new Table<DimensionStyle>(this, "DIMSTYLE");
        BlockRecords = new Table<BlockRecord>(this, "BLOCK_RECORD");
        RootDictionary = new CadDictionary(string.Empty);
        Register(RootDictionary);

        LineTypes.Add(new LineType(LineType.ByLayerName));
        LineTypes.Add(new LineType(LineType.ByBlockName));
        LineTypes.Add(new LineType(LineType.ContinuousName) { Description = "Solid line" });
        Layers.Add(new Layer(Layer.DefaultName));
        TextStyles.Add(new TextStyle(TextStyle.DefaultName) { Filename = "txt" });
        DimensionStyles.Add(new DimensionStyle(DimensionStyle.DefaultName));
        AppIds.Add(new AppId(AppId.DefaultName));
        BlockRecords.Add(new BlockRecord(BlockRecord.ModelSpaceName));
        BlockRecords.Add(new BlockRecord(BlockRecord.PaperSpaceName));
    }

    public CadHeader Header { get; }
    public CadSummaryInfo SummaryInfo { get; set; } = new();

    public Table<Layer> Layers { get; }
    public Table<LineType> LineTypes { get; }
    public Table<TextStyle> TextStyles { get; }
    public Table<AppId> AppIds { get; }
    public Table<DimensionStyle> DimensionStyles { get; }
    public Table<BlockRecord> BlockRecords { get; }

    /// <summary>The named object dictionary: the root of the OBJECTS section.</summary>
    public CadDictionary RootDictionary { get; }

    public BlockRecord ModelSpace => BlockRecords[BlockRecord.ModelSpaceName];
    public BlockRecord PaperSpace => BlockRecords[BlockRecord.PaperSpaceName];

    /// <summary>The model space entities.</summary>
    public CadObjectCollection<Entity> Entities => ModelSpace.Entities;

    /// <summary>The object with this handle, or null.</summary>
    public CadObject? GetObject(ulong handle) => objects.TryGetValue(handle, out var found) ? found : null;

    internal ulong NextHandle => nextHandle;

    /// <summary>Gives a held object the handle a file gave it, when no other object has that handle.</summary>
    internal void SetHandle(CadObject item, ulong handle)
    {
        if (handle == 0 || !ReferenceEquals(item.Document, this) || objects.ContainsKey(handle))
            return;
        objects.Remove(item.Handle);
        item.Handle = handle;
        objects[handle] = item;
        nextHandle = Math.Max(nextHandle, handle + 1);
    }

    /// <summary>
    /// Takes an object (and what it holds) into the document: it gets a handle unless it brings an
    /// unused one, and the layers, line types, styles, blocks and applications it refers to join
    /// the tables, a table entry of the same name standing in for one the document lacks.
    /// </summary>
    internal void Register(CadObject item)
    {
        if (ReferenceEquals(item.Document, this))
            return;
        if (item.Document is not null)
            throw new InvalidOperationException($"{item.ObjectName} already belongs to another document.");

        item.Document = this;
        if (item.Handle == 0 || objects.ContainsKey(item.Handle))
            item.Handle = nextHandle;
        objects[item.Handle] = item;
        nextHandle = Math.Max(nextHandle, item.Handle + 1);

        foreach (var appId in item.ExtendedData.AppIds.ToList())
        {
            var held = AppIds.Import(appId);
            if (!ReferenceEquals(held, appId))
                item.ExtendedData.ReplaceAppId(appId, held);
        }

        switch (item)
        {
            case Layer layer:
                layer.LineType = layer.LineType is null ? LineTypes[LineType.ContinuousName] : LineTypes.Import(layer.LineType);
                break;
            case BlockRecord record:
                Register(record.BlockEntity);
                Register(record.BlockEnd);
                foreach (var entity in record.Entities)
                    Register(entity);
                break;
            case CadDictionary dictionary:
                foreach (var entry in dictionary.Entries)
                    Register(entry);
                break;
            case Entity entity:
                RegisterReferences(entity);
                break;
        }
    }

    internal void Unregister(CadObject item)
    {
        if (!ReferenceEquals(item.Document, this))
            return;
        objects.Remove(item.Handle);
        item.Document = null;
        IEnumerable<CadObject> children = item switch
        {
            BlockRecord record => record.Entities.Cast<CadObject>().Append(record.BlockEntity).Append(record.BlockEnd),
            CadDictionary dictionary => dictionary.Entries,
            Insert insert => insert.Attributes,
            _ => []
        };
        foreach (var child in children.ToList())
            Unregister(child);
    }

    private void RegisterReferences(Entity entity)
    {
        entity.Layer = entity.Layer is null ? Layers[Layer.DefaultName] : Layers.Import(entity.Layer);
        entity.LineType = entity.LineType is null ? LineTypes[LineType.ByLayerName] : LineTypes.Import(entity.LineType);
        switch (entity)
        {
            case TextEntity text:
                text.Style = text.Style is null ? TextStyles[TextStyle.DefaultName] : TextStyles.Import(text.Style);
                break;
            case MText mText:
                mText.Style = mText.Style is null ? TextStyles[TextStyle.DefaultName] : TextStyles.Import(mText.Style);
                break;
            case Dimension dimension:
                dimension.Style = dimension.Style is null ? DimensionStyles[DimensionStyle.DefaultName] : DimensionStyles.Import(dimension.Style);
                if (dimension.Block is not null)
                    dimension.Block = BlockRecords.Import(dimension.Block);
                break;
        }

        if (entity is Insert insert)
        {
            if (insert.Block is not null)
                insert.Block = BlockRecords.Import(insert.Block);
            foreach (var attribute in insert.Attributes)
                Register(attribute);
        }
    }
}

/// <summary>
/// The HEADER section: the version, units and insertion base the stand-in uses, and every other
/// variable of a read file kept as read so it is written back.
/// </summary>
public class CadHeader
{
    public ACadVersion Version { get; set; } = ACadVersion.AC1032;
    public UnitsType InsUnits { get; set; } = UnitsType.Unitless;
    public XYZ InsBase { get; set; } = XYZ.Zero;

    /// <summary>Variables the stand-in does not model, by name, with their group code/value pairs.</summary>
    internal List<(string Name, List<(int Code, string Value)> Values)> OtherVariables { get; } = new();
}

public class CadSummaryInfo
{
    public string? Title { get; set; }
    public string? Subject { get; set; }
    public string? Author { get; set; }
}
