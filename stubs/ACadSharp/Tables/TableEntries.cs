// Stands in for the ACadSharp library: the symbol table entries (layer, line type, text style, application, dimension style).
using ACadSharp.Attributes;

namespace ACadSharp.Tables;

public abstract class TableEntry : CadObject
{
    protected TableEntry(string name) => Name = name ?? throw new ArgumentNullException(nameof(name));

    public string Name { get; }

    /// <summary>The standard flags (group 70).</summary>
    internal short StandardFlags { get; set; }

    public override string ToString() => Name;
}

[Flags]
public enum LayerFlags : short
{
    None = 0,
    Frozen = 1,
    FrozenNewViewports = 2,
    Locked = 4
}

[DxfName("LAYER")]
public class Layer : TableEntry
{
    public const string DefaultName = "0";

    public Layer(string name) : base(name)
    {
    }

    public Color Color { get; set; } = new(7);
    public LineType? LineType { get; set; }
    public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
    public LayerFlags Flags { get; set; }

    /// <summary>Off layers are written with a negative colour number.</summary>
    public bool IsOn { get; set; } = true;

    public bool PlotFlag { get; set; } = true;
}

[DxfName("LTYPE")]
public class LineType : TableEntry
{
    public const string ByLayerName = "ByLayer";
    public const string ByBlockName = "ByBlock";
    public const string ContinuousName = "Continuous";

    private readonly List<Segment> segments = new();

    public LineType(string name) : base(name)
    {
    }

    public string Description { get; set; } = string.Empty;
    public IReadOnlyList<Segment> Segments => segments;

    /// <summary>The sum of the segment lengths, gaps counted positive.</summary>
    public double PatternLength => segments.Sum(segment => Math.Abs(segment.Length));

    public void AddSegment(Segment segment) => segments.Add(segment ?? throw new ArgumentNullException(nameof(segment)));

    /// <summary>A dash (positive), gap (negative) or dot (zero).</summary>
    public class Segment
    {
        public double Length { get; set; }
    }
}

[Flags]
public enum FontFlags
{
    Regular = 0,
    Italic = 0x01000000,
    Bold = 0x02000000
}

[DxfName("STYLE")]
public class TextStyle : TableEntry
{
    public const string DefaultName = "Standard";

    public TextStyle(string name) : base(name)
    {
    }

    /// <summary>The font file (group 3).</summary>
    public string Filename { get; set; } = string.Empty;

    public string BigFontFilename { get; set; } = string.Empty;

    /// <summary>Fixed height; 0 when the height is not fixed.</summary>
    public double Height { get; set; }

    /// <summary>The width factor.</summary>
    public double Width { get; set; } = 1.0;

    /// <summary>In radians.</summary>
    public double ObliqueAngle { get; set; }

    public double LastHeight { get; set; } = 2.5;

    /// <summary>TrueType weight and slant flags, written with the ACAD extended data of the style.</summary>
    public FontFlags TrueType { get; set; }
}

[DxfName("APPID")]
public class AppId : TableEntry
{
    public const string DefaultName = "ACAD";

    public AppId(string name) : base(name)
    {
    }
}

[DxfName("DIMSTYLE")]
public class DimensionStyle : TableEntry
{
    public const string DefaultName = "Standard";

    public DimensionStyle(string name) : base(name)
    {
    }

    /// <summary>DIMTXT.</summary>
    public double TextHeight { get; set; } = 0.18;

    /// <summary>DIMDEC.</summary>
    public short DecimalPlaces { get; set; } = 4;
}
