// Stands in for the ACadSharp library: dimensions, leaders and multileaders as read from a drawing.
using System.Globalization;
using ACadSharp.Attributes;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

[DxfName("DIMENSION")]
public class Dimension : Entity
{
    /// <summary>The anonymous block that draws the dimension.</summary>
    public BlockRecord? Block { get; set; }

    /// <summary>The text the user typed; null or empty when the measurement is shown.</summary>
    public string? Text { get; set; }

    public XYZ DefinitionPoint { get; set; }
    public XYZ TextMiddlePoint { get; set; }

    /// <summary>In radians.</summary>
    public double TextRotation { get; set; }

    public double Measurement { get; set; }
    public DimensionStyle? Style { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    /// <summary>The measurement with the decimal places of the style.</summary>
    public string GetMeasurementText()
        => Measurement.ToString("F" + Math.Clamp((int)(Style?.DecimalPlaces ?? 4), 0, 8), CultureInfo.InvariantCulture);
}

[DxfName("LEADER")]
public class Leader : Entity
{
    public List<XYZ> Vertices { get; } = new();
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    /// <summary>The text, tolerance or insert the leader points from, if any.</summary>
    public Entity? AssociatedAnnotation { get; set; }
}

[DxfName("MULTILEADER")]
public class MultiLeader : Entity
{
    public MultiLeaderAnnotContext ContextData { get; } = new();
}

public class MultiLeaderAnnotContext
{
    public List<LeaderRoot> LeaderRoots { get; } = new();
    public string TextLabel { get; set; } = string.Empty;
    public XYZ TextLocation { get; set; }
    public double TextHeight { get; set; }
    public double BoundaryWidth { get; set; }

    /// <summary>In radians.</summary>
    public double TextRotation { get; set; }

    public class LeaderRoot
    {
        public XYZ ConnectionPoint { get; set; }
        public List<LeaderLine> Lines { get; } = new();
    }

    /// <summary>The points from the arrow head on; the root's connection point comes last.</summary>
    public class LeaderLine
    {
        public List<XYZ> Points { get; } = new();
    }
}

/// <summary>An entity of a kind the stand-in does not model, kept as read so it is written back.</summary>
public sealed class UnknownEntity : Entity
{
    private readonly string objectName;

    internal UnknownEntity(string objectName) => this.objectName = objectName;

    public override string ObjectName => objectName;
}
