/*
 * Holds an immutable template for a block attribute: tag, prompt, default value, placement and
 * text formatting. The constructor fills blank names with defaults, clamps sizes and wraps the
 * angle; Clone and MoveTo pass stored values back through it. ToText builds a DTEXT entity, and
 * ToAttributeReference builds an attribute reference carrying the tag, value, placement,
 * visibility and formatting, but not Prompt, IsConstant, IsVerifiable or IsPreset. Both use
 * DefaultValue when the value is null.
 */
using System;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities
{
    /// <summary>AutoCAD ATTDEF eşdeğeri; blok içinde türetmeyen, şablon tanımı için seçim/grip üretmez.</summary>
    public sealed class ScBlockAttributeDefinition
    {
        public ScBlockAttributeDefinition(
            string tag,
            string prompt,
            string defaultValue,
            ScPoint position,
            float height,
            float rotationDegrees,
            string layerName,
            string colorName,
            string lineTypeName,
            float lineWeight,
            string styleName = "Standard",
            bool isVisible = true,
            bool isConstant = false,
            bool isVerifiable = false,
            bool isPreset = false,
            TextHorizontalJustification horizontalJustification = TextHorizontalJustification.Left,
            TextVerticalJustification verticalJustification = TextVerticalJustification.Baseline,
            TextAttachmentPoint attachmentPoint = TextAttachmentPoint.Left,
            bool isUpsideDown = false,
            bool isBackwards = false,
            float widthFactor = 1f,
            double? textWidth = null,
            string fontName = "Arial",
            string fontStyle = "Regular")
        {
            // A null, empty or whitespace tag becomes "ATTR"; any other tag is trimmed. Prompt and
            // DefaultValue are kept exactly as given.
            Tag = string.IsNullOrWhiteSpace(tag) ? "ATTR" : tag.Trim();
            Prompt = prompt;
            DefaultValue = defaultValue;
            Position = position;
            // Height has a floor of 0.001 and WidthFactor a floor of 0.01, so zero or negative
            // inputs are raised to these values.
            Height = MathF.Max(height, 0.001f);
            // Rotation is wrapped into the range from 0 up to but not including 360: −90 becomes
            // 270 and 720 becomes 0.
            RotationDegrees = NormalizeAngle(rotationDegrees);
            // A blank layer defaults to "0", and a blank color or line type defaults to "ByLayer".
            // Unlike Tag, these names are not trimmed.
            LayerName = string.IsNullOrWhiteSpace(layerName) ? "0" : layerName;
            ColorName = string.IsNullOrWhiteSpace(colorName) ? "ByLayer" : colorName;
            LineTypeName = string.IsNullOrWhiteSpace(lineTypeName) ? "ByLayer" : lineTypeName;
            LineWeight = CadLineWeight.Normalize(lineWeight);
            StyleName = string.IsNullOrWhiteSpace(styleName) ? "Standard" : styleName;
            FontName = string.IsNullOrWhiteSpace(fontName) ? "Arial" : fontName;
            FontStyle = string.IsNullOrWhiteSpace(fontStyle) ? "Regular" : fontStyle;
            IsVisible = isVisible;
            IsConstant = isConstant;
            IsVerifiable = isVerifiable;
            IsPreset = isPreset;
            HorizontalJustification = horizontalJustification;
            VerticalJustification = verticalJustification;
            AttachmentPoint = attachmentPoint;
            IsUpsideDown = isUpsideDown;
            IsBackwards = isBackwards;
            WidthFactor = MathF.Max(widthFactor, 0.01f);
            // Zero, negative, NaN or infinite widths become null, so TextWidth is either a
            // positive finite number or absent.
            TextWidth = NormalizePositive(textWidth);
        }

        public string Tag { get; }

        public string Prompt { get; }

        public string DefaultValue { get; }

        public ScPoint Position { get; }

        public float Height { get; }

        public float RotationDegrees { get; }

        public string LayerName { get; }

        public string ColorName { get; }

        public string LineTypeName { get; }

        public float LineWeight { get; }

        public string StyleName { get; }

        public string FontName { get; }

        public string FontStyle { get; }

        public bool IsVisible { get; }

        public bool IsConstant { get; }

        public bool IsVerifiable { get; }

        public bool IsPreset { get; }

        public TextHorizontalJustification HorizontalJustification { get; }

        public TextVerticalJustification VerticalJustification { get; }

        public TextAttachmentPoint AttachmentPoint { get; }

        public bool IsUpsideDown { get; }

        public bool IsBackwards { get; }

        public float WidthFactor { get; }

        public double? TextWidth { get; }

        /// <summary>
        /// Arguments are passed by position in constructor order, so swapping two booleans or two
        /// justifications would still compile but would change the copy.
        /// </summary>
        public ScBlockAttributeDefinition Clone() =>
            new(Tag, Prompt, DefaultValue, Position, Height, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, StyleName, IsVisible, IsConstant,
                IsVerifiable, IsPreset, HorizontalJustification, VerticalJustification, AttachmentPoint, IsUpsideDown, IsBackwards, WidthFactor, TextWidth,
                FontName, FontStyle);

        /// <summary>Bu tanımı standart DTEXT entity'sine çevirir.</summary>
        public ScDText ToText(string? value = null)
        {
            // Only null selects DefaultValue; an empty string is kept as the text. Prompt,
            // IsVisible, TextWidth and the constant, verify and preset flags are not carried onto
            // the DTEXT.
            var text = new ScDText(Position, value ?? DefaultValue, Height, LayerName, ColorName, LineTypeName, LineWeight, null);
            text.SetRotationDegrees(RotationDegrees);
            text.SetTextProperties(StyleName, FontName, FontStyle, WidthFactor, 0f, IsUpsideDown, IsBackwards,
                HorizontalJustification, VerticalJustification, AttachmentPoint);
            return text;
        }

        /// <summary>AutoCAD ATTRIB eşdeğeri bu tanım şablonundan türetilir.</summary>
        public ScBlockAttributeReference ToAttributeReference(string? value = null) =>
            new(Tag, value ?? DefaultValue, Position, Height, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight,
                StyleName, IsVisible, HorizontalJustification, VerticalJustification, AttachmentPoint,
                IsUpsideDown, IsBackwards, WidthFactor, TextWidth, FontName, FontStyle);

        /// <summary>
        /// Returns a new definition at the given position with every other value copied. The
        /// instance itself cannot change, because all properties are get-only.
        /// </summary>
        public ScBlockAttributeDefinition MoveTo(ScPoint position) =>
            new(Tag, Prompt, DefaultValue, position, Height, RotationDegrees, LayerName, ColorName, LineTypeName, LineWeight, StyleName, IsVisible, IsConstant,
                IsVerifiable, IsPreset, HorizontalJustification, VerticalJustification, AttachmentPoint, IsUpsideDown, IsBackwards, WidthFactor, TextWidth,
                FontName, FontStyle);

        private static float NormalizeAngle(float degrees)
        {
            // In C#, % keeps the sign of the dividend, so negative results need the +360 shift:
            // −30 % 360 is −30, which becomes 330.
            var normalized = degrees % 360f;
            return normalized < 0 ? normalized + 360f : normalized;
        }

        private static double? NormalizePositive(double? value) =>
            value is { } number && !double.IsNaN(number) && !double.IsInfinity(number) && number > 0 ? number : null;
    }
}
