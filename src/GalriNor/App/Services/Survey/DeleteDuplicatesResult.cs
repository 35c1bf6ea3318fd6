/*
 * Holds two counts, one for polylines and one for lines, and exposes their sum; the deconstructor
 * lets callers unpack both counts into separate variables.
 */
namespace GalriNor.App.Services.Survey;

public sealed record DeleteDuplicatesResult(int PolylineCount, int LineCount)
{
    public int TotalCount
    {
        get
        {
            return PolylineCount + LineCount;
        }

    }

    public void Deconstruct(out int PolylineCount, out int LineCount)
    {
        PolylineCount = this.PolylineCount;
        LineCount = this.LineCount;
    }
}
