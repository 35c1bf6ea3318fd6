/*
 * Mutable struct holding an X and Y cursor with a page number; each copy changes independently.
 */
namespace Boundary
{
    internal struct PagePosition
    {
        public PagePosition(double currentX, double currentY, int pageNumber)
        {
            CurrentX = currentX;
            CurrentY = currentY;
            PageNumber = pageNumber;
        }

        public double CurrentX { get; set; }
        public double CurrentY { get; set; }
        public int PageNumber { get; set; }
    }
}
