using System;
using System.Collections.Generic;

namespace BaselineProcessing
{
    /// <summary>
    /// Describes the visible area of a map and the tile positions required to draw it.
    /// </summary>
    internal readonly record struct TileBounds
    {
        /// <summary>
        /// Creates a tile range for the specified screen area.
        /// </summary>
        public TileBounds(
            Avalonia.Rect viewportRect,
            int zoomLevel,
            int minX,
            int maxX,
            int minY,
            int maxY)
        {
            ViewportRect = viewportRect;
            ZoomLevel = zoomLevel;
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
        }

        /// <summary>Screen area to fill with tiles.</summary>
        public Avalonia.Rect ViewportRect { get; init; }

        /// <summary>Zoom level for positioning tiles.</summary>
        public int ZoomLevel { get; init; }

        /// <summary>First visible tile column.</summary>
        public int MinX { get; init; }
        /// <summary>Last visible tile column.</summary>
        public int MaxX { get; init; }
        /// <summary>First visible tile row.</summary>
        public int MinY { get; init; }
        /// <summary>Last visible tile row.</summary>
        public int MaxY { get; init; }
        /// <summary>Screen area used to draw the tiles.</summary>
        public Avalonia.Rect TileDrawRect => ViewportRect;

        /// <summary>Number of visible tile columns.</summary>
        public int TileColumnCount => Math.Max(0, MaxX - MinX + 1);
        /// <summary>Total number of visible tile rows.</summary>
        public int TileRowCount => Math.Max(0, MaxY - MinY + 1);
        /// <summary>Total number of visible tiles.</summary>
        public int TileCount => TileColumnCount * TileRowCount;

        /// <summary>
        /// Yields every visible tile's column/row position.
        /// </summary>
        public IEnumerable<TileXYZC> EnumerateTiles()
        {
            for (var x = MinX; x <= MaxX; x++)
            for (var y = MinY; y <= MaxY; y++)
                yield return new TileXYZC(ZoomLevel, x, y);
        }

        /// <summary>
        /// Gets the <see cref="ViewportRect" />, <see cref="ZoomLevel" />, <see cref="MinX" />, <see cref="MaxX" />, <see cref="MinY" />, <see cref="MaxY" />.
        /// </summary>
        /// <param name="ViewportRect">Value of the <see cref="ViewportRect" />.</param>
        /// <param name="ZoomLevel">Value of the <see cref="ZoomLevel" />.</param>
        /// <param name="MinX">Value of the <see cref="MinX" />.</param>
        /// <param name="MaxX">Value of the <see cref="MaxX" />.</param>
        /// <param name="MinY">Value of the <see cref="MinY" />.</param>
        /// <param name="MaxY">Value of the <see cref="MaxY" />.</param>
        public void Deconstruct(out Avalonia.Rect ViewportRect, out int ZoomLevel, out int MinX, out int MaxX, out int MinY, out int MaxY)
        {
            ViewportRect = this.ViewportRect;
            ZoomLevel = this.ZoomLevel;
            MinX = this.MinX;
            MaxX = this.MaxX;
            MinY = this.MinY;
            MaxY = this.MaxY;
        }
    }
}
