// Stands in for the ACadSharp library: the TEXT, ATTDEF, ATTRIB and MTEXT entities and their alignments.
using ACadSharp.Attributes;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

public enum TextHorizontalAlignment : short
{
    Left = 0,
    Center = 1,
    Right = 2,
    Aligned = 3,
    Middle = 4,
    Fit = 5
}

public enum TextVerticalAlignmentType : short
{
    Baseline = 0,
    Bottom = 1,
    Middle = 2,
    Top = 3
}

[Flags]
public enum TextMirrorFlag : short
{
    None = 0,
    Backward = 2,
    UpsideDown = 4
}

public enum AttachmentPointType : short
{
    TopLeft = 1,
    TopCenter = 2,
    TopRight = 3,
    MiddleLeft = 4,
    MiddleCenter = 5,
    MiddleRight = 6,
    BottomLeft = 7,
    BottomCenter = 8,
    BottomRight = 9
}

public enum LineSpacingStyleType : short
{
    None = 0,
    AtLeast = 1,
    Exact = 2
}

[Flags]
public enum AttributeFlags : short
{
    None = 0,
    Hidden = 1,
    Invisible = Hidden,
    Constant = 2,
    Verify = 4,
    Verification = Verify,
    Preset = 8
}

/// <summary>Single-line text. Angles are in radians.</summary>
[DxfName("TEXT")]
public class TextEntity : Entity
{
    public string Value { get; set; } = string.Empty;
    public XYZ InsertPoint { get; set; }

    /// <summary>The second alignment point, used when the alignment is not left/baseline.</summary>
    public XYZ AlignmentPoint { get; set; }

    public double Height { get; set; } = 1.0;
    public double Rotation { get; set; }
    public double WidthFactor { get; set; } = 1.0;
    public double ObliqueAngle { get; set; }
    public TextMirrorFlag Mirror { get; set; }
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    public TextVerticalAlignmentType VerticalAlignment { get; set; }

    /// <summary>Null until the entity joins a document, which then sets Standard.</summary>
    public TextStyle? Style { get; set; }

    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<TextEntity>();
        copy.InsertPoint = placement.Map(InsertPoint);
        copy.AlignmentPoint = placement.Map(AlignmentPoint);
        copy.Height = Height * Math.Abs(placement.Sy);
        copy.Rotation = placement.MapAngle(Rotation);
        return copy;
    }
}

/// <summary>An attribute definition held by a block.</summary>
[DxfName("ATTDEF")]
public class AttributeDefinition : TextEntity
{
    public string Tag { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public AttributeFlags Flags { get; set; }
}

/// <summary>An attribute value held by an insert.</summary>
[DxfName("ATTRIB")]
public class AttributeEntity : TextEntity
{
    public AttributeEntity()
    {
    }

    internal AttributeEntity(AttributeDefinition definition)
    {
        Tag = definition.Tag;
        Value = definition.Value;
        Flags = definition.Flags;
        InsertPoint = definition.InsertPoint;
        AlignmentPoint = definition.AlignmentPoint;
        Height = definition.Height;
        Rotation = definition.Rotation;
        WidthFactor = definition.WidthFactor;
        ObliqueAngle = definition.ObliqueAngle;
        Mirror = definition.Mirror;
        HorizontalAlignment = definition.HorizontalAlignment;
        VerticalAlignment = definition.VerticalAlignment;
        Style = definition.Style;
        Layer = definition.Layer;
        Color = definition.Color;
        Normal = definition.Normal;
    }

    public string Tag { get; set; } = string.Empty;
    public AttributeFlags Flags { get; set; }
}

/// <summary>Multi-line text; Value keeps the formatting codes.</summary>
[DxfName("MTEXT")]
public class MText : Entity
{
    public MText()
    {
    }

    public MText(string value) => Value = value ?? string.Empty;

    public string Value { get; set; } = string.Empty;

    /// <summary>The value without formatting codes; paragraph breaks become new lines.</summary>
    public string PlainText => MTextFormat.ToPlainText(Value);

    public XYZ InsertPoint { get; set; }
    public double Height { get; set; } = 1.0;

    /// <summary>The reference rectangle width (group 41).</summary>
    public double RectangleWidth { get; set; }

    /// <summary>The width of the text as laid out (group 42).</summary>
    public double HorizontalWidth { get; set; }

    public double Rotation { get; set; }
    public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
    public LineSpacingStyleType LineSpacingStyle { get; set; } = LineSpacingStyleType.AtLeast;

    /// <summary>The line spacing factor.</summary>
    public double LineSpacing { get; set; } = 1.0;

    /// <summary>Null until the entity joins a document, which then sets Standard.</summary>
    public TextStyle? Style { get; set; }

    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override Entity? Transformed(in Placement placement)
    {
        var copy = CloneDetached<MText>();
        copy.InsertPoint = placement.Map(InsertPoint);
        copy.Height = Height * Math.Abs(placement.Sy);
        copy.RectangleWidth = RectangleWidth * Math.Abs(placement.Sx);
        copy.HorizontalWidth = HorizontalWidth * Math.Abs(placement.Sx);
        copy.Rotation = placement.MapAngle(Rotation);
        return copy;
    }
}

internal static class MTextFormat
{
    /// <summary>Drops braces and formatting codes; \P becomes a new line, \~ a space, \\ \{ \} their character.</summary>
    public static string ToPlainText(string value)
    {
        var result = new System.Text.StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c is '{' or '}')
                continue;
            if (c != '\\' || i + 1 >= value.Length)
            {
                result.Append(c);
                continue;
            }

            char code = value[++i];
            switch (code)
            {
                case 'P':
                    result.Append('\n');
                    break;
                case '~':
                    result.Append(' ');
                    break;
                case '\\' or '{' or '}':
                    result.Append(code);
                    break;
                case 'S':
                {
                    int end = value.IndexOf(';', i);
                    string stacked = end < 0 ? value[(i + 1)..] : value[(i + 1)..end];
                    result.Append(stacked.Replace('^', '/').Replace('#', '/'));
                    i = end < 0 ? value.Length : end;
                    break;
                }
                case 'A' or 'C' or 'c' or 'F' or 'f' or 'H' or 'Q' or 'T' or 'W' or 'p':
                {
                    int end = value.IndexOf(';', i);
                    i = end < 0 ? value.Length : end;
                    break;
                }
                case 'L' or 'l' or 'O' or 'o' or 'K' or 'k' or 'X':
                    break;
                default:
                    result.Append(code);
                    break;
            }
        }

        return result.ToString();
    }
}
