using System;
using System.Diagnostics.CodeAnalysis;
using Localization;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;
/// <summary>
/// CAD blok başvurusundaki tek bir attribute'un metin değerini ve biçim bilgilerini taşır.
///
/// Kod, mantık ve ayarlar:
/// - ScBlockAttributeReference, attribute etiket değerini, konumunu, yüksekliğini, dönüş açısını, katman bilgisini, görünürlüğünü ve MText genişliğini taşıyan hafif veri modelidir.
/// </summary>
public sealed class ScBlockAttributeReference
{
    private readonly string _tag;
    private readonly string _value;
    private readonly ScPoint _position;
    private readonly float _height;
    private readonly float _rotationDegrees;
    private readonly string _layerName;
    private readonly string _colorName;
    private readonly string _lineTypeName;
    private readonly float _lineWeight;
    private readonly string _styleName;
    private readonly string _fontName;
    private readonly string _fontStyle;
    private readonly bool _isVisible;
    private readonly TextHorizontalJustification _horizontalJustification;
    private readonly TextVerticalJustification _verticalJustification;
    private readonly TextAttachmentPoint _attachmentPoint;
    private readonly bool _isUpsideDown;
    private readonly bool _isBackwards;
    private readonly float _widthFactor;
    private readonly double? _textWidth;
    /// <summary>
    /// ScBlockAttributeReference sınıfının başlangıç ayarlarını kurar; boş metin değerleri varsayılanlarla doldurulur.
    /// </summary>
    public ScBlockAttributeReference(string tag, string value, ScPoint position, float height, float rotationDegrees, string layerName, string colorName, string lineTypeName, float lineWeight, string styleName = "Standard", bool isVisible = true, TextHorizontalJustification horizontalJustification = TextHorizontalJustification.Left, TextVerticalJustification verticalJustification = TextVerticalJustification.Baseline, TextAttachmentPoint attachmentPoint = TextAttachmentPoint.Left, bool isUpsideDown = false, bool isBackwards = false, float widthFactor = 1.0f, double? textWidth = null, string fontName = "Arial", string fontStyle = "Regular")
    {
        // A blank or whitespace tag falls back to the localized default; any other tag is trimmed,
        // so " A " and "A" compare equal afterwards.
        _tag = string.IsNullOrWhiteSpace(tag) ? StringTable.DefaultAttributeTag() : tag.Trim();
        // The value is stored as given, with no null check; ToText and ContainsLineBreak call
        // Contains on it, so a null value fails there rather than here.
        _value = value;
        _position = position;
        // Height is clamped to at least 0.001 so zero or negative heights still give a positive
        // text size and a positive floor for the MText width.
        _height = MathF.Max(height, 0.001f);
        // Rotation is kept in the range [0, 360): for example -90 becomes 270 and 450 becomes 90.
        _rotationDegrees = NormalizeRotation(rotationDegrees);
        // Layer, color, line type, style, font and font style names fall back to localized
        // defaults when blank; unlike the tag, they are not trimmed.
        this._layerName = string.IsNullOrWhiteSpace(layerName) ? StringTable.DefaultLayerName() : layerName;
        this._colorName = string.IsNullOrWhiteSpace(colorName) ? StringTable.DefaultColorName() : colorName;
        this._lineTypeName = string.IsNullOrWhiteSpace(lineTypeName) ? StringTable.DefaultLineTypeName() : lineTypeName;
        _lineWeight = CadLineWeight.Normalize(lineWeight);
        this._styleName = string.IsNullOrWhiteSpace(styleName) ? StringTable.DefaultTextStyleName() : styleName;
        this._fontName = string.IsNullOrWhiteSpace(fontName) ? StringTable.DefaultFontName() : fontName;
        this._fontStyle = string.IsNullOrWhiteSpace(fontStyle) ? StringTable.DefaultFontStyle() : fontStyle;
        _isVisible = isVisible;
        _horizontalJustification = horizontalJustification;
        _verticalJustification = verticalJustification;
        _attachmentPoint = attachmentPoint;
        _isUpsideDown = isUpsideDown;
        _isBackwards = isBackwards;
        // Width factor is clamped to at least 0.01, so a zero or negative factor still yields a
        // positive MText width estimate.
        _widthFactor = MathF.Max(widthFactor, 0.01f);
        // Unusable widths (null, NaN, infinity, zero or negative) all collapse to null, so later
        // code only needs to check for a positive value or null.
        _textWidth = NormalizeTextWidth(textWidth);
    }

    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.Tag] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string Tag
    {
        get { return _tag; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.Value] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string Value
    {
        get { return _value; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.Position] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public ScPoint Position
    {
        get { return _position; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.Height] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public float Height
    {
        get { return _height; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.RotationDegrees] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public float RotationDegrees
    {
        get { return _rotationDegrees; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.LayerName] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string LayerName
    {
        get { return this._layerName; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.ColorName] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string ColorName
    {
        get { return this._colorName; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.LineTypeName] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string LineTypeName
    {
        get { return this._lineTypeName; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.LineWeight] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public float LineWeight
    {
        get { return _lineWeight; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.StyleName] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string StyleName
    {
        get { return this._styleName; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.FontName] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string FontName
    {
        get { return this._fontName; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.FontStyle] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public string FontStyle
    {
        get { return this._fontStyle; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.IsVisible] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public bool IsVisible
    {
        get { return _isVisible; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.HorizontalJustification] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public TextHorizontalJustification HorizontalJustification
    {
        get { return _horizontalJustification; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.VerticalJustification] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public TextVerticalJustification VerticalJustification
    {
        get { return _verticalJustification; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.AttachmentPoint] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public TextAttachmentPoint AttachmentPoint
    {
        get { return _attachmentPoint; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.IsUpsideDown] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public bool IsUpsideDown
    {
        get { return _isUpsideDown; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.IsBackwards] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public bool IsBackwards
    {
        get { return _isBackwards; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.WidthFactor] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public float WidthFactor
    {
        get { return _widthFactor; }
    }
    /// <summary>
    /// Bu özelliğin [GalriNor.App.CAD.Entities.ScBlockAttributeReference.TextWidth] değerini okur ve davranışın doğru sınıfta kalmasını sağlar.
    /// </summary>
    public double? TextWidth
    {
        get { return _textWidth; }
    }

    /// <summary>
    /// Bu kod bloğunda ‘Clone’ işleminin oluşturulan kopyasını üretir.
    /// </summary>
    public ScBlockAttributeReference Clone()
    {
        // The copy passes through the constructor again, but every stored value is already
        // normalized, so the clamps and fallbacks leave it unchanged.
        return new ScBlockAttributeReference(Tag, Value, Position, Height, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, StyleName, IsVisible, HorizontalJustification, VerticalJustification, AttachmentPoint, IsUpsideDown, IsBackwards, WidthFactor, TextWidth, FontName, FontStyle);
    }

    /// <summary>
    /// Attribute değerini çizilebilir metin nesnesine dönüştürür.
    ///
    /// Kod, mantık ve ayarlar:
    /// - Değer satır kırması içeriyorsa ya da metin genişliği verilmişse MText üretilir, aksi halde DText.
    /// - MText genişliği TextWidth'ten, yoksa yükseklik ve genişlik faktöründen tahmin edilir; en az yükseklik kadardır.
    /// </summary>
    public ScText ToText()
    {
        // TextWidth is only ever null or positive after normalization, so the pattern "is > 0" is
        // the same as "has a width".
        if (ContainsLineBreak(Value) || TextWidth is > 0)
        {
            float widthBasedOnContent =
                (float)Math.Max(
                    TextWidth ?? Height * WidthFactor * 0.6 * 45,
                    Height);
            ScText multiLineText = new ScMText(
                Position,
                Value,
                Height,
                widthBasedOnContent,
                LayerName,
                ColorName,
                LineTypeName,
                LineWeight);
            // Rotation and text properties are applied after construction because the ScMText
            // constructor takes only position, text, size and styling names.
            multiLineText.SetRotationDegrees(RotationDegrees);
            // The 0f passed here is the same fixed value used in the single-line branch, so both
            // kinds of output get identical text properties.
            multiLineText.SetTextProperties(StyleName, FontName, FontStyle, WidthFactor, 0f, IsUpsideDown, IsBackwards, HorizontalJustification, VerticalJustification, AttachmentPoint);
            return multiLineText;
        }

        // Single-line text is used when the value has no line break and no width is set; no width
        // is passed in this case.
        ScDText text = new(Position, Value, Height, LayerName, ColorName, LineTypeName, LineWeight);
        text.SetRotationDegrees(RotationDegrees);
        text.SetTextProperties(StyleName, FontName, FontStyle, WidthFactor, 0f, IsUpsideDown, IsBackwards, HorizontalJustification, VerticalJustification, AttachmentPoint);
        return text;
    }


    /// <summary>
    /// Bu kod bloğunda ‘WithPosition’ işleminin değiştirilmiş kopyasını üretir.
    /// </summary>
    public ScBlockAttributeReference WithPosition(ScPoint position)
    {
        // Height and rotation are kept, so moving an attribute does not change its size or angle.
        return WithPositionRotationHeight(position, RotationDegrees, Height);
    }

    /// <summary>
    /// Bu kod bloğunda ‘WithValue’ işleminin değiştirilmiş kopyasını üretir.
    /// </summary>
    public ScBlockAttributeReference WithValue(string value)
    {
        // Only the value changes; the tag and all styling are carried over, and the new value goes
        // through the same constructor path.
        return new ScBlockAttributeReference(Tag, value, Position, Height, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, StyleName, IsVisible, HorizontalJustification, VerticalJustification, AttachmentPoint, IsUpsideDown, IsBackwards, WidthFactor, TextWidth, FontName, FontStyle);
    }

    /// <summary>
    /// Bu kod bloğunda ‘WithVisibility’ işleminin değiştirilmiş kopyasını üretir.
    /// </summary>
    public ScBlockAttributeReference WithVisibility(bool visible)
    {
        return new ScBlockAttributeReference(Tag, Value, Position, Height, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, StyleName, visible, HorizontalJustification, VerticalJustification, AttachmentPoint, IsUpsideDown, IsBackwards, WidthFactor, TextWidth, FontName, FontStyle);
    }

    /// <summary>
    /// Bu kod bloğunda ‘WithTextWidth’ işleminin değiştirilmiş kopyasını üretir.
    /// </summary>
    public ScBlockAttributeReference WithTextWidth(double? textWidth)
    {
        // The new width is normalized by the constructor, so passing null or a non-positive value
        // turns the output back into single-line text unless the value contains a line break.
        return new ScBlockAttributeReference(Tag, Value, Position, Height, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, StyleName, IsVisible, HorizontalJustification, VerticalJustification, AttachmentPoint, IsUpsideDown, IsBackwards, WidthFactor, textWidth, FontName, FontStyle);
    }

    /// <summary>
    /// Bu kod bloğunda ‘WithPositionAndRotation’ işleminin değiştirilmiş kopyasını üretir.
    /// </summary>
    public ScBlockAttributeReference WithPositionAndRotation(ScPoint position, float rotationDegrees)
    {
        return WithPositionRotationHeight(position, rotationDegrees, Height);
    }

    /// <summary>
    /// Bu kod bloğunda ‘WithPositionRotationHeight’ işleminin değiştirilmiş kopyasını üretir.
    /// </summary>
    public ScBlockAttributeReference WithPositionRotationHeight(ScPoint position, float rotationDegrees, float height)
    {
        // Rotation and height go through the constructor again, so the result is normalized into
        // [0, 360) and clamped to at least 0.001.
        return new ScBlockAttributeReference(Tag, Value, position, height, rotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, StyleName, IsVisible, HorizontalJustification, VerticalJustification, AttachmentPoint, IsUpsideDown, IsBackwards, WidthFactor, TextWidth, FontName, FontStyle);
    }

    private static float NormalizeRotation(float rotation)
    {
        // The C# % operator keeps the sign of the dividend, so -90 % 360 stays -90 and needs the
        // shift below.
        float normalized = rotation % 360f;
        // Adding 360 moves negatives into range: -90 becomes 270. An input of -360 gives -0, which
        // is not below zero and so stays as is.
        return normalized < 0f ? normalized + 360f : normalized;
    }

    private static bool ContainsLineBreak(string text)
    {
        // Both a plain newline and the MText paragraph-break code count as line breaks; the code
        // is matched without regard to case.
        return text.Contains('\n', StringComparison.Ordinal)
            || text.Contains(StringTable.MTextParagraphBreak(), StringComparison.OrdinalIgnoreCase);
    }

    private static double? NormalizeTextWidth(double? width)
    {
        if (!width.HasValue || double.IsNaN(width.Value) || double.IsInfinity(width.Value) || width.Value <= 0d)
        {
            return null;
        }

        return width.Value;
    }
}
