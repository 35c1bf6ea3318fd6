// Stands in for the ACadSharp library: a block record, which holds a block's entities.
using ACadSharp.Attributes;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Types.Units;

namespace ACadSharp.Tables;

[DxfName("BLOCK_RECORD")]
public class BlockRecord : TableEntry
{
    public const string ModelSpaceName = "*Model_Space";
    public const string PaperSpaceName = "*Paper_Space";

    public BlockRecord(string name) : base(name)
    {
        Entities = new CadObjectCollection<Entity>(this);
        BlockEntity = new Block(this);
        BlockEnd = new BlockEnd(this);
    }

    public CadObjectCollection<Entity> Entities { get; }

    /// <summary>The BLOCK entity that opens the block: base point and description.</summary>
    public Block BlockEntity { get; }

    public BlockEnd BlockEnd { get; }

    /// <summary>The layout of a model or paper space record; null for an ordinary block.</summary>
    public Layout? Layout { get; set; }

    public UnitsType Units { get; set; } = UnitsType.Unitless;
    public bool IsExplodable { get; set; } = true;

    /// <summary>Set for an external reference that is not loaded (block flag 32).</summary>
    public bool IsUnloaded { get; set; }

    public IEnumerable<AttributeDefinition> AttributeDefinitions => Entities.OfType<AttributeDefinition>();
}
