/*
 * Represents 2D affine transforms in a row-vector form, where a point (x, y) maps to (x·M11 +
 * y·M21 + OffsetX, x·M12 + y·M22 + OffsetY). FromBlockReference builds a block's local-to-world
 * transform. The Transform methods apply a transform to points, vectors, angles and lengths, and
 * Multiply and TryInvert compose and undo transforms. TransformChecks just forwards cursor-mode
 * questions to CadImport.CursorModeMapper.
 */
using System;
using GalriNor.App.CAD.Entities;

namespace Collections
{
    /// <summary>2B afin dönüşüm: 2x2 doğrusal kısım ve öteleme.</summary>
    public readonly record struct AffineTransform(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY)
    {
        private static readonly AffineTransform IdentityTransform = new(1d, 0d, 0d, 1d, 0d, 0d);

        public static AffineTransform Identity => IdentityTransform;

        /// <summary>Blok referansının ekleme noktası, ölçeği ve açısından yerel→dünya dönüşümü üretir.</summary>
        public static AffineTransform FromBlockReference(ScBlockReference block)
        {
            // Scale is applied before rotation: local (1, 0) lands at (ScaleX·cos, ScaleX·sin) and
            // (0, 1) at (−ScaleY·sin, ScaleY·cos), and both are then shifted by the insertion
            // point. Example: scale 2 at 90° maps (1, 0) to (0, 2) plus the insertion point.
            var radians = block.RotationDegrees * Math.PI / 180d;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return new AffineTransform(
                block.ScaleX * cos,
                block.ScaleX * sin,
                -block.ScaleY * sin,
                block.ScaleY * cos,
                block.InsertionPoint.PreciseX,
                block.InsertionPoint.PreciseY);
        }

        /// <summary>
        /// The input Z is dropped, so results always lie in the z = 0 plane.
        /// </summary>
        public ScPoint TransformPoint(ScPoint point) =>
            new(point.PreciseX * M11 + point.PreciseY * M21 + OffsetX,
                point.PreciseX * M12 + point.PreciseY * M22 + OffsetY,
                0d);

        /// <summary>
        /// Uses the same linear part as TransformPoint but no offset, so directions and
        /// displacements are not shifted by the insertion point.
        /// </summary>
        public ScPoint TransformVector(ScPoint vector) =>
            new(vector.PreciseX * M11 + vector.PreciseY * M21,
                vector.PreciseX * M12 + vector.PreciseY * M22,
                0d);

        /// <summary>Derece cinsinden açıyı dönüştürür; sonuç 0-360 aralığındadır.</summary>
        public double TransformAngle(double degrees)
        {
            var radians = degrees * Math.PI / 180d;
            // The angle is turned into a unit direction, mapped, and read back, so mirroring and
            // unequal scales are respected. Example: with M11 = −1 and M22 = 1, 0° becomes 180°
            // while 90° stays 90°.
            var direction = TransformVector(new ScPoint(Math.Cos(radians), Math.Sin(radians), 0d));
            // A collapsed direction has no angle, so the input is returned as it is, without being
            // wrapped into 0–360.
            if (Math.Abs(direction.PreciseX) <= 1e-09 && Math.Abs(direction.PreciseY) <= 1e-09)
                return degrees;

            // Atan2 yields −180..180 degrees, so negative results are shifted up; for example, −90
            // becomes 270.
            var result = Math.Atan2(direction.PreciseY, direction.PreciseX) * 180d / Math.PI % 360d;
            return result < 0d ? result + 360d : result;
        }

        /// <summary>Verilen açı yönündeki birim uzunluğun dönüşüm sonrası boyu.</summary>
        public double TransformScale(double degrees)
        {
            var radians = degrees * Math.PI / 180d;
            var direction = TransformVector(new ScPoint(Math.Cos(radians), Math.Sin(radians), 0d));
            var length = Math.Sqrt(direction.PreciseX * direction.PreciseX + direction.PreciseY * direction.PreciseY);
            // Returns the length of the mapped unit vector, for example 2 for ScaleX = 2 at 0°. A
            // collapsed direction reports 1 instead of 0.
            return length <= 1e-09 ? 1d : length;
        }

        /// <summary>
        /// a.Multiply(b) applies a first and then b: (p·A + a)·B + b. The new offset is therefore
        /// this offset mapped by the other transform's linear part, plus the other offset.
        /// </summary>
        public AffineTransform Multiply(AffineTransform other) =>
            new(M11 * other.M11 + M12 * other.M21,
                M11 * other.M12 + M12 * other.M22,
                M21 * other.M11 + M22 * other.M21,
                M21 * other.M12 + M22 * other.M22,
                OffsetX * other.M11 + OffsetY * other.M21 + other.OffsetX,
                OffsetX * other.M12 + OffsetY * other.M22 + other.OffsetY);

        public bool TryInvert(out AffineTransform inverse)
        {
            var determinant = M11 * M22 - M12 * M21;
            // A near-zero determinant means the linear part flattens the plane. In that case
            // inverse is set to Identity and false is returned, so callers must check the result.
            if (Math.Abs(determinant) <= 1e-12)
            {
                inverse = Identity;
                return false;
            }

            // The inverse linear part is the adjugate divided by the determinant, and the new
            // offset is −offset·A⁻¹, so the inverse's TransformPoint undoes the original.
            inverse = new AffineTransform(
                M22 / determinant,
                -M12 / determinant,
                -M21 / determinant,
                M11 / determinant,
                (OffsetY * M21 - OffsetX * M22) / determinant,
                (OffsetX * M12 - OffsetY * M11) / determinant);
            return true;
        }
    }

    public static class TransformChecks
    {
        public static bool IsInteractiveMode(CadCursorMode kind) => CadImport.CursorModeMapper.IsInteractiveMode(kind);

        public static bool IsIdleMode(CadCursorMode kind) => CadImport.CursorModeMapper.IsIdleMode(kind);
    }
}
