// Stands in for the ACadSharp library: the BLOCK and ENDBLK entities that open and close a block.
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Blocks;

[DxfName("BLOCK")]
public class Block : Entity
{
    internal Block(BlockRecord record) => Owner = record;

    public BlockRecord BlockOwner => (BlockRecord)Owner!;
    public string Name => BlockOwner.Name;
    public XYZ BasePoint { get; set; } = XYZ.Zero;

    /// <summary>The block description.</summary>
    public string Comments { get; set; } = string.Empty;

    /// <summary>The path of an external reference; empty for a block held in the drawing.</summary>
    public string XRefPath { get; set; } = string.Empty;
}

[DxfName("ENDBLK")]
public class BlockEnd : Entity
{
    internal BlockEnd(BlockRecord record) => Owner = record;
}
