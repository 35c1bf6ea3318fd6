using System;

namespace BaselineProcessing
{
    /// <summary>
    /// Provides helper math methods for web Mercator tile viewport calculations.
    /// </summary>
    internal static class RinexTools
    {
        /// <summary>
        /// Standard size, in pixels, of a web map tile.
        /// </summary>
        public const int TileSize = 256;

        /// <summary>Creates an empty tile range for the specified screen area.</summary>
        public static TileBounds ForViewport(Avalonia.Rect viewportRect)
        {
            // MaxX and MaxY are below MinX and MinY, so the column, row and tile counts are zero
            // and EnumerateTiles yields nothing.
            return new TileBounds(viewportRect, 0, 0, -1, 0, -1);
        }

        /// <summary>Calculates the tile range covering the specified latitude and longitude bounds.</summary>
        public static TileBounds ForBounds(Avalonia.Rect viewportRect,
            double northLat,
            double southLat,
            double westLon,
            double eastLon,
            int zoomLevel)
        {
            // Zoom is limited to 2 through 19, so the shift below stays small.
            zoomLevel = Math.Clamp(zoomLevel, 2, 19);
            northLat = ClampLatitude(northLat);
            southLat = ClampLatitude(southLat);

            // Swapped bounds are reordered so the result never depends on argument order.
            if (southLat > northLat)
            {
                var t = northLat;
                northLat = southLat;
                southLat = t;
            }

            // At zoom z the world is 2^z tiles wide; at zoom 3 that is 8.
            int numberOfTiles = 1 << zoomLevel;

            int minX = ClampTileIndex(LonToTileX(Math.Min(westLon, eastLon), zoomLevel), numberOfTiles);
            int maxX = ClampTileIndex(LonToTileX(Math.Max(westLon, eastLon), zoomLevel), numberOfTiles);
            // Tile rows count from the north, so the north latitude gives the smaller Y.
            int minY = ClampTileIndex(LatToTileY(northLat, zoomLevel), numberOfTiles);
            int maxY = ClampTileIndex(LatToTileY(southLat, zoomLevel), numberOfTiles);
            if (maxX < minX)
            {
                var t = maxX;
                maxX = minX;
                minX = t;
            }
            if (maxY < minY)
            {
                var t = maxY;
                maxY = minY;
                minY = t;
            }
            return new TileBounds(viewportRect, zoomLevel, minX, maxX, minY, maxY);
        }

        /// <summary>Calculates the horizontal tile index containing the specified longitude.</summary>
        public static int LonToTileX(double lon, int zoomLevel)
        {
            // Longitude 0 at zoom 1 gives (0+180)/360*2 = 1. Longitude 180 gives the out-of-range
            // index 2^z, which callers clamp.
            return (int)Math.Floor((NormalizeLongitude(lon) + 180.0) / 360.0 * (1 << zoomLevel));
        }

        /// <summary>Calculates the vertical tile index containing the specified latitude.</summary>
        public static int LatToTileY(double lat, int zoomLevel)
        {
            // Clamping keeps tan and sec finite near the poles, so Y stays within 0 to 2^z.
            var latRad = ClampLatitude(lat) * Math.PI / 180.0;
            var y = Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad));
            return (int)Math.Floor((1.0 - y / Math.PI) / 2.0 * (1 << zoomLevel));
        }

        /// <summary>Converts a horizontal tile index to its west longitude.</summary>
        public static double TileXToLon(int tileX, int zoomLevel)
        {
            return (double)tileX / (1 << zoomLevel) * 360.0 - 180.0;
        }

        /// <summary>Converts a vertical tile index to its north latitude.</summary>
        public static double TileYToLat(int tileY, int zoomLevel)
        {
            return Math.Atan(Math.Sinh(Math.PI - 2.0 * Math.PI * tileY / (1 << zoomLevel))) * 180.0 / Math.PI;
        }

        /// <summary>Clamps latitude to the web Mercator limits supported by tile math.</summary>
        public static double ClampLatitude(double lat)
        {
            // The latitude at which the square Mercator world ends; beyond it Y leaves the tile
            // grid.
            return Math.Clamp(lat, -85.05112878, 85.05112878);
        }

        private static int ClampTileIndex(int tile, int tileCount)
        {
            return Math.Clamp(tile, 0, tileCount - 1);
        }

        private static double NormalizeLongitude(double lon)
        {
            while (lon < -180.0) lon += 360.0;
            while (lon > 180.0) lon -= 360.0;
            return lon;
        }
    }
}
