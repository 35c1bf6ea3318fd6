/*
 * Supplies platform default sizes in screen pixels for the object snap marker and the pickbox,
 * with Android getting larger values than desktop. It also clamps user-supplied sizes into usable
 * ranges.
 */
using System;

namespace GalriNor.App.Services.UI
{
    public static class OsnapPickboxVisualSettings
    {
        public const double DesktopOsnapMarkerSize = 8d;

        public const double DesktopPickboxSize = 18d;

        public const double AndroidPickboxSize = 24d;

        public const double AndroidOsnapMarkerSize = 14d;

        public static double DefaultPickboxSize => OperatingSystem.IsAndroid() ? AndroidPickboxSize : DesktopPickboxSize;

        public static double DefaultOsnapMarkerSize => OperatingSystem.IsAndroid() ? AndroidOsnapMarkerSize : DesktopOsnapMarkerSize;

        /// <summary>
        /// 指定した値を適用可能なピックボックスの画面ピクセルサイズへ丸める
        /// </summary>
        public static double ClampPickboxSize(double i)
        {
            // NaN, infinities, zero and negatives fall back to the platform default rather than to
            // a bound. For example, 0.5 becomes 1, 100 becomes 64, and NaN becomes 18 on desktop.
            if (!double.IsFinite(i) || i <= 0)
            {
                return DefaultPickboxSize;
            }
            return Math.Clamp(i, 1d, 64d);
        }

        /// <summary>
        /// 指定した値を適用可能なOsnapマーカーの画面ピクセルサイズへ丸める
        /// </summary>
        public static double ClampOsnapMarkerSize(double i)
        {
            // The same rule applies with the range 4 to 48: 2 becomes 4, and -1 becomes the
            // default, 8 on desktop or 14 on Android.
            if (!double.IsFinite(i) || i <= 0)
            {
                return DefaultOsnapMarkerSize;
            }
            return Math.Clamp(i, 4d, 48d);
        }
    }
}
